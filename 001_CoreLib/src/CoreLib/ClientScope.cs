/*
 * Mutable holder for a hop count, a sample start and end, and an array of host indexes. The
 * constructor zeroes the three integers and leaves HostIndexes null.
 */
namespace CoreLib
{
	public class ClientScope
	{
		int hopCount;
		public int HopCount { get => hopCount; set => hopCount = value; }

		int sampleStart;
		public int SampleStart { get => sampleStart; set => sampleStart = value; }

		int sampleEnd;
		public int SampleEnd { get => sampleEnd; set => sampleEnd = value; }

		int[] hostIndexes;
		public int[] HostIndexes { get => hostIndexes; set => hostIndexes = value; }

		public ClientScope()
		{
			this.HopCount = 0;

			this.SampleStart = 0;
			this.SampleEnd = 0;
		}
	}
}
