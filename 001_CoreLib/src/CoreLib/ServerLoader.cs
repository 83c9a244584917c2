/*
 * Keeps the list of open WindowTable traces and hands out route IDs from a counter. Every change
 * to the list runs under a lock on the list itself. LoadHost stamps a trace with the next ID,
 * while TryOpenTrace keeps the trace's own ID and raises the counter past it. HandleMenu reuses an
 * open trace with the same hosts before loading a new one, and a counter of -1 blocks LoadHost.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using CoreLib;

namespace CoreLib {
    //
    // Stores all current traces
    //
    public class ServerLoader {
        long _id;
        List<WindowTable> _traces = new List<WindowTable>(4);

        public ServerLoader(int id) {
            _id = id;
        }

        public ServerLoader() {
        }

        /// <summary>
        /// Atomic pre-increment, so after Initialize(5) the first trace loaded gets route ID 6.
        /// </summary>
        long NextID {
            get { return Interlocked.Increment(ref _id); }
        }

        public long ID {
            get { return _id; }
        }

        //
        // Get the current traces
        //
        public System.Collections.ObjectModel.ReadOnlyCollection<WindowTable> OpenTraces {
            get {
                // The wrapper views the live list rather than a copy, and reading it does not take
                // the lock.
                return _traces.AsReadOnly();
            }
        }

        public void Initialize(long id) {
            _id = id;
        }

        //
        // Close a trace and remove it from the collection
        //
        public void RemoveTrace(WindowTable trace) {
            lock (_traces) {
                _traces.Remove(trace);
            }
        }

        public void ClearTraces() {
            lock (_traces) {
                _traces.Clear();
            }
        }

        //
        // Opens a trace and adds it to the collection
        //
        public void LoadHost(WindowTable trace) {
            // A counter of -1 means no IDs may be assigned, so loading fails.
            if (_id == -1) {
                throw new Exception("Unable to update trace");
            }
            lock (_traces) {
                trace.RouteID = NextID;
                _traces.Add(trace);
            }
        }

        //
        // Adds the trace to the collection unless a trace with the same route ID is already open
        //
        public bool TryOpenTrace(WindowTable trace) {
            lock (_traces) {
                // get the open trace with the same route ID
                WindowTable openTrace = _traces.FirstOrDefault(t => t.RouteID == trace.RouteID);
                // A match on both route and DB ID is accepted only when it is the very same
                // instance; a second instance throws, and a match on route ID alone returns false
                // below.
                if (openTrace != null && openTrace.DbID == trace.DbID &&
                    openTrace.RouteID == trace.RouteID) {

                    if (openTrace == trace) {
                        return false;
                    }
                    throw new ArgumentException("Tried to open two different instances of the same trace");
                }

                if (openTrace != null) return false;
                if (_id != -1) {
                    // Raises the counter to at least this trace's ID, so later IDs do not collide:
                    // with the counter at 3 and RouteID 7 it becomes 7, and the next LoadHost
                    // assigns 8.
                    if (trace.RouteID > _id) {
                        _id = trace.RouteID;
                    }

                }

                _traces.Add(trace);
                return true;
            }

        }

        public WindowTable TraceByDbId(long dbId) {
            lock (_traces) {
                for (int i = 0; i < _traces.Count; i++) {
                    if (_traces[i].DbID == dbId) {
                        return _traces[i];
                    }
                }

                // When no DB ID matches, the shared ServerConverter table is returned rather than
                // null.
                return ServerConverter._windowTable;
            }
        }

        public WindowTable GetOpenTraceById(long id) {
            lock (_traces) {
                return _traces.FirstOrDefault(t => t.RouteID == id);
            }
        }

        public WindowTable HandleMenu(WindowTable msgWindow, out bool isOpen) {
            lock (_traces) {
                isOpen = false;
                // The incoming trace is marked complete even when an existing one is returned
                // instead.
                msgWindow.IsComplete = true;
                // get traces with the same destination
                WindowTable existingWin =
                    _traces.Where(t => t.Hosts.HasSameHosts(msgWindow.Hosts)).FirstOrDefault();
                if (existingWin != null) {
                    isOpen = true;
                    return existingWin;
                }

                // LoadHost locks the same list again, which Monitor allows on the thread that
                // already holds it.
                LoadHost(msgWindow);
                return msgWindow;
            }
        }
    }
}
