/*
 * Exposes four integer tuning values of a plate localization algorithm as editable settings and
 * copies them between those settings and the algorithm. LocalizationAlgUnwrap holds the algorithm
 * instance, and the AlgorithmSettings attribute ties it to LocalizationAlgSettings. The settings
 * class builds its four IntegerSetting objects in CreateSettings. ApplyCore then pushes their
 * values into the algorithm, and FetchCore pulls the algorithm's current values back. The
 * properties are assigned only in CreateSettings, so it must run before either call.
 */
using Dalledor.Localization;
using Dalledor.Setup.Settings;
using Dalledor.Storage;
using Recar2.Algorithms;
using System.Collections.Generic;

namespace Recar2.ProcessUnit
{
[AlgorithmSettings(typeof(LocalizationAlgSettings))]
sealed class LocalizationAlgUnwrap
{
    /// <summary>
    /// Rejects a null algorithm so that Algorithm is set when ApplyCore and FetchCore dereference
    /// it.
    /// </summary>
    public LocalizationAlgUnwrap(Dalledor.Ocr.PlateLocalization.PlateLocalizationAlg algorithm)
    {
        Dalledor.Verify.Argument.IsNotNull(algorithm, "algorithm");
        Algorithm = algorithm;
    }

    public Dalledor.Ocr.PlateLocalization.PlateLocalizationAlg Algorithm { get; private set; }
}

sealed class LocalizationAlgSettings : AlgorithmSettingsBase<LocalizationAlgUnwrap>
{
    public LocalizationAlgSettings(VideoChannelMode mode) : base(mode)
    {
    }

    public IntegerSetting TopIgnoreLines { get; private set; }

    public IntegerSetting BottomIgnoreLines { get; private set; }

    public IntegerSetting PlateMaxHeightTop { get; private set; }

    public IntegerSetting PlateMinHeightTop { get; private set; }

    public override string AlgorithmName
    {
        get { return "LocalizationAlg"; }
    }

    /// <summary>
    /// Each property is assigned inside the array initializer, so the returned collection and the
    /// properties refer to the same four IntegerSetting instances. The array puts PlateMinHeightTop
    /// before PlateMaxHeightTop. Both ignore-line counts range from 0 to 1000 with a default of 0.
    /// Both plate heights range from 1 to 1000 with a default of 10.
    /// </summary>
    protected override IEnumerable<IGeneralSetting> CreateSettings(VideoChannelMode mode)
    {
        return new IGeneralSetting[]
        {
            TopIgnoreLines = new IntegerSetting(new IntervalSettingMetadata<int>
            {
                Name = "TopIgnoreLines",
                DisplayNameSource = new ConstantString("TopIgnoreLines"),
                FormatString = "{0}",
                MinimumValue = 0,
                MaximumValue = 1000,
                DefaultValue = 0,
                Step = 1,
            }),
            BottomIgnoreLines = new IntegerSetting(new IntervalSettingMetadata<int>
            {
                Name = "BottomIgnoreLines",
                DisplayNameSource = new ConstantString("BottomIgnoreLines"),
                FormatString = "{0}",
                MinimumValue = 0,
                MaximumValue = 1000,
                DefaultValue = 0,
                Step = 1,
            }),

            PlateMinHeightTop = new IntegerSetting(new IntervalSettingMetadata<int>
            {
                Name = "PlateMinHeightTop",
                DisplayNameSource = new ConstantString("PlateMinHeightTop"),
                FormatString = "{0}",
                MinimumValue = 1,
                MaximumValue = 1000,
                DefaultValue = 10,
                Step = 1,
            }),
            PlateMaxHeightTop = new IntegerSetting(new IntervalSettingMetadata<int>
            {
                Name = "PlateMaxHeightTop",
                DisplayNameSource = new ConstantString("PlateMaxHeightTop"),
                FormatString = "{0}",
                MinimumValue = 1,
                MaximumValue = 1000,
                DefaultValue = 10,
                Step = 1,
            }),
        };
    }

    /// <summary>
    /// Copies each setting's current Value onto the algorithm property of the same name, one to
    /// one.
    /// </summary>
    protected override void ApplyCore(LocalizationAlgUnwrap algorithm)
    {
        algorithm.Algorithm.TopIgnoreLines = TopIgnoreLines.Value;
        algorithm.Algorithm.BottomIgnoreLines = BottomIgnoreLines.Value;
        algorithm.Algorithm.PlateMinHeightTop = PlateMinHeightTop.Value;
        algorithm.Algorithm.PlateMaxHeightTop = PlateMaxHeightTop.Value;
    }

    /// <summary>
    /// Does the reverse of ApplyCore: it overwrites each setting's Value with the matching
    /// algorithm property, so the settings show the algorithm's current state.
    /// </summary>
    protected override void FetchCore(LocalizationAlgUnwrap algorithm)
    {
        TopIgnoreLines.Value = algorithm.Algorithm.TopIgnoreLines;
        BottomIgnoreLines.Value = algorithm.Algorithm.BottomIgnoreLines;
        PlateMinHeightTop.Value = algorithm.Algorithm.PlateMinHeightTop;
        PlateMaxHeightTop.Value = algorithm.Algorithm.PlateMaxHeightTop;
    }
}
}
