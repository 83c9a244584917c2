/*
 * Pairs an integer distance with a float latency and compares two such pairs: distances must match
 * exactly, while both latencies and the tolerance are handed to MenuFactory.JoinDisk.
 */
namespace CoreLib
{
    public class VectorAttribute
    {
        public int Distance
        {
            get
            {
                return this.distance;
            }
            set
            {
                this.distance = value;
            }
        }

        public float Latency
        {
            get
            {
                return this.latency;
            }
            set
            {
                this.latency = value;
            }
        }

        public VectorAttribute(int distance, float latency)
        {
            this.Distance = distance;
            this.Latency = latency;
        }

        /// <summary>
        /// Two nulls count as equal, and one null against a non-null gives false, because the null
        /// checks short-circuit before any property is read.
        /// </summary>
        public static bool JoinDisk(VectorAttribute first, VectorAttribute second, float tolerance)
        {
            if (first == null && second == null)
            {
                return true;
            }
            return first != null && second != null && first.Distance == second.Distance && MenuFactory.JoinDisk(first.Latency, second.Latency, tolerance);
        }

        private int distance;

        private float latency;
    }
}
