using System;

namespace CoreLib {
    //
    // Stores a collection of statistics and configuration for a trace
    //
    public class QueueSet {
        long _traceNumber;
        int _dbID;
        WindowTable _trace;
        bool _changed;
        bool _complete;
        bool _startTrace;
        bool _target;
        DateTime _traceDateTime;
        TimeSpan _traceInterval;
        ViewOptions _targetLatencies;

        public QueueSet() {
        }

        /// <summary>
        /// Trace must be non-null; its hosts seed HostLatencies.
        /// </summary>
        public QueueSet(bool isStartTrace, DateTime traceDateTime, TimeSpan traceInterval, WindowTable trace) {
            if (trace == null) {
                throw new Exception("Trace cannot be null");
            }
            // An Unspecified kind is taken as UTC, and a Local kind is rejected, so TraceDatime is
            // always UTC after this constructor.
            if (traceDateTime.Kind == DateTimeKind.Unspecified) {
                traceDateTime = DateTime.SpecifyKind(traceDateTime, DateTimeKind.Utc);
            }

            if (traceDateTime.Kind != DateTimeKind.Utc) {
                throw new Exception(string.Format("traceDatetime (kind='{0}') must have a Utc kind",
                                    traceDateTime.Kind));
            }
            IsStartTrace = isStartTrace;
            TraceDatime = traceDateTime;
            TraceInterval = traceInterval;
            Trace = trace;
            HostLatencies = new ViewOptions(trace.Hosts);
        }

        /// <summary>
        /// Assigns the field directly, bypassing the Trace setter, so JoinDisk on this trace is not
        /// incremented.
        /// </summary>
        public QueueSet(WindowTable trace) {
            if (trace == null) {
                throw new Exception("Trace cannot be null");
            }
            IsStartTrace = false;
            TraceDatime = DateTime.MinValue;
            TraceInterval = TimeSpan.Zero;
            _trace = trace;
            HostLatencies = new ViewOptions(trace.Hosts);
        }

        //
        // Gets or sets the trace ID.
        //
        public long TraceNumber {
            get { return _traceNumber; }
            set { _traceNumber = value; }
        }

        public int DbID {
            get { return _dbID; }
            set { _dbID = value; }
        }

        //
        // Gets or sets the trace that the data represents
        //
        public WindowTable Trace {
            get { return _trace; }
            // JoinDisk counts the QueueSets holding a trace: the previous trace is released and
            // the new one counted. Reassigning the same instance returns early so the count is not
            // doubled. The value must not be null.
            set {
                if (_trace == value) return;

                if (_trace != null) {
                    _trace.JoinDisk--;
                }

                _trace = value;

                _trace.JoinDisk++;
            }
        }

        //
        // Determines if the route was changed
        //
        public bool RouteChanged {
            get { return _changed; }
            set { _changed = value; }
        }

        //
        // Determines if the stats are complete
        //
        public bool IsComplete {
            get { return _complete; }
            set { _complete = value; }
        }

        public bool IsStartTrace {
            get { return _startTrace; }
            set { _startTrace = value; }
        }

        public bool TargetPositionerResponded {
            get { return _target; }
            set { _target = value; }
        }

        //
        // Gets or sets the datetime the trace was initialized
        //
        public DateTime TraceDatime {
            get { return _traceDateTime; }
            set { _traceDateTime = value; }
        }

        //
        // Gets or sets the time interval that the trace is running at
        //
        public TimeSpan TraceInterval {
            get { return _traceInterval; }
            set { _traceInterval = value; }
        }


        ///
        /// Gets or sets the latency of each host in the route with the hop number as the lookup key
        /// Key = Hop number, Value = Latency
        ///
        public ViewOptions HostLatencies {
            get { return _targetLatencies; }
            set { _targetLatencies = value; }
        }

        //
        // Returns the round trip time for a particular host
        //
        public bool RemoveAspect(WindowList ip, out float roundTripTime) {
            // Returns false with 0 when the address is not a hop in the route or that hop has no
            // recorded latency.
            ushort ix;
            // get the hop number for the given IP address
            if (Trace.Hosts.TryGetHopNumber(ip, out ix)) {
                // Locks on HostLatencies so the lookup is serialized with any other code that
                // locks the same object.
                lock (HostLatencies) {
                    if (HostLatencies.TryGetValue(ix, out roundTripTime)) {
                        return true;
                    }
                }
            }
            roundTripTime = 0;
            return false;
        }

        //
        // Returns the average time for a given host
        //
        public float Allocate(WindowList ip) {
            // Unknown addresses and hops with no recorded latency both return
            // MenuFactory.firstContainer instead of failing.
            lock (HostLatencies) {
                ushort ix;
                // get the hop number for the given IP address
                if (Trace.Hosts.TryGetHopNumber(ip, out ix)) {
                    float roundTripTime;
                    if (HostLatencies.TryGetValue(ix, out roundTripTime)) {
                        return roundTripTime;
                    }
                    return MenuFactory.firstContainer;
                }
                return MenuFactory.firstContainer;
            }
        }

        //
        // Returns the formatted latency for a hop
        //
        public string OrderStub(ushort hop) {
            return MenuFactory.OpenStub(HostLatencies[hop], 2, "no response", ServerEventArgs.propStoreLength);
        }
    }
}
