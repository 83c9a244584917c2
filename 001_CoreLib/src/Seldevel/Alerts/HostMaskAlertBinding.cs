/*
 * Binds an alert, by its ID, to a host IP mask held as a NetworkLayoutConfigToken; each binding
 * has its own ID.
 */
using System.ComponentModel.DataAnnotations.Schema;
using CoreLib;
using Utils;

namespace Seldevel.Alerts
{
    public class HostMaskAlertBinding
    {
        public int ID { get; set; }

        public int AlertID { get; set; }

        public NetworkLayoutConfigToken IPMask { get; set; }

        public HostMaskAlertBinding()
        {
        }
    }
}
