/*
 * Answers the kernel's licence queries with fixed values so that tests run without a dongle.
 * Channel counts are capped per intent by MaxCounts, signatures are resolved from Signatures, and
 * model streams pass through the decoder unchanged. Tests may edit both dictionaries or set
 * FpsLimit before creating a kernel, and can raise the dongle events by hand through PullDongle
 * and InsertDongle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Recar2.Models;
using Recar2.Protection;

namespace Recar2.Tests
{
    /// <summary>
    /// A host's own protection service, handed to the kernel through
    /// <see cref="KernelInitializationParameters.ProtectionService"/>: tests begin behind the licence check.
    /// </summary>
    internal sealed class TestProtectionService : IProtectionService
    {
        /// <summary>
        /// Caps read by GetVideoChannelsCount; an intent missing here makes that lookup throw
        /// KeyNotFoundException.
        /// </summary>
        public readonly Dictionary<ChannelIntend, int> MaxCounts = new Dictionary<ChannelIntend, int>
        {
            { ChannelIntend.VideoProcess, 2 }, { ChannelIntend.VideoView, 1 }, { ChannelIntend.ImageProcess, 1 }
        };

        /// <summary>
        /// Only these two model signatures resolve to a permission; any other gets Undefined.
        /// </summary>
        public readonly Dictionary<Signature, SignaturePermission> Signatures = new Dictionary<Signature, SignaturePermission>
        {
            { new Signature("Model", "ru"), SignaturePermission.Allow },
            { new Signature("Model", "by"), SignaturePermission.Allow }
        };

        public event EventHandler DonglePulled;
        public event EventHandler DongleInserted;

        public bool IsDemoVersion => false;
        public int ClientLimit => 0;
        public double? FpsLimit { get; set; }
        public int ImageProcessMinDuration => 0;
        public TimeSpan TimeInterval => TimeSpan.Zero;
        public int ImageCountLimit => 0;
        public TimeSpan TrialTimeLimit => TimeSpan.Zero;
        public TimeSpan LicenseLeftTime => TimeSpan.MaxValue;
        public DateTime SupportTechLimitDate => DateTime.MinValue;

        public string GetOwner() => "Tests";

        public IDecoder GetDecoder() => new PlainDecoder();

        /// <summary>
        /// Grants the smaller of the request and the cap: asking for 5 VideoProcess channels yields
        /// 2, and asking for 0 yields 0.
        /// </summary>
        public int GetVideoChannelsCount(ChannelIntend intend, int requestedCount) => Math.Min(requestedCount, MaxCounts[intend]);

        public void ValidAllowDate()
        {
        }

        public SignaturePermission VerifySignature(Signature signature)
        {
            SignaturePermission permission;
            return Signatures.TryGetValue(signature, out permission) ? permission : SignaturePermission.Undefined;
        }

        /// <summary>
        /// Raises the event synchronously on the calling thread; with no subscriber nothing
        /// happens.
        /// </summary>
        public void PullDongle() => DonglePulled?.Invoke(this, EventArgs.Empty);

        public void InsertDongle() => DongleInserted?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Passes the plain model data through: the models are shipped without a postfix.
        /// </summary>
        private sealed class PlainDecoder : IDecoder
        {
            /// <summary>
            /// An empty postfix and the untouched stream mean model files are read as stored.
            /// </summary>
            public string GetPostfix() => string.Empty;

            public Stream Decode(Stream stream) => stream;
        }
    }
}
