/*
 * Trial hooks: expiry notice, activation yielding a serial and possibly changed proxy credentials,
 * license streams and product bytes.
 */
using System;

namespace Recar2.Protection
{
    public interface ITrialController
    {
        void Expired(TimeSpan limitTime);
        bool Activation(out string serialNumber, ref string proxyName, ref string proxyPassword);
        System.IO.Stream License { get; }
        System.IO.Stream Grdvd { get; }
        byte ProductNumber { get; }
        byte ProductVersion { get; }
    }
}
