/*
 * Exposes three tuning values of a DecisionHelper (the plate similarity threshold, whether
 * movement direction is ignored when decisions are compared, and the length of the decision list)
 * as setting objects, and copies them between those settings and a helper instance. CreateSettings
 * builds the setting objects and stores each one in its backing field. FetchCore then reads the
 * helper's current values into the settings, and ApplyCore writes them back to the helper.
 */
using Dalledor.Setup.Settings;
using Recar2.Algorithms;
using System.Collections.Generic;

namespace Recar2
{
    internal sealed class DecisionHelperSettings : AlgorithmSettingsBase<DecisionHelper>
    {
        public DecisionHelperSettings() : base(VideoChannelMode.Default) { }

        private static class Defaults
        {
            public const double MinPlateSimilarity = 0.5d;
            public const bool IgnoreMovementDirection = true;
        }

        /// <summary>
        /// The backing fields are assigned only inside CreateSettings, so every property
        /// dereferences null until that method has run.
        /// </summary>
        private DoubleSetting _minPlateSimilarity;
        public double MinPlateSimilarity
        {
            get { return _minPlateSimilarity.Value; }
            set { _minPlateSimilarity.Value = value; }
        }

        private BooleanSetting _ignoreMovementDirection;
        public bool IgnoreMovementDirection
        {
            get { return _ignoreMovementDirection.Value; }
            set { _ignoreMovementDirection.Value = value; }
        }

        /// <summary>
        /// Unlike the other two settings, this one has no Defaults constant: its constructor gets
        /// the literal 1000 where the double setting gets its Defaults value.
        /// </summary>
        private IntegerSetting _decisionHistoryLength;
        public int DecisionHistoryLength
        {
            get { return _decisionHistoryLength.Value; }
            set { _decisionHistoryLength.Value = value; }
        }

        protected override IEnumerable<IGeneralSetting> CreateSettings(VideoChannelMode mode)
        {
            return new IGeneralSetting[]
            {
                _minPlateSimilarity = new DoubleSetting(nameof(MinPlateSimilarity), "Минимальный порог похожести двух номеров.", "{0}", 0d, 1d, .1, Defaults.MinPlateSimilarity, true) { Description = "Минимальный порог похожести двух номеров при котором они считаются идентичными." },
                _ignoreMovementDirection = new BooleanSetting(nameof(IgnoreMovementDirection), "Не учитывать информацию о направлении движения при сверке решений", Defaults.IgnoreMovementDirection) { Description = "Не учитывать информацию о направлении движения при сверке решений." },
                _decisionHistoryLength = new IntegerSetting(nameof(DecisionHistoryLength), "Максимальный размер списка принятых решений.", "{0}", 0, 2000, 1000, true) { Description = "Максимальный размер списка принятых решений."},
            };
        }

        protected override void FetchCore(DecisionHelper helper)
        {
            MinPlateSimilarity = helper.MinPlateSimilarity;
            IgnoreMovementDirection = helper.IgnoreMovementDirection;
            DecisionHistoryLength = helper.DecisionHistoryLength;
        }

        /// <summary>
        /// Mirror of FetchCore, copying the same three properties in the opposite direction, so a
        /// property added to one method must also be added to the other.
        /// </summary>
        protected override void ApplyCore(DecisionHelper helper)
        {
            helper.MinPlateSimilarity = MinPlateSimilarity;
            helper.IgnoreMovementDirection = IgnoreMovementDirection;
            helper.DecisionHistoryLength = DecisionHistoryLength;
        }
    }
}
