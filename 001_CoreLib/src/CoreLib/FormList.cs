using System.Collections.Generic;

namespace CoreLib
{
    /// <summary>
    /// Compares two items using a list of comparers. Implements IComparer of BookmarkProvider
    /// </summary>
    public class FormList : IComparer<BookmarkProvider>
    {
        /// <summary>
        /// Holds a list of comparers to compare with
        /// </summary>
        private readonly IEnumerable<IComparer<TextFileEditor>> comparers;
        
        /// <summary>
        /// True if the items are compared in the given order. Otherwise, in reverse order.
        /// </summary>
        private bool activeData;

        /// <summary>
        /// Constructor method. Sets fields with the arguement.
        /// </summary>
        /// <param name="comparers">Holds a list of comparers to compare with</param>
        /// <param name="activeData">True if the items are compared in the given order. Otherwise, in reverse order</param>
        public FormList(IEnumerable<IComparer<TextFileEditor>> comparers, bool activeData)
        {
            this.comparers = comparers;
            this.activeData = activeData;
        }

        /// <summary>
        /// Compares two items with each comparer in turn until one finds a difference.
        /// </summary>
        /// <param name="a">The first item</param>
        /// <param name="b">The second item</param>
        /// <returns>The first non-zero comparer result, or 0 if none differs</returns>
        public int Compare(BookmarkProvider a, BookmarkProvider b)
        {
            int result = 0;
            foreach (IComparer<TextFileEditor> c in comparers)
            {
                if (activeData)
                    result = c.Compare(a != null ? a.FileEditor : null, b != null ? b.FileEditor : null);
                else
                    result = c.Compare(b != null ? b.FileEditor : null, a != null ? a.FileEditor : null);

                if (result != 0)
                    break;
            }
            return result;
        }
    }
}
