/*
 * Immutable set of reconnection settings, validated on construction; changing any value means
 * building a new instance.
 */
using Dalledor.Verify;
using System;

namespace Recar2
{
    internal sealed class ReconnectionFeatureParameters
    {
        /// <summary>
        /// Cyclic restarts off with a 10 minute period, stall reconnection on after 10 seconds
        /// without frames, 10 seconds between retries, and RetryCount 0, which ReconnectionFeature
        /// treats as no limit.
        /// </summary>
        public static ReconnectionFeatureParameters Defaults { get; }
            = new ReconnectionFeatureParameters(false, TimeSpan.FromMinutes(10), true, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10), 0);

        /// <summary>
        /// All three timeouts must be strictly positive in milliseconds, so a zero TimeSpan is
        /// rejected, and retryCount must not be negative.
        /// </summary>
        public ReconnectionFeatureParameters(bool cyclicReconnection, TimeSpan cyclicReconnectionTimeout, bool reconnection, TimeSpan updateMatrixTimeout, TimeSpan reconnectionTimeout, int retryCount)
        {
            Argument.IsPositive(cyclicReconnectionTimeout.TotalMilliseconds, nameof(cyclicReconnectionTimeout));
            Argument.IsPositive(updateMatrixTimeout.TotalMilliseconds, nameof(updateMatrixTimeout));
            Argument.IsPositive(reconnectionTimeout.TotalMilliseconds, nameof(reconnectionTimeout));
            Argument.IsTrue(retryCount >= 0, nameof(retryCount));

            this.CyclicReconnection = cyclicReconnection;
            this.CyclicReconnectionTimeout = cyclicReconnectionTimeout;
            this.Reconnection = reconnection;
            this.UpdateMatrixTimeout = updateMatrixTimeout;
            this.ReconnectionTimeout = reconnectionTimeout;
            this.RetryCount = retryCount;
        }

        public bool CyclicReconnection { get; }

        public TimeSpan CyclicReconnectionTimeout { get; }

        public bool Reconnection { get; }

        public TimeSpan UpdateMatrixTimeout { get; }

        public TimeSpan ReconnectionTimeout { get; }

        public int RetryCount { get; }
    }
}
