// SKELETON (to be replaced): the recognition engine.
using System;
using System.Collections.Generic;
using System.Drawing;
using Dalledor.Imaging;
using Dalledor.Storage;
using Recar2.Algorithms;
using Recar2.Algorithms.Classic;
using Recar2.Algorithms.MemoryManagement;
using Recar2.Models;

namespace Recar2
{
    public sealed class KnownPlate { public string Number { get; } }

    public interface IKnownPlatesListProvider
    {
        IReadOnlyList<KnownPlate> KnownPlates { get; }
    }
}

namespace Recar2.Algorithms
{
    public enum MovementDirection { None, Undefined, Up, Down }

    public struct MotionResult
    {
        public static MotionResult NoPresent => throw new NotImplementedException();
        public static MotionResult Present => throw new NotImplementedException();
        public static MotionResult StartMotion => throw new NotImplementedException();
        public static MotionResult EndMotion => throw new NotImplementedException();
        public bool IsPresent => throw new NotImplementedException();
    }

    public interface IFrameInfo { }

    public class FrameInfo : IFrameInfo
    {
        public FrameInfo() { }
        public FrameInfo(Matrix grayMatrix, ColorMatrix colorMatrix, DateTime timeStamp, SRVariant[] variants, object misc) { }
        public Matrix GrayMatrix { get; }
        public ColorMatrix ColorMatrix { get; }
        public DateTime TimeStamp { get; }
        public object Misc { get; }
        public void SetData(Matrix grayMatrix, ColorMatrix colorMatrix, DateTime timeStamp, object misc) => throw new NotImplementedException();
        public void CopyTo(FrameInfo destination, bool deepCopy) => throw new NotImplementedException();
    }

    public class SREstimate { public double Probability { get; } }

    public class SRSymbol
    {
        public Rectangle Rect { get; }
        public SRSymbol NewRect(Rectangle rect) => throw new NotImplementedException();
    }

    public class SRVariant
    {
        public static readonly SRVariant[] NoVariants = new SRVariant[0];
        public SRVariant(PlateStencilData stencil, Rectangle localizationZone, SRSymbol[] symbols, SREstimate estimate) { }
        public PlateStencilData Stencil { get; }
        public Rectangle LocalizationZone { get; }
        public int LocalizationZoneNum { get; set; }
        public SRSymbol[] Symbols { get; }
        public Rectangle SymbolsRect { get; }
        public SREstimate Estimate { get; }
        public int UnrecognizedSymbolCount { get; }
        public string ToText() => throw new NotImplementedException();
    }

    public class Plate
    {
        public Plate(string number, PlateStencilData stencil, double estimate) { }
        public string Number { get; }
        public PlateStencilData Stencil { get; }
        public double Estimate { get; }
        public bool IsUndefined { get; }
    }

    public class Decision
    {
        public Plate Plate { get; }
        public DateTime TimeStamp { get; }
        public bool IsBlocked { get; set; }
        public MovementDirection MovementDirection { get; }
        public Rectangle PlateZone { get; }
        public IFrameInfo BestFrame { get; }
        public IEnumerable<IFrameInfo> Frames { get; }
        public Decision Clone(Plate plate) => throw new NotImplementedException();
        public string ToShortString() => throw new NotImplementedException();
    }

    public static class PlateComparer
    {
        public static double CalcSimilarity(string number1, string number2, int maxErrors) => throw new NotImplementedException();
    }

    public interface IMotionAlg
    {
        MotionResult Process(Matrix matrix);
    }

    public class MotionDetectionAlg : IMotionAlg
    {
        public double AM { get; set; }
        public double AMotion { get; set; }
        public int InertiaFramesCount { get; set; }
        public double InertiaKoef { get; set; }
        public double KM { get; set; }
        public int SpecialPointFrameCount { get; set; }
        public double CoefMinThreshold { get; set; }
        public double CoefMaxThreshold { get; set; }
        public double SpecialPointThresholdAddition { get; set; }
        public MotionResult Process(Matrix matrix) => throw new NotImplementedException();
    }

    public static class MotionDetectionAlgSettings
    {
        public static MotionDetectionAlg CreateAlgorithm(VideoChannelMode mode) => throw new NotImplementedException();
    }

    public class DecisionAlg
    {
        public int DecisionTimeout { get; }
        public IReadOnlyCollection<Decision> Process(IReadOnlyCollection<SRVariant> variants) => throw new NotImplementedException();
        public IEnumerable<Decision> ProcessFrame(IFrameInfo frame, MotionResult motion) => throw new NotImplementedException();
        public void ClearBuffer() => throw new NotImplementedException();
    }

    public static class DecisionAlgSettings
    {
        public static DecisionAlg CreateAlgorithm(VideoChannelMode mode, FramesDictionary frames, KnownPlatesAlgorithm knownPlates) => throw new NotImplementedException();
    }

    public class KnownPlatesAlgorithm
    {
        public KnownPlatesAlgorithm(IKnownPlatesListProvider provider) { }
    }

    public class Cropping
    {
        public static Cropping Zero { get; } = new Cropping();
        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
    }

    public class ConvenientMatrixPreparationConfiguration
    {
        public Cropping ProcessArea { get; set; }
        public RectangleF RealZone1 { get; }
        public RectangleF RealZone2 { get; }
        public bool IsProcessAllMatrixes { get; }
        public void SetDefaults() => throw new NotImplementedException();
        public void Save(IObjectStorageWriter writer) => throw new NotImplementedException();
        public void Load(IObjectStorageReader reader) => throw new NotImplementedException();
    }

    public class ConvenientMatrixConverter
    {
        public Matrix GetMatrix() => throw new NotImplementedException();
        public Rectangle ConvertToOriginal(Rectangle rect) => throw new NotImplementedException();
    }

    public class ConvenientMatrixPreparation
    {
        public ConvenientMatrixPreparationConfiguration Configuration { get; set; }
        public ConvenientMatrixConverter GetClipConverter(Matrix matrix) => throw new NotImplementedException();
        public IEnumerable<ConvenientMatrixConverter> GetConverters(Matrix matrix) => throw new NotImplementedException();
    }

    public class ConvenientMatrixPreparationProvider
    {
        public ConvenientMatrixPreparation Algorithm { get; }
        public ConvenientMatrixPreparationConfiguration Configuration { get; }
    }
}

namespace Recar2.Algorithms.Classic
{
    public interface IRecognitionAlgorithm
    {
        bool IsDisposed { get; }
        IEnumerable<Rectangle> LocatePlates(Matrix matrix);
        IEnumerable<SRVariant> Recognize(Matrix matrix, IEnumerable<Rectangle> plateZones);
    }
}

namespace Recar2.Algorithms.MemoryManagement
{
    public class WeakReferencedObjectsPool<T>
    {
        public WeakReferencedObjectsPool(Func<T> factory) { }
    }

    public class FramesDictionary
    {
        public FramesDictionary(WeakReferencedObjectsPool<IFrameInfo> pool) { }
    }
}

namespace Recar2.CarDetect
{
    public class CarDetectAlgorithm
    {
        public double ClassificationThreshold { get; set; }
        public bool Process(Matrix matrix, Rectangle area) => throw new NotImplementedException();
    }
}

namespace Recar2.RFM
{
    public enum ZoneSearchMethod { Normal }

    public class RecogStencilAlg : IRecognitionAlgorithm
    {
        public ZoneSearchMethod ZoneSearchMethod { get; set; }
        public RecogStencilAlgSettings.AlgorithmVersion Version { get; }
        public bool IsDisposed { get; }
        public IEnumerable<Rectangle> LocatePlates(Matrix matrix) => throw new NotImplementedException();
        public IEnumerable<SRVariant> Recognize(Matrix matrix, IEnumerable<Rectangle> plateZones) => throw new NotImplementedException();
    }

    public class RecogStencilAlgSettings
    {
        public enum AlgorithmVersion { Base, PreLocalization, Lite }
        public static RecogStencilAlg CreateAlgorithm(VideoChannelMode mode, IModelProvider modelProvider, IStencilWeightsProvider stencilWeightsProvider) => throw new NotImplementedException();
    }
}

namespace Dalledor.Ocr.PlateLocalization
{
    public class LocalizedPlateZone { public Rectangle Rect { get; } }

    public class PlateLocalizationAlg
    {
        public int PlateMaxHeightTop { get; set; }
        public int PlateMaxHeightBottom { get; set; }
        public int PlateMinHeightTop { get; set; }
        public int PlateMinHeightBottom { get; set; }
        public int PlateMaxWidthTop { get; set; }
        public int PlateMaxWidthBottom { get; set; }
        public int PlateMinWidthTop { get; set; }
        public int PlateMinWidthBottom { get; set; }
        public int ColsPerPlate { get; set; }
        public double LowerLimitSquareHistorgram { get; set; }
        public double UpperLimitSquareHistorgram { get; set; }
        public int MinSquareThreshold { get; set; }
        public int PlatesNeeded { get; set; }
        public int TopIgnoreLines { get; set; }
        public int BottomIgnoreLines { get; set; }
        public IEnumerable<LocalizedPlateZone> Process(Matrix matrix) => throw new NotImplementedException();
    }
}

namespace Recar2.Shared
{
    public static class MergeZones
    {
        public static IEnumerable<Rectangle> MultipleMergeIntersectZones(Rectangle[] zones, double intersectionThreshold, int iterations) => throw new NotImplementedException();
        public static IEnumerable<Rectangle> MultipleMergeVerticalZones(Rectangle[] zones, double distance, double factor, int iterations) => throw new NotImplementedException();
    }

    public static class SizeExtensions
    {
        public static double Mb(this long bytes) => bytes / 1048576d;
    }
}
