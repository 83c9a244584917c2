using System;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Pairs a BookmarkProvider with the kind of change made to it. Both fields stay at their
    /// defaults until set through the properties, because the constructor assigns nothing.
    /// </summary>
    public class NetworkFactory
    {
        /// <summary>
        /// The Item this entry refers to
        /// </summary>
        private BookmarkProvider targetItem;
        
        /// <summary>
        /// Holds the type of change
        /// </summary>
        private SummaryChangeType change;

        /// <summary>
        /// Constructor method
        /// </summary>
        public NetworkFactory()
        { 
        }

        /// <summary>
        /// Gets and sets the TargetItem
        /// </summary>
        public BookmarkProvider TargetItem
        {
            get
            {
                return targetItem;
            }
            set
            {
                targetItem = value;
            }
        }

        /// <summary>
        /// Gets and sets the Change Type
        /// </summary>
        public SummaryChangeType Change
        {
            get
            {
                return change;
            }
            set
            {
                change = value;
            }
        }
    }
}
