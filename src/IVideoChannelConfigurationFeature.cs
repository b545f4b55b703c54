/*
 * Channel feature whose settings are saved to storage, loaded from it or reset to defaults.
 */
using Dalledor.Storage;

namespace Recar2
{
    public interface IVideoChannelConfigurationFeature : IVideoChannelFeature
    {
        void Save(IObjectStorageWriter writer);

        void Load(IObjectStorageReader reader);

        void SetDefaults();
    }
}
