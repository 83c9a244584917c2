/*
 * Plain payload classes for persistence, DNS mode, collector status, target host, comment and
 * alert events. Each one implements its interface with settable properties and no checks, and
 * carries ConstructClass with DefaultConstructor so it can be built through its parameterless
 * constructor.
 */
using System;
using Remoting;
using Seldevel.Model;
using Seldevel.Persistence;

namespace Seldevel.Controller
{
    [ConstructClass(ConstructType.DefaultConstructor)]
    public class SessionPersistenceModeChangedEventArgs : ISessionPersistenceModeChangedEventArgs
    {
        /// <summary>
        /// Handlers compare OldMode with NewMode to see the transition.
        /// </summary>
        public SessionPersistenceMode OldMode { get; set; }
        public SessionPersistenceMode NewMode { get; set; }
    }

    [ConstructClass(ConstructType.DefaultConstructor)]
    public class SessionDynamicDnsModeChangedEventArgs : ISessionDynamicDnsModeChangedEventArgs
    {
        public DynamicDnsMode OldMode { get; set; }
        public DynamicDnsMode NewMode { get; set; }
    }

    [ConstructClass(ConstructType.DefaultConstructor)]
    public class CollectorStatusEventArgs : ICollectorStatusEventArgs
    {
        public string CollectorID { get; set; }
        public CollectorAction Action { get; set; }
        public CollectorStatus NewStatus { get; set; }
        /// <summary>
        /// FirstTimeStarted is an independent flag, and nothing here ties it to Action or
        /// NewStatus.
        /// </summary>
        public bool FirstTimeStarted { get; set; }
    }

    [ConstructClass(ConstructType.DefaultConstructor)]
    public class TargetHostChangedArgs : ITargetHostChangedArgs
    {
        public string CollectorID { get; set; }
        public int HostID { get; set; }
        /// <summary>
        /// No value is enforced, so IPAddress may be null unless the sender sets it.
        /// </summary>
        public System.Net.IPAddress IPAddress { get; set; }
    }

    [ConstructClass(ConstructType.DefaultConstructor)]
    public class CommentChangedArgs : ICommentChangeArgs
    {
        public IComment Comment { get; set; }
        public CommentAction Action { get; set; }
    }

    [ConstructClass(ConstructType.DefaultConstructor)]
    public class HostHasAlertChangedArgs : IHostHasAlertChangedArgs
    {
        public int HostID { get; set; }
        public bool HasAlert { get; set; }
    }
}
