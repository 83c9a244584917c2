/*
 * Represents a host by name, alias and IP address on top of BasicHost, adds a database id and an
 * update number, and compares hosts by address through
 * OptionsSettingsConfigToken.SelectDockingPane.
 */
using Remoting;
using System;
using System.Net;
using Utils;
using Seldevel.Model;

namespace CoreLib
{
    [ConstructClass(ConstructType.Internal)]
    [HasSurrogateType(typeof(NodeService))]
    public class WindowList : BasicHost, Seldevel.Model.IHost
    {
        private int dbId;
        private long updateNumber;

        public WindowList(string hostName, IPAddress address, string aliasName = null)
        {
            HostName = hostName;
            // Every constructor stores a null alias as an empty string.
            AliasName = aliasName == null ? string.Empty : aliasName;
            IPAddress = address;
        }

        public WindowList(string hostName, string address, string aliasName = null)
        {
            HostName = hostName;
            AliasName = aliasName == null ? string.Empty : aliasName;
            // IPAddress.Parse throws for text that is not a valid address.
            IPAddress = IPAddress.Parse(address);
        }

        public WindowList(int hostId, string hostName, IPAddress address, string aliasName = null)
        {
            // Only this constructor sets HostID; the others do not set it.
            HostID = hostId;
            HostName = hostName;
            AliasName = aliasName == null ? string.Empty : aliasName;
            IPAddress = address;
        }

        public int DbID
        {
            get { return dbId; }
            set { dbId = value; }
        }

        public long UpdateNumber
        {
            get { return updateNumber; }
            set { updateNumber = value; }
        }

        public bool JoinDisk
        {
            // True for any HostID of 0 or more, and false for -1 and below.
            get { return HostID > -1; }
        }

        public event DockingPaneSite RemoveAspect;

        public Boolean Allocate(WindowList other)
        {
            // A null host throws here when other.IPAddress is read.
            return OptionsSettingsConfigToken.SelectDockingPane(IPAddress, other.IPAddress);
        }

        public Boolean Allocate(IPAddress address)
        {
            return OptionsSettingsConfigToken.SelectDockingPane(IPAddress, address);
        }
    }
}
