/*
 * Sends each packet request as a single-probe traceroute process and reads the first line it
 * prints. That line is parsed into a timeout, or into a latency and reply address, which are
 * stored on the packet before OnPacketResponse is raised. Start, Stop and EnsureStarted only
 * toggle an on flag.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;

using Seldevel.Settings;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public class CommandTable : IPacketGenerator
    {
        public decimal PacketsSent { get; set; }
        public Action ThreadPrioritySetter {get;set;}
        public event ProcessOptions ContextException;
        public event EventHandler<PacketInformation> OnPacketResponse;

        public CommandTable() { }

        public bool IsOverScheduled { get { return false; } }


        bool _isOn = false;
        public void Stop()
        {
            if(!_isOn) return;
            _isOn = false;
        }
        public void Start()
        {
            _isOn = true;
        }
        public void EnsureStarted()
        {
            if(!_isOn)
                Start();
        }
        private string ReplaceVariablesInCommand(
            string launchTemplate, IPAddress address, TimeSpan timeout, ushort hop, int packetSize
        )
        {
            // The timeout is rounded to whole seconds with Math.Round's default to-even rule, so
            // 2.6 s gives "3" and 2.5 s gives "2".
            return launchTemplate
                .Replace("{timeout}", Math.Round(timeout.TotalSeconds).ToString())
                .Replace("{hop}", hop.ToString())
                .Replace("{target}", address.ToString())
                .Replace("{size}", packetSize.ToString())
            ;
        }
        /// <summary>
        /// {hop} fills both -M and -m, so only that one hop is probed. -n skips name lookup and -q
        /// 1 sends one probe.
        /// </summary>
        const string _DEF_TRACEROUTE = "traceroute -n -q 1 -P ICMP -w {timeout} -M {hop} -m {hop} {target}";

        private void RemoveAspect(PacketInformation pkt, string contents)
        {
            var resp = contents.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            if (string.Equals(resp[1], "*", StringComparison.OrdinalIgnoreCase))
            {
                pkt.SetDidTimeout();
                return;
            }
            var reply = IPAddress.Parse(resp[1]);
            // The invariant culture makes '.' the decimal separator whatever the host locale.
            var latency = float.Parse(resp[2], CultureInfo.InvariantCulture);
            pkt.SetLatency(latency);
            pkt.SetReplyAddress(reply);
        }
        /// <summary>
        /// Because this is async void, the caller regains control at the first await. The packets
        /// are still handled one after another.
        /// </summary>
        public async void SendPackets(params PacketInformation[] packetRequests)
        {
            foreach(var pkt in packetRequests)
            {
                try
                {
                    var runCommand = _DEF_TRACEROUTE;
                    runCommand = ReplaceVariablesInCommand(
                        runCommand, pkt.TargetAddress, pkt.Timeout, pkt.Hop, pkt.PacketSize);

                    // A count of 2 splits only at the first space, leaving the program name and
                    // the whole argument string.
                    var split = runCommand.Split(new char[]{' '}, count: 2);
                    var name = split[0];
                    var args = split[1];

                    var process = new System.Diagnostics.Process()
                    {
                        StartInfo = new ProcessStartInfo()
                        {
                            FileName = name,
                            Arguments = args,                      
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false
                        }
                    };
                    process.Start();
                    // Only the first stdout line is read; the process's exit is not awaited.
                    var contents = await process.StandardOutput.ReadLineAsync();
                    RemoveAspect(pkt, contents);
                    
                    if(OnPacketResponse != null) OnPacketResponse(this, pkt);
                }
                catch(Exception ex)
                {
                    // The failure is tagged with the packet's CollectorID, and the loop moves on
                    // to the next packet.
                    if(ContextException != null) ContextException(ex, pkt.CollectorID);
                }
            }
        }
    }
}
