using Dalledor.Localization;
using Dalledor.Storage;
using Dalledor.Verify;

namespace Recar2
{
    [LocalizationScope("Recar2.VehicleDirection")]
    public enum VehicleDirection
    {
        Undefined,
        Entry,
        Exit
    }

    /// <summary>
    /// Направления движения транспортных средств видеоканала:
    /// что означает номер, движущийся вверх, и номер, движущийся вниз.
    /// </summary>
    public sealed class VehicleDirections
    {
        /// <summary>
        /// Направление для номера, движущегося вверх.
        /// </summary>
        public VehicleDirection Up { get; set; }

        /// <summary>
        /// Направление для номера, движущегося вниз.
        /// </summary>
        public VehicleDirection Down { get; set; }

        /// <summary>
        /// Attribute names are the property names, so renaming a property changes the stored
        /// format.
        /// </summary>
        internal void SaveConfiguration(IObjectStorageWriter writer)
        {
            Argument.IsNotNull(writer, nameof(writer));

            writer.WriteAttribute(nameof(Up), Up);
            writer.WriteAttribute(nameof(Down), Down);
        }

        internal void LoadConfiguration(IObjectStorageReader reader)
        {
            Argument.IsNotNull(reader, nameof(reader));

            // A missing attribute falls back to Undefined, not to the current value.
            Up = reader.TryReadAttribute(nameof(Up), VehicleDirection.Undefined);
            Down = reader.TryReadAttribute(nameof(Down), VehicleDirection.Undefined);
        }

        /// <summary>
        /// Used on load when the VehicleDirections child storage is absent.
        /// </summary>
        internal void SetDefaults()
        {
            Up = VehicleDirection.Undefined;
            Down = VehicleDirection.Undefined;
        }
    }
}
