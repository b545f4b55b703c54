/*
 * Small data types used in processing: a motion detection outcome that can also mark failure, and
 * a parameter bag whose Flags are tested by HasFlag.
 */
using Recar2.Algorithms;
using System;

namespace Recar2
{
    internal struct DetectMotionResult
    {
        public MotionResult Result { get; }
        public bool IsFailed { get; }
        public DetectMotionResult(MotionResult result)
        {
            this.Result = result;
            this.IsFailed = false;
        }

        private DetectMotionResult(bool failed)
        {
            this.Result = MotionResult.NoPresent;
            this.IsFailed = failed;
        }

        /// <summary>
        /// A failed result carries MotionResult.NoPresent, so callers must check IsFailed rather
        /// than the result alone.
        /// </summary>
        public static DetectMotionResult Failed
        {
            get { return new DetectMotionResult(true); }
        }
    }

    internal class ProcessRfmUnitParameters
    {
        public IVideoChannel VideoChannel { get; set; }
        public DecisionHelper DecisionHelper { get; set; }
        public RFM.IModelProvider ModelProvider { get; set; }
        public IStencilWeightsProvider StencilWeightsProvider { get; set; }
        public ProcessUnit.ProcessRfmUnitConfiguration Configuration { get; set; }
        public IKnownPlatesListProvider KnownPlatesListProvider { get; set; }
        public ProcessRfmUnitFlags Flags { get; set; }

        /// <summary>
        /// True only if every bit of flag is set in Flags; a zero flag always returns true.
        /// </summary>
        public bool HasFlag(ProcessRfmUnitFlags flag)
        {
            return (Flags & flag) == flag;
        }
    }
}
