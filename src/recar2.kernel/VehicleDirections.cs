using Dalledor.Localization;

namespace Recar2
{
    [LocalizationScope("Recar2.VehicleDirection")]
    public enum VehicleDirection
    {
        Undefined,
        Entry,
        Exit
    }
}
