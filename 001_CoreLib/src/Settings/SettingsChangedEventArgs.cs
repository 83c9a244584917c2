using Remoting;

namespace Seldevel.Model
{
    [ConstructClass(ConstructType.Serialized)]
    public class SettingsChangedEventArgs : ISettingsChangedEventArgs
    {
        public string CollectorID { get; set; }

        public string ConfigID { get; set; }
    }
}
