/*
 * Keeps a time-limited history of plate recognition decisions per video channel and answers
 * whether a new decision repeats or continues one already seen. AddDecision is the only way
 * entries enter the list: it first ages the frozen counters of the channel's earlier decisions,
 * then prunes expired entries, then appends. The query methods take snapshots of the channel's or
 * group's entries and compare them with AreDecisionsIdentical. All access to the list goes through
 * a lock on the list itself. Counters, however, are changed on snapshot entries outside that lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Dalledor;
using Dalledor.Diagnostics.Logs;
using Dalledor.Verify;
using Recar2.Algorithms;

namespace Recar2
{
    [AlgorithmSettings(typeof (DecisionHelperSettings))]
    public sealed class DecisionHelper : ProcessUnit.IDecisionAggregator, IDisposable
    {
        /// <summary>
        /// Kept in insertion order, so trimming to DecisionHistoryLength drops the oldest-added
        /// entries from the front.
        /// </summary>
        private readonly List<DecisionData> _decisions;
        private int _decisionHistoryLength = 1000;
        public double MinPlateSimilarity { get; set; }
        public bool IgnoreMovementDirection { get; set; }

        public int DecisionHistoryLength
        {
            get { return _decisionHistoryLength; }
            set
            {
                _decisionHistoryLength = value;
                // DateTime.MaxValue makes every unfrozen entry count as expired, so changing the
                // length drops nearly all history except frozen entries, then trims the rest to
                // the new length.
                ForgetDecisions(DateTime.MaxValue);
            }
        }

        internal DecisionHelper()
        {
            _decisions = new List<DecisionData>();

            // Property values come from a DecisionHelperSettings instance applied to this object;
            // the 1000-entry history is only the starting value.
            var settings = new DecisionHelperSettings();
            settings.Apply(this);
        }

        public void Dispose()
        {
            lock (_decisions)
            {
                _decisions.Clear();
            }
        }

        public void Reset()
        {
            lock (_decisions)
            {
                _decisions.Clear();
            }
        }

        /// <param name="keep">How long keep decision in history</param>
        public void AddDecision(IVideoChannel channel, Decision decision, TimeSpan keep, int frozenCounter)
        {
            Argument.IsNotNull(decision, "decision");

            DateTime now = decision.TimeStamp;
            // ForgetTime is the decision's own timestamp plus keep, so expiry follows decision
            // time, not wall-clock time.
            DecisionData data = new DecisionData(channel, decision, now, now + keep) {FrozenCounter = frozenCounter};

            // Runs before the new entry is added, so the new decision's own counter is not
            // decremented by its arrival.
            CorrectFrozen(data);
            // Pruning before Add means the new entry itself is never removed in this call.
            ForgetDecisions(now);
            
            lock (_decisions)
            {
                _decisions.Add(data);
            }

            Tracing.Tracer?.Write($"Decision added: {data}");
        }

        /// <summary>
        /// Group type only used
        /// start and end are in the UTC time, not local
        /// </summary>
        public bool HaveDecisionOnChannels(VideoChannelGroup group, DateTime start, DateTime end)
        {
            lock (_decisions)
            {
                // Matches only by channel group and inclusive timestamp bounds; channel identity
                // and expiry are not checked.
                if (_decisions.Any(d => (d.Channel.Group == group) && d.TimeStamp >= start && d.TimeStamp <= end))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Check if the same decision already located in decisions history
        /// </summary>
        public bool IsDecisionDuplicated(IVideoChannel channel, Decision decision, bool considerBlocked)
        {
            Argument.IsNotNull(decision, "decision");

            DateTime now = decision.TimeStamp;
            DecisionData data = new DecisionData(channel, decision, now, now);

            // A match needs the same channel, or the same group when the channel has one. It must
            // also be unexpired at the new decision's timestamp and, unless considerBlocked is
            // set, not blocked.
            return (from d in GetGroupDecisions(data) where (considerBlocked || !d.IsBlocked) && (d.ForgetTime > now) select d).Any(d => AreDecisionsIdentical(d, data));
        }

        public bool IsDecisionFrozen(IVideoChannel channel, Decision decision, double minPlateZoneIntersection)
        {
            Argument.IsNotNull(decision, "decision");

            DateTime now = decision.TimeStamp;
            DecisionData data = new DecisionData(channel, decision, now, now);

            foreach (DecisionData d in GetGroupDecisions(data))
            {
                // Unlike IsDecisionDuplicated, expired-but-still-stored and blocked entries count
                // here. The plate zones must overlap by more than the given fraction of the
                // smaller zone.
                if (AreDecisionsIdentical(d, data) && (IntersectFactor(data.PlateZone, d.PlateZone) > minPlateZoneIntersection))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each new decision on a channel lowers the counters of that channel's earlier entries by
        /// one. Entries identical to the new decision are set to zero. For example, a counter of 3
        /// reaches 0 after three later decisions on that channel, after which IsForgot can drop the
        /// entry once its ForgetTime has passed.
        /// </summary>
        private void CorrectFrozen(DecisionData decision)
        {
            foreach (DecisionData d in GetChannelDecisions(decision))
            {
                --d.FrozenCounter;
                Tracing.Tracer?.Write($"Frozen: {d}");
            }

            foreach (DecisionData d in GetChannelDecisions(decision).Where(data => AreDecisionsIdentical(decision, data)).ToArray())
            {
                d.FrozenCounter = 0;
                Tracing.Tracer?.Write($"Frozen clear: {d}");
            }
        }

        private void ForgetDecisions(DateTime time)
        {
            lock (_decisions)
            {
                _decisions.RemoveAll(d => IsForgot(d, time));
                int count = DecisionHistoryLength;
                if (_decisions.Count > count)
                    _decisions.RemoveRange(0, _decisions.Count - count);
            }
        }

        /// <summary>
        /// An entry survives while either its forget time is still ahead or its frozen counter is
        /// positive.
        /// </summary>
        private static bool IsForgot(DecisionData decision, DateTime now)
        {
            return (decision.ForgetTime < now) && (decision.FrozenCounter <= 0);
        }

        private IEnumerable<DecisionData> GetGroupDecisions(DecisionData decisionData)
        {
            IVideoChannel channel = decisionData.Channel;
            lock (_decisions)
            {
                // Channels without a group are matched only to themselves. ToArray returns a
                // snapshot, so callers can iterate after the lock is released.
                return (channel.Group == null ? _decisions.Where(d => d.Channel == channel) : _decisions.Where(d => d.Channel.Group == channel.Group)).ToArray();
            }
        }

        private IEnumerable<DecisionData> GetChannelDecisions(DecisionData decisionData)
        {
            IVideoChannel channel = decisionData.Channel;
            lock (_decisions)
            {
                return _decisions.Where(d => d.Channel == channel).ToArray();
            }
        }

        private static bool DirectionsAreNotEqual(MovementDirection direction1, MovementDirection direction2)
        {
            // None acts as a wildcard: directions conflict only when both are known and differ.
            return (direction1 != MovementDirection.None) && (direction2 != MovementDirection.None) && (direction1 != direction2);
        }

        private bool AreDecisionsIdentical(DecisionData decision1, DecisionData decision2)
        {
            // Plate comparison happens only after the direction check passes.
            if (!IgnoreMovementDirection && DirectionsAreNotEqual(decision1.Direction, decision2.Direction))
                return false;

            // Plates are defined not in every frame during the lifetime of one plate. But position and direction can be uninterrupted
            // Пустышка с чем угодно не совпадает
            if (decision1.Plate.IsUndefined || decision2.Plate.IsUndefined)
            {
                // Две пустышки совпадают
                return decision1.Plate.IsUndefined && decision2.Plate.IsUndefined;
            }
            // Plates that are both defined are identical when their similarity reaches
            // MinPlateSimilarity.
            return PlateComparer.CalcSimilarity(decision1.Plate.Number, decision2.Plate.Number, 1) >= MinPlateSimilarity;
        }

        /// <summary> Возвращает размер пересечения относительно наименьшего размера позиции </summary>
        private static double IntersectFactor(Rectangle rect1, Rectangle rect2)
        {
            // An empty rectangle, or zones that do not overlap (Intersect yields an empty
            // rectangle), give 0.
            if (rect1.IsEmpty || rect2.IsEmpty) return 0;
            Rectangle intersection = Rectangle.Intersect(rect1, rect2);
            double intersectionSquare = intersection.Width*intersection.Height;
            double plateSquare1 = (intersectionSquare/(rect1.Width*rect1.Height));
            double plateSquare2 = (intersectionSquare/(rect2.Width*rect2.Height));
            // Example: a 10x10 zone inside a 20x20 zone overlaps by 100. This gives 1.0 and 0.25
            // for the two zones, so the result is 0.25.
            return Math.Min(plateSquare1, plateSquare2);
        }

        #region Nested types

        /// <summary>
        /// A snapshot of the Decision fields that are needed for comparisons. Only FrozenCounter
        /// can change after construction.
        /// </summary>
        private sealed class DecisionData
        {
            public IVideoChannel Channel { get; }
            public MovementDirection Direction { get; }
            public Plate Plate { get; }
            public DateTime ForgetTime { get; }
            public DateTime TimeStamp { get; }
            public Rectangle PlateZone { get; }
            public bool IsBlocked { get; }
            public int FrozenCounter { get; set; }

            public DecisionData(IVideoChannel channel, Decision decision, DateTime timeStamp, DateTime forgetTime)
            {
                Argument.IsNotNull(decision, "decision");

                IsBlocked = decision.IsBlocked;
                Direction = decision.MovementDirection;
                Plate = decision.Plate;
                TimeStamp = timeStamp;
                Channel = channel;
                PlateZone = decision.PlateZone;
                ForgetTime = forgetTime;
            }

            public override string ToString()
            {
                return $"{Channel}: {Plate}, {TimeStamp:HH:mm:ss} - {ForgetTime:HH:mm:ss}, FrozenCounter: {FrozenCounter}" + (IsBlocked ? ", blocked" : string.Empty) + ".";
            }
        }

        #endregion Nested types
    }
}
