using Remoting;
using Seldevel.Controller;

namespace Seldevel.Settings
{
    /// <summary> A trace configuration of the service: its name and ID, the shared display part and the engine settings. </summary>
    [ConstructClass(ConstructType.Serialized)]
    public class ServerConfiguration : SettingsBase, IBaseConfiguration
    {
        public ServerConfiguration()
        {
            Shared = new SharedConfiguration();
            Engine = new CollectorSettings();
        }

        [Setting]
        public string ID { get; set; }

        [Setting]
        public string Name { get; set; }

        [Setting]
        public ISharedSettings Shared { get; set; }

        [Setting]
        public CollectorSettings Engine { get; set; }
    }
}
