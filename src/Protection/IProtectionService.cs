/*
 * Licensing service contract: dongle insert and remove events, demo flag, client, frame-rate,
 * duration, image-count and time limits, owner, decoder, channel-count grants, date validation and
 * signature checks.
 */
using System;
using Recar2.Models;
using Dalledor.Localization;

namespace Recar2.Protection
{
    internal interface IProtectionService
    {
        event EventHandler DonglePulled;
        event EventHandler DongleInserted;

        bool IsDemoVersion { get; }

        int ClientLimit { get; }

        double? FpsLimit { get; }

        int ImageProcessMinDuration { get; }

        TimeSpan TimeInterval { get; }

        int ImageCountLimit { get; }

        TimeSpan TrialTimeLimit { get; }

        TimeSpan LicenseLeftTime { get; }

        DateTime SupportTechLimitDate { get; }

        string GetOwner();

        IDecoder GetDecoder();

        /// <summary>
        /// Returns the channel count granted for an intent, given the count requested.
        /// </summary>
        int GetVideoChannelsCount(ChannelIntend intend, int requestedCount);

        void ValidAllowDate();

        SignaturePermission VerifySignature(Signature signature);
    }
}
