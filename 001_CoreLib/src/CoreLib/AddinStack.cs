/*
 * Wraps a list of data point buckets as an IDataPointBuckets value, the shape
 * MenuItemType.JoinDisk returns its results in.
 */
using Remoting;
using System.Collections.Generic;

namespace CoreLib
{
    [ConstructClass(ConstructType.External)]
    public class AddinStack : Seldevel.Model.IDataPointBuckets
    {
        private List<Seldevel.Model.IDataPointBucket> points;

        public AddinStack()
        {
            Points = new List<Seldevel.Model.IDataPointBucket>();
        }

        public AddinStack(List<Seldevel.Model.IDataPointBucket> points)
        {
            // Stores the given list itself, not a copy, and accepts null.
            Points = points;
        }

        public List<Seldevel.Model.IDataPointBucket> Points
        {
            get { return points; }
            set { points = value; }
        }
    }
}
