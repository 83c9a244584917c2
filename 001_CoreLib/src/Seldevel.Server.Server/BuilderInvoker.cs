/*
 * Holds the server and client halves of a remotable service that announces boundary exceptions.
 * BuilderInvoker keeps its own handler list, updated without locks. When JoinDisk is called, it
 * flags the bundle as a service-boundary exception and raises the event. StubStream is constructed
 * as a client instance. It does not store handlers; it forwards subscribe and unsubscribe calls to
 * the remoting layer under one fixed event name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using Remoting;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public class BuilderInvoker : RemotableService, IBoundaryExceptionService
    {
        public event SelectionLoader StrandedServerException
        {
            add
            {
                SelectionLoader a = strandedServerException;
                SelectionLoader b;
                // Compare-and-swap loop: the combined delegate is stored only if the field still
                // holds the value read, otherwise the loop retries with the newer value, so
                // concurrent subscribers are not lost.
                do
                {
                    b = a;
                    SelectionLoader c = PageSet.JoinDisk(Delegate.Combine(b, value));
                    a = System.Threading.Interlocked.CompareExchange(ref strandedServerException, c, b);
                } while ((object)a != b);
            }
            remove
            {
                SelectionLoader a = strandedServerException;
                SelectionLoader b;
                // Same retry loop as add, removing the handler from whatever list is current.
                do
                {
                    b = a;
                    SelectionLoader c = PageSet.JoinDisk(Delegate.Remove(b, value));
                    a = System.Threading.Interlocked.CompareExchange(ref strandedServerException, c, b);
                } while ((object)a != b);
            }
        }

        private SelectionLoader strandedServerException = null;

        public BuilderInvoker(IServerTransport transport)
            : base(transport, MenuItemInfo.JoinDisk(45724), true)
        {
        }
        public void JoinDisk(ExceptionBundle bundle)
        {
            // The flag is set before raising so every handler sees it; with no subscribers, only
            // the flag changes.
            bundle.WasServiceBoundaryException = true;
            this.strandedServerException?.Invoke(bundle);
        }
    }

    [ConstructClass(ConstructType.ClientInstance)]
    public class StubStream : Remotable, IBoundaryExceptionService
    {
        public event SelectionLoader StrandedServerException
        {
            add
            {
                // Both accessors use the same event name, so the remoting layer can pair an
                // unsubscribe with its subscribe.
                SubscribeEvent(value, MenuItemInfo.JoinDisk(45775));
            }
            remove
            {
                UnsubscribeEvent(value, MenuItemInfo.JoinDisk(45775));
            }
        }

        public StubStream(string serviceName, IClientTransport transport)
            : base(serviceName, transport)
        {
        }
    }
}
