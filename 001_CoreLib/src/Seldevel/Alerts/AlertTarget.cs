/*
 * Identifies an alert target by session ID and host ID.
 */
namespace Seldevel.Alerts
{
    public class AlertTarget
    {
        public AlertTarget()
        {
        }


        public string SessionID { get; set; }

        public int HostID { get; set; }
    }
}
