/*
 * Adapts GuardantProtection.Check to IDongleChecker. Its result is reported as presence, and any
 * exception from it is reported as absent, so a failing device call reads the same as a missing
 * dongle.
 */
using Dalledor.AppUtility;
using Dalledor.Verify;

namespace Recar2.Protection
{
    internal sealed class GuardantChecker : IDongleChecker
    {
        private readonly GuardantProtection _guardantProtection;

        public GuardantChecker(GuardantProtection guardantProtection)
        {
            Argument.IsNotNull(guardantProtection, nameof(guardantProtection));

            _guardantProtection = guardantProtection;
        }

        public bool IsPresent
        {
            get
            {
                try
                {
                    return _guardantProtection.Check();
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
