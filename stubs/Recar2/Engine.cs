// Stand-in for the Recar2 recognition engine (outside code): motion detection, plate localisation, stencil
// recognition and car detection, computed from the pixels. A plate is a white box (6n + 1)c x 9c with n black
// 5x7-cell glyphs of c x c pixels. Decisions: Decisions.cs; frames: Frames.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Dalledor.Imaging;
using Dalledor.Verify;
using Recar2.Algorithms;
using Recar2.Algorithms.Classic;
using Recar2.Models;

namespace Recar2.Algorithms
{
    /// <summary>
    /// Glyphs of the plate drawing convention: 7 rows of 5 cells, '#' dark; any two differ in at least 4 cells.
    /// </summary>
    public static class PlateGlyphs
    {
        public static readonly IReadOnlyDictionary<char, string[]> Table = new Dictionary<char, string[]>
        {
            { '0', new[] { ".###.", "#..##", "#.#.#", "#.#.#", "#.#.#", "##..#", ".###." } },
            { '1', new[] { "..#..", ".##..", "#.#..", "..#..", "..#..", "..#..", "#####" } },
            { '2', new[] { ".###.", "#...#", "....#", "...#.", "..#..", ".#...", "#####" } },
            { '3', new[] { "####.", "....#", "....#", ".###.", "....#", "....#", "####." } },
            { '4', new[] { "...#.", "..##.", ".#.#.", "#..#.", "#####", "...#.", "...#." } },
            { '5', new[] { "#####", "#....", "####.", "....#", "....#", "#...#", ".###." } },
            { '6', new[] { "..##.", ".#...", "#....", "####.", "#...#", "#...#", ".###." } },
            { '7', new[] { "#####", "....#", "...#.", "..#..", ".#...", ".#...", ".#..." } },
            { '8', new[] { ".###.", "#...#", ".#.#.", "..#..", ".#.#.", "#...#", ".###." } },
            { '9', new[] { ".###.", "#...#", "#...#", ".####", "....#", "...#.", ".##.." } },
            { 'A', new[] { "..#..", ".#.#.", "#...#", "#...#", "#####", "#...#", "#...#" } },
            { 'B', new[] { "####.", "#...#", "#...#", "####.", "#...#", "#...#", "####." } },
            { 'C', new[] { ".####", "#....", "#....", "#....", "#....", "#....", ".####" } },
            { 'E', new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#####" } },
            { 'H', new[] { "#...#", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" } },
            { 'K', new[] { "#...#", "#..#.", "#.#..", "##...", "#.#..", "#..#.", "#...#" } },
            { 'M', new[] { "#...#", "##.##", "#.#.#", "#.#.#", "#...#", "#...#", "#...#" } },
            { 'O', new[] { ".###.", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." } },
            { 'P', new[] { "####.", "#...#", "#...#", "####.", "#....", "#....", "#...." } },
            { 'T', new[] { "#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.." } },
            { 'X', new[] { "#...#", "#...#", ".#.#.", "..#..", ".#.#.", "#...#", "#...#" } },
            { 'Y', new[] { "#...#", "#...#", ".#.#.", "..#..", "..#..", "..#..", "..#.." } }
        };
    }

    /// <summary>
    /// Motion state of one frame.
    /// </summary>
    public struct MotionResult
    {
        private readonly bool _isPresent;
        private readonly bool _isChange;

        private MotionResult(bool isPresent, bool isChange)
        {
            _isPresent = isPresent;
            _isChange = isChange;
        }

        public static MotionResult NoPresent => new MotionResult(false, false);

        public static MotionResult Present => new MotionResult(true, false);

        public static MotionResult StartMotion => new MotionResult(true, true);

        public static MotionResult EndMotion => new MotionResult(false, true);

        public bool IsPresent => _isPresent;

        public override string ToString()
        {
            return _isChange ? (_isPresent ? "StartMotion" : "EndMotion") : (_isPresent ? "Present" : "NoPresent");
        }
    }

    /// <summary>
    /// Motion detector.
    /// </summary>
    public interface IMotionAlg
    {
        MotionResult Process(Matrix matrix);
    }

    /// <summary>
    /// Motion by frame difference: motion when at least <see cref="AM"/> percent of the pixels change by more than
    /// <see cref="KM"/> gray levels; it lasts <see cref="InertiaFramesCount"/> frames after the last change.
    /// The other tunables are kept, not used.
    /// </summary>
    public class MotionDetectionAlg : IMotionAlg
    {
        private readonly Matrix _previous = new Matrix();
        private int _quietFrames = int.MaxValue;
        private bool _isPresent;

        public double AM { get; set; } = 0.5;

        public double AMotion { get; set; }

        public int InertiaFramesCount { get; set; } = 3;

        public double InertiaKoef { get; set; }

        public double KM { get; set; } = 25;

        public int SpecialPointFrameCount { get; set; }

        public double CoefMinThreshold { get; set; }

        public double CoefMaxThreshold { get; set; }

        public double SpecialPointThresholdAddition { get; set; }

        public MotionResult Process(Matrix matrix)
        {
            Argument.IsNotNull(matrix, nameof(matrix));

            var changed = false;
            if (_previous.Width == matrix.Width && _previous.Height == matrix.Height && matrix.Data.Length > 0)
            {
                var count = 0;
                for (var i = 0; i < matrix.Data.Length; i++)
                {
                    if (Math.Abs(matrix.Data[i] - _previous.Data[i]) > KM)
                        count++;
                }

                changed = count * 100d / matrix.Data.Length >= AM;
            }

            matrix.CopyTo(_previous);
            if (changed)
                _quietFrames = 0;
            else if (_quietFrames <= InertiaFramesCount)
                _quietFrames++;

            var wasPresent = _isPresent;
            _isPresent = _quietFrames <= InertiaFramesCount;
            if (_isPresent)
                return wasPresent ? MotionResult.Present : MotionResult.StartMotion;
            return wasPresent ? MotionResult.EndMotion : MotionResult.NoPresent;
        }
    }

    /// <summary>
    /// Factory of motion detectors.
    /// </summary>
    public static class MotionDetectionAlgSettings
    {
        public static MotionDetectionAlg CreateAlgorithm(VideoChannelMode mode)
        {
            return new MotionDetectionAlg();
        }
    }

    /// <summary>
    /// Plate boxes of the drawing convention: 4-connected components of pixels of at least 200, at least 9 px high,
    /// width / height between 1.5 and 12, largest first.
    /// </summary>
    internal static class PlateFinder
    {
        public static Rectangle[] Find(Matrix matrix, int topIgnoreLines, int bottomIgnoreLines, int maxCount)
        {
            var width = matrix.Width;
            var top = Math.Max(0, topIgnoreLines);
            var bottom = matrix.Height - Math.Max(0, bottomIgnoreLines);
            var seen = new bool[matrix.Data.Length];
            var stack = new Stack<int>();
            var found = new List<Rectangle>();

            void Visit(int x, int y)
            {
                var index = y * width + x;
                if (x >= 0 && x < width && y >= top && y < bottom && !seen[index] && matrix.Data[index] >= 200)
                {
                    seen[index] = true;
                    stack.Push(index);
                }
            }

            for (var y = top; y < bottom; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    if (seen[y * width + x] || matrix.Data[y * width + x] < 200)
                        continue;

                    int left = x, right = x, upper = y, lower = y;
                    Visit(x, y);
                    while (stack.Count > 0)
                    {
                        var index = stack.Pop();
                        int px = index % width, py = index / width;
                        left = Math.Min(left, px);
                        right = Math.Max(right, px);
                        upper = Math.Min(upper, py);
                        lower = Math.Max(lower, py);
                        Visit(px - 1, py);
                        Visit(px + 1, py);
                        Visit(px, py - 1);
                        Visit(px, py + 1);
                    }

                    var box = Rectangle.FromLTRB(left, upper, right + 1, lower + 1);
                    var ratio = (double)box.Width / box.Height;
                    if (box.Height >= 9 && ratio >= 1.5 && ratio <= 12)
                        found.Add(box);
                }
            }

            return found.OrderByDescending(r => r.Width * r.Height).Take(maxCount).ToArray();
        }
    }
}

namespace Recar2.Algorithms.Classic
{
    /// <summary>
    /// Plate recognition algorithm.
    /// </summary>
    public interface IRecognitionAlgorithm
    {
        bool IsDisposed { get; }

        IEnumerable<Rectangle> LocatePlates(Matrix matrix);

        IEnumerable<SRVariant> Recognize(Matrix matrix, IEnumerable<Rectangle> plateZones);
    }
}

namespace Recar2.RFM
{
    /// <summary>
    /// Zone search mode of the recognition algorithm.
    /// </summary>
    public enum ZoneSearchMethod
    {
        Normal
    }

    /// <summary>
    /// Stencil recognition: reads each zone as a plate of the drawing convention and fits the text to the enabled
    /// stencils of the active models.
    /// </summary>
    public class RecogStencilAlg : IRecognitionAlgorithm
    {
        private const int MaxCellErrors = 3;
        private readonly IModelProvider _modelProvider;
        private readonly IStencilWeightsProvider _stencilWeightsProvider;

        internal RecogStencilAlg(IModelProvider modelProvider, IStencilWeightsProvider stencilWeightsProvider)
        {
            Argument.IsNotNull(modelProvider, nameof(modelProvider));
            Argument.IsNotNull(stencilWeightsProvider, nameof(stencilWeightsProvider));
            _modelProvider = modelProvider;
            _stencilWeightsProvider = stencilWeightsProvider;
        }

        public ZoneSearchMethod ZoneSearchMethod { get; set; }

        public RecogStencilAlgSettings.AlgorithmVersion Version => RecogStencilAlgSettings.AlgorithmVersion.Lite;

        public bool IsDisposed => false;

        public IEnumerable<Rectangle> LocatePlates(Matrix matrix)
        {
            Argument.IsNotNull(matrix, nameof(matrix));
            return PlateFinder.Find(matrix, 0, 0, int.MaxValue);
        }

        /// <summary>
        /// One variant per zone that reads as a plate fitting an enabled stencil. A glyph more than 3 cells away
        /// from every template reads '?', which fits any stencil position.
        /// </summary>
        public IEnumerable<SRVariant> Recognize(Matrix matrix, IEnumerable<Rectangle> plateZones)
        {
            Argument.IsNotNull(matrix, nameof(matrix));
            Argument.IsNotNull(plateZones, nameof(plateZones));

            var variants = new List<SRVariant>();
            var zoneNum = 0;
            foreach (var zone in plateZones)
            {
                var variant = Read(matrix, zone);
                if (variant != null)
                {
                    variant.LocalizationZoneNum = zoneNum;
                    variants.Add(variant);
                }

                zoneNum++;
            }

            return variants;
        }

        private SRVariant Read(Matrix matrix, Rectangle zone)
        {
            zone = Rectangle.Intersect(zone, new Rectangle(0, 0, matrix.Width, matrix.Height));
            if (zone.Height < 9)
                return null;

            var cellHeight = zone.Height / 9d;
            var count = (int)Math.Round((zone.Width / cellHeight - 1) / 6);
            if (count < 1)
                return null;

            var cellWidth = zone.Width / (6d * count + 1);
            var symbols = new SRSymbol[count];
            var matchingCells = 0;
            for (var i = 0; i < count; i++)
            {
                var left = zone.X + cellWidth * (1 + 6 * i);
                var dark = new bool[35];
                for (var cell = 0; cell < dark.Length; cell++)
                {
                    dark[cell] = Mean(matrix, left + cellWidth * (cell % 5), zone.Y + cellHeight * (1 + cell / 5),
                        cellWidth, cellHeight) < 128;
                }

                var nearest = PlateGlyphs.Table
                    .Select(g => new { Symbol = g.Key, Errors = Enumerable.Range(0, 35).Count(c => (g.Value[c / 5][c % 5] == '#') != dark[c]) })
                    .OrderBy(g => g.Errors)
                    .First();
                matchingCells += 35 - nearest.Errors;
                symbols[i] = new SRSymbol(nearest.Errors > MaxCellErrors ? '?' : nearest.Symbol,
                    Rectangle.FromLTRB((int)left, (int)(zone.Y + cellHeight), (int)(left + 5 * cellWidth), (int)(zone.Y + 8 * cellHeight)));
            }

            var stencil = ChooseStencil(new string(symbols.Select(s => s.Value).ToArray()));
            return stencil == null ? null : new SRVariant(stencil, zone, symbols, new SREstimate(matchingCells / (35d * count)));
        }

        /// <summary>
        /// Mean of the pixels whose centres lie in the cell.
        /// </summary>
        private static double Mean(Matrix matrix, double x, double y, double width, double height)
        {
            int x0 = (int)Math.Ceiling(x - 0.5), y0 = (int)Math.Ceiling(y - 0.5);
            int x1 = Math.Max(x0 + 1, (int)Math.Ceiling(x + width - 0.5)), y1 = Math.Max(y0 + 1, (int)Math.Ceiling(y + height - 0.5));
            x1 = Math.Min(x1, matrix.Width);
            y1 = Math.Min(y1, matrix.Height);
            long sum = 0;
            for (var row = y0; row < y1; row++)
            {
                for (var column = x0; column < x1; column++)
                    sum += matrix.Data[row * matrix.Width + column];
            }

            return (double)sum / Math.Max(1, (x1 - x0) * (y1 - y0));
        }

        /// <summary>
        /// The enabled stencil fitting the text: models in priority order, then the highest weight.
        /// </summary>
        private PlateStencilData ChooseStencil(string text)
        {
            var weights = _stencilWeightsProvider.Weights;
            if (weights == null)
                return null;

            foreach (var model in _modelProvider.PlateModels ?? Enumerable.Empty<Model>())
            {
                double weight;
                var stencil = model.Stencils
                    .Where(s => weights.TryGetValue(s, out weight) && weight > 0 && s.Pattern.Length == text.Length &&
                                text.Select((c, i) => c == '?' || PlateStencilData.Fits(c, s.Pattern[i])).All(f => f))
                    .OrderByDescending(s => weights[s])
                    .FirstOrDefault();
                if (stencil != null)
                    return stencil;
            }

            return null;
        }
    }

    /// <summary>
    /// Factory of the recognition algorithm.
    /// </summary>
    public class RecogStencilAlgSettings
    {
        /// <summary>Recognition pipeline; the stand-in is <see cref="Lite"/>.</summary>
        public enum AlgorithmVersion
        {
            Base,
            PreLocalization,
            Lite
        }

        public static RecogStencilAlg CreateAlgorithm(VideoChannelMode mode, IModelProvider modelProvider,
            IStencilWeightsProvider stencilWeightsProvider)
        {
            return new RecogStencilAlg(modelProvider, stencilWeightsProvider);
        }
    }
}

namespace Dalledor.Ocr.PlateLocalization
{
    /// <summary>
    /// Candidate plate zone.
    /// </summary>
    public class LocalizedPlateZone
    {
        internal LocalizedPlateZone(Rectangle rect)
        {
            Rect = rect;
        }

        public Rectangle Rect { get; }
    }

    /// <summary>
    /// Plate localisation: plate boxes of the drawing convention below <see cref="TopIgnoreLines"/> and above
    /// <see cref="BottomIgnoreLines"/>, at most <see cref="PlatesNeeded"/>, largest first. Size tunables are kept, not used.
    /// </summary>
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

        public int PlatesNeeded { get; set; } = 15;

        public int TopIgnoreLines { get; set; }

        public int BottomIgnoreLines { get; set; }

        public IEnumerable<LocalizedPlateZone> Process(Matrix matrix)
        {
            Argument.IsNotNull(matrix, nameof(matrix));
            return PlateFinder.Find(matrix, TopIgnoreLines, BottomIgnoreLines, PlatesNeeded)
                .Select(r => new LocalizedPlateZone(r))
                .ToArray();
        }
    }
}

namespace Recar2.Shared
{
    /// <summary>
    /// Merging of zone rectangles.
    /// </summary>
    public static class MergeZones
    {
        /// <summary>
        /// Merges zones whose intersection covers at least the threshold share of the smaller one.
        /// </summary>
        public static IEnumerable<Rectangle> MultipleMergeIntersectZones(Rectangle[] zones, double intersectionThreshold, int iterations)
        {
            return Merge(zones, iterations, (a, b) =>
            {
                var intersection = Rectangle.Intersect(a, b);
                return !intersection.IsEmpty && intersection.Width * intersection.Height >=
                       intersectionThreshold * Math.Min(a.Width * a.Height, b.Width * b.Height);
            });
        }

        /// <summary>
        /// Merges stacked zones: horizontal overlap at least the factor of the narrower one, vertical gap at most the distance.
        /// </summary>
        public static IEnumerable<Rectangle> MultipleMergeVerticalZones(Rectangle[] zones, double distance, double factor, int iterations)
        {
            return Merge(zones, iterations, (a, b) =>
                Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) >= factor * Math.Min(a.Width, b.Width) &&
                Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom) <= distance);
        }

        private static IEnumerable<Rectangle> Merge(Rectangle[] zones, int iterations, Func<Rectangle, Rectangle, bool> mergeable)
        {
            Argument.IsNotNull(zones, nameof(zones));

            var result = zones.ToList();
            for (var iteration = 0; iteration < iterations; iteration++)
            {
                var merged = false;
                for (var i = 0; i < result.Count; i++)
                {
                    for (var j = i + 1; j < result.Count; j++)
                    {
                        if (mergeable(result[i], result[j]))
                        {
                            result[i] = Rectangle.Union(result[i], result[j]);
                            result.RemoveAt(j);
                            j = i;
                            merged = true;
                        }
                    }
                }

                if (!merged)
                    break;
            }

            return result;
        }
    }

    /// <summary>
    /// Size conversions.
    /// </summary>
    public static class SizeExtensions
    {
        public static double Mb(this long bytes) => bytes / 1048576d;
    }
}

namespace Recar2.CarDetect
{
    /// <summary>
    /// Car classifier: score = clamp(sigma / 32 - 1, -1, 1) of the pixels in the area; a car when the score exceeds
    /// <see cref="ClassificationThreshold"/>.
    /// </summary>
    public class CarDetectAlgorithm
    {
        public double ClassificationThreshold { get; set; }

        public bool Process(Matrix matrix, Rectangle area)
        {
            Argument.IsNotNull(matrix, nameof(matrix));

            area = Rectangle.Intersect(area, new Rectangle(0, 0, matrix.Width, matrix.Height));
            if (area.Width <= 0 || area.Height <= 0)
                return false;

            double sum = 0, squares = 0;
            for (var y = area.Top; y < area.Bottom; y++)
            {
                for (var x = area.Left; x < area.Right; x++)
                {
                    double value = matrix.Data[y * matrix.Width + x];
                    sum += value;
                    squares += value * value;
                }
            }

            var count = area.Width * area.Height;
            var mean = sum / count;
            var sigma = Math.Sqrt(Math.Max(0, squares / count - mean * mean));
            return Math.Max(-1, Math.Min(1, sigma / 32 - 1)) > ClassificationThreshold;
        }
    }
}
