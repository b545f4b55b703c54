// Stand-in for the Recar2 recognition engine (outside code): recognition variants, plates and decisions.
// DecisionAlg turns the variants of a still image, or the track of a moving plate, into decisions.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Dalledor.Verify;
using Recar2.Algorithms.MemoryManagement;
using Recar2.Models;

namespace Recar2
{
    /// <summary>
    /// Entry of a known-plates list.
    /// </summary>
    public sealed class KnownPlate
    {
        public KnownPlate(string number)
        {
            Argument.IsNotNull(number, nameof(number));
            Number = number;
        }

        public string Number { get; }
    }

    /// <summary>
    /// Known-plates list; null when the list is disabled.
    /// </summary>
    public interface IKnownPlatesListProvider
    {
        IReadOnlyList<KnownPlate> KnownPlates { get; }
    }
}

namespace Recar2.Algorithms
{
    /// <summary>
    /// Vertical travel of a plate in a decision; None for still images.
    /// </summary>
    public enum MovementDirection
    {
        None,
        Undefined,
        Up,
        Down
    }

    /// <summary>
    /// Estimate of a variant: the share of glyph cells matching their templates.
    /// </summary>
    public class SREstimate
    {
        internal SREstimate(double probability)
        {
            Probability = probability;
        }

        public double Probability { get; }

        public override string ToString()
        {
            return Probability.ToString("0.000", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One recognised symbol and its rectangle.
    /// </summary>
    public class SRSymbol
    {
        internal SRSymbol(char value, Rectangle rect)
        {
            Value = value;
            Rect = rect;
        }

        internal char Value { get; }

        public Rectangle Rect { get; }

        public SRSymbol NewRect(Rectangle rect)
        {
            return new SRSymbol(Value, rect);
        }
    }

    /// <summary>
    /// One recognition variant: stencil, zone, symbols and estimate.
    /// </summary>
    public class SRVariant
    {
        public static readonly SRVariant[] NoVariants = new SRVariant[0];

        public SRVariant(PlateStencilData stencil, Rectangle localizationZone, SRSymbol[] symbols, SREstimate estimate)
        {
            Argument.IsNotNull(symbols, nameof(symbols));
            Argument.IsNotNull(estimate, nameof(estimate));
            Stencil = stencil;
            LocalizationZone = localizationZone;
            Symbols = symbols;
            Estimate = estimate;
        }

        public PlateStencilData Stencil { get; }

        public Rectangle LocalizationZone { get; }

        public int LocalizationZoneNum { get; set; }

        public SRSymbol[] Symbols { get; }

        public Rectangle SymbolsRect => Symbols.Length == 0 ? Rectangle.Empty : Symbols.Select(s => s.Rect).Aggregate(Rectangle.Union);

        public SREstimate Estimate { get; }

        public int UnrecognizedSymbolCount => Symbols.Count(s => s.Value == '?');

        public string ToText()
        {
            return new string(Symbols.Select(s => s.Value).ToArray());
        }
    }

    /// <summary>
    /// A recognised plate; undefined when it has no number.
    /// </summary>
    public class Plate
    {
        public Plate(string number, PlateStencilData stencil, double estimate)
        {
            Number = number;
            Stencil = stencil;
            Estimate = estimate;
        }

        public string Number { get; }

        public PlateStencilData Stencil { get; }

        public double Estimate { get; }

        public bool IsUndefined => string.IsNullOrEmpty(Number);

        public override string ToString()
        {
            return IsUndefined ? "(undefined)" : Number;
        }
    }

    /// <summary>
    /// A final recognition decision.
    /// </summary>
    public class Decision
    {
        public Decision(Plate plate, DateTime timeStamp, MovementDirection movementDirection, Rectangle plateZone,
            IFrameInfo bestFrame, IEnumerable<IFrameInfo> frames)
        {
            Argument.IsNotNull(plate, nameof(plate));
            Plate = plate;
            TimeStamp = timeStamp;
            MovementDirection = movementDirection;
            PlateZone = plateZone;
            BestFrame = bestFrame;
            Frames = frames?.ToArray() ?? new IFrameInfo[0];
        }

        public Plate Plate { get; }

        public DateTime TimeStamp { get; }

        public bool IsBlocked { get; set; }

        public MovementDirection MovementDirection { get; }

        public Rectangle PlateZone { get; }

        public IFrameInfo BestFrame { get; }

        public IEnumerable<IFrameInfo> Frames { get; }

        public Decision Clone(Plate plate)
        {
            return new Decision(plate, TimeStamp, MovementDirection, PlateZone, BestFrame, Frames) { IsBlocked = IsBlocked };
        }

        public string ToShortString()
        {
            return Plate.ToString();
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1:HH:mm:ss.fff} {2}{3}", Plate, TimeStamp,
                MovementDirection, IsBlocked ? " blocked" : string.Empty);
        }
    }

    /// <summary>
    /// Plate-number similarity.
    /// </summary>
    public static class PlateComparer
    {
        /// <summary>
        /// 1 - edit distance / length of the longer number; the stand-in does not use <paramref name="maxErrors"/>.
        /// </summary>
        public static double CalcSimilarity(string number1, string number2, int maxErrors)
        {
            number1 = number1 ?? string.Empty;
            number2 = number2 ?? string.Empty;
            var longer = Math.Max(number1.Length, number2.Length);
            if (longer == 0)
                return 1;

            var row = Enumerable.Range(0, number2.Length + 1).ToArray();
            for (var i = 1; i <= number1.Length; i++)
            {
                var diagonal = row[0];
                row[0] = i;
                for (var j = 1; j <= number2.Length; j++)
                {
                    var above = row[j];
                    row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (number1[i - 1] == number2[j - 1] ? 0 : 1));
                    diagonal = above;
                }
            }

            return 1 - (double)row[number2.Length] / longer;
        }
    }

    /// <summary>
    /// Known-plates matching: a number becomes the most similar known plate when the similarity is at least 0.8.
    /// </summary>
    public class KnownPlatesAlgorithm
    {
        private const double MinSimilarity = 0.8;
        private readonly IKnownPlatesListProvider _provider;

        public KnownPlatesAlgorithm(IKnownPlatesListProvider provider)
        {
            Argument.IsNotNull(provider, nameof(provider));
            _provider = provider;
        }

        internal string Correct(string number)
        {
            var nearest = (_provider.KnownPlates ?? new KnownPlate[0])
                .Where(p => p != null)
                .Select(p => new { p.Number, Similarity = PlateComparer.CalcSimilarity(number, p.Number, 1) })
                .OrderByDescending(p => p.Similarity)
                .FirstOrDefault();
            return nearest != null && nearest.Similarity >= MinSimilarity ? nearest.Number : number;
        }
    }

    /// <summary>
    /// Decisions: one per zone for a still image; one per track of frames with variants for video.
    /// </summary>
    public class DecisionAlg
    {
        private const int MaxUnrecognizedSymbolCount = 1;
        private static readonly Decision[] NoDecisions = new Decision[0];
        private readonly FramesDictionary _frames;
        private readonly KnownPlatesAlgorithm _knownPlates;
        private readonly List<FrameInfo> _track = new List<FrameInfo>();
        private int _framesWithoutVariant;

        internal DecisionAlg(FramesDictionary frames, KnownPlatesAlgorithm knownPlates)
        {
            Argument.IsNotNull(frames, nameof(frames));
            _frames = frames;
            _knownPlates = knownPlates;
        }

        /// <summary>Frames without a variant after which a track gives its decision.</summary>
        public int DecisionTimeout { get; } = 25;

        /// <summary>
        /// One decision per zone from its most probable readable variant, stamped now.
        /// </summary>
        public IReadOnlyCollection<Decision> Process(IReadOnlyCollection<SRVariant> variants)
        {
            Argument.IsNotNull(variants, nameof(variants));

            var now = DateTime.Now;
            return variants
                .Where(IsReadable)
                .GroupBy(v => v.LocalizationZone)
                .Select(g => g.OrderByDescending(v => v.Estimate.Probability).First())
                .Select(v => new Decision(new Plate(v.ToText(), v.Stencil, v.Estimate.Probability), now,
                    MovementDirection.None, v.LocalizationZone, null, null))
                .ToArray();
        }

        /// <summary>
        /// Adds a frame with readable variants to the track (as a copy); the track gives its decision when motion is no longer
        /// present or <see cref="DecisionTimeout"/> frames pass without a variant.
        /// </summary>
        public IEnumerable<Decision> ProcessFrame(IFrameInfo frame, MotionResult motion)
        {
            Argument.IsNotNull(frame, nameof(frame));

            var info = (FrameInfo)frame;
            if (info.Variants.Any(IsReadable))
            {
                _track.Add(_frames.Copy(info));
                _framesWithoutVariant = 0;
            }
            else if (_track.Count > 0)
            {
                _framesWithoutVariant++;
            }

            if (_track.Count == 0 || motion.IsPresent && _framesWithoutVariant < DecisionTimeout)
                return NoDecisions;

            var decision = Decide(info.TimeStamp);
            _track.Clear();
            _framesWithoutVariant = 0;
            return new[] { decision };
        }

        public void ClearBuffer()
        {
            _frames.Release(_track);
            _track.Clear();
            _framesWithoutVariant = 0;
        }

        // A variant with more than one unreadable symbol makes no decision.
        private static bool IsReadable(SRVariant variant)
        {
            return variant.UnrecognizedSymbolCount <= MaxUnrecognizedSymbolCount;
        }

        /// <summary>
        /// The most frequent text (ties: higher probability), its best frame and zone, the direction of its travel.
        /// </summary>
        private Decision Decide(DateTime timeStamp)
        {
            var readings = _track
                .SelectMany(f => f.Variants.Where(IsReadable).Select(v => new { Frame = f, Variant = v }))
                .GroupBy(r => r.Variant.ToText())
                .OrderByDescending(g => g.Count())
                .ThenByDescending(g => g.Max(r => r.Variant.Estimate.Probability))
                .First()
                .ToArray();
            var best = readings.OrderByDescending(r => r.Variant.Estimate.Probability).First();
            var zone = best.Variant.LocalizationZone;

            Rectangle first = readings[0].Variant.LocalizationZone, last = readings[readings.Length - 1].Variant.LocalizationZone;
            var travel = (last.Top + last.Bottom - first.Top - first.Bottom) / 2d;
            var direction = travel > zone.Height / 2d ? MovementDirection.Down
                : travel < -zone.Height / 2d ? MovementDirection.Up
                : MovementDirection.Undefined;

            var number = best.Variant.ToText();
            if (_knownPlates != null)
                number = _knownPlates.Correct(number);

            return new Decision(new Plate(number, best.Variant.Stencil, best.Variant.Estimate.Probability), timeStamp,
                direction, zone, best.Frame, _track);
        }
    }

    /// <summary>
    /// Factory of decision algorithms.
    /// </summary>
    public static class DecisionAlgSettings
    {
        public static DecisionAlg CreateAlgorithm(VideoChannelMode mode, FramesDictionary frames, KnownPlatesAlgorithm knownPlates)
        {
            return new DecisionAlg(frames, knownPlates);
        }
    }
}
