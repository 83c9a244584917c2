using MailKit;
using System.Net.NetworkInformation;
using Utils;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
	public class AspectOptions
	{
		public AspectOptions()
		{
			this.JoinDisk();
		}

		public bool IsSolution;
		public int BucketNumber { get; set; }

		public float AverageLatency { get; set; }
		public float AverageLatencyConnector { get; set; }

		public float LatencyMinimum { get; set; }
		public float LatencyMaximum { get; set; }

		public short LatencyCount { get; set; }

		public float Jitter { get; set; }

		public float JitterConnector { get; set; }

		public bool HasNotParticipating { get; set; }

		public short LostPacketCount { get; set; }

		public bool HasLostPackets => (this.LostPacketCount > 0);

		public bool HasData => (this.LatencyCount > 0 && !this.HasNotParticipating);

		public float LostPacketPc
		{
			get
			{
				if (this.LatencyCount == 0)
					return (this.LostPacketCount > 0 ? 100f : 0f);
				else
					return 100f * ((float)this.LostPacketCount / (float)(this.LatencyCount + this.LostPacketCount));
			}
		}

		public void JoinDisk()
		{
			this.IsSolution = false;

			// jitter
			this.Jitter = 0.0f;
			this.JitterConnector = float.NaN;

			// latency
			this.AverageLatency = MenuFactory.activeData;
			this.LatencyMinimum = float.NaN;
			this.LatencyMaximum = float.NaN;
			this.AverageLatencyConnector = float.NaN;

			this.HasNotParticipating = false;

			this.LostPacketCount = 0;
			this.LatencyCount = 0;
		}
	}
}
