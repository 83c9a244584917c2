/*
 * Binds an alert to one host within one session; the four-argument constructor sets every
 * property, and the empty one leaves defaults for later assignment.
 */
namespace Seldevel.Alerts
{
    public class SessionHostAlertBinding
    {
        public SessionHostAlertBinding()
        {
        }

        public SessionHostAlertBinding(int id, int alertID, string sessionID, int hostID)
        {
            ID = id;
            AlertID = alertID;
            SessionID = sessionID;
            HostID = hostID;
        }

        public int ID { get; set; }

        public int AlertID { get; set; }

        public string SessionID { get; set; }

        public int HostID { get; set; }
    }


}
