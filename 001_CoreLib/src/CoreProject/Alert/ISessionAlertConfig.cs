/*
 * Remoting contract pairing one alert with one host by their IDs.
 */
namespace Seldevel.Alerts
{
    using Remoting;

    [Contract(1)]
    public interface ISessionAlertConfig
    {
        [Member(1)]
        int AlertID { get; set; }

        [Member(2)]
        int HostID { get; set; }
    }
}
