/*
 * Reports whether the protection dongle is present.
 */
namespace Recar2.Protection
{
    internal interface IDongleChecker
    {
        bool IsPresent { get; }
    }
}
