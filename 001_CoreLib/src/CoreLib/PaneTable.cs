/*
 * Holds the samples, routes and comments for a set of traces behind properties with private
 * setters, so each table keeps the same collections for its whole life. MenuItemType reads
 * SampleSets while it holds a lock on the table.
 */
using System;

using System.Linq;

namespace CoreLib
{
    public class PaneTable
    {
        private ServerLoader routes;

        public PaneTable()
        {
            Routes = new ServerLoader();
        }

        /// <summary>
        /// Returns DateTime.MaxValue if no data
        /// </summary>
        public DateTime JoinDisk
        {
            get
            {
                // Takes the first sample time and swaps in DateTime.MaxValue when
                // PageFactory.JoinDisk reports it matching the value that ViewScope.JoinDisk fills
                // in.
                var first = SampleSets.UnregisterNetwork.FirstOrDefault();

                var compared = first;

                DateTime empty = new DateTime();
                ViewScope.JoinDisk(ref empty);

                if (PageFactory.JoinDisk(compared, empty))
                    first = DateTime.MaxValue;

                return first;
            }
        }

        public DateTime RemoveAspect
        {
            get
            {
                // With no samples this is default(DateTime).
                return SampleSets.UnregisterNetwork.LastOrDefault();
            }
        }

        public ServerLoader Routes
        {
            get { return routes; }
            private set { routes = value; }
        }

        private MenuItemTable sampleSets = new MenuItemTable();
        public MenuItemTable SampleSets
        {
            get { return sampleSets; }
            private set { sampleSets = value; }
        }

        private FileEventArgs comments = new FileEventArgs();
        public FileEventArgs Comments
        {
            get { return comments; }
            private set { comments = value; }
        }

        public void Allocate()
        {
            // Clears the samples and the route traces; Comments is left as it is.
            SampleSets.Clear();
            Routes.ClearTraces();
        }
    }
}
