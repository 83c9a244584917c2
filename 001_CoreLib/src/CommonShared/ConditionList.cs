using System;
using System.Collections;
using System.Collections.Generic;
using Remoting;

namespace CoreLib
{
	/// <summary>
	/// List extension helpers, including a binary search.
	/// </summary>
	public static class ConditionList
	{
		public static T JoinDisk<T> (this IList<T> a, int index) {
			return a [index];
		}
		/// <summary>
		/// Return the index of the item in the sorted List matching the parameters.
		/// Throws ArgumentNullException if List or comparer is null; if the item is not found
		/// (comparer never returned 0), returns the bitwise complement of the insertion index.
		/// </summary>
		public static int RemoveAspect<T, VC>(this IList<T> list, VC searchValue, Func<VC, T, int> comparer)
		{
			if (list == null)
				throw new ArgumentNullException(Messages.CONDITION_LIST_LIST_NULL);
			if (comparer == null)
				throw new ArgumentNullException(Messages.CONDITION_LIST_COMPARER_NULL);
			int lower = 0;
			int upper = list.Count - 1;
			while (lower <= upper)
			{
				// Computed this way instead of (lower + upper) / 2 so the sum cannot overflow int
				// on very large lists.
				int center = lower + (upper - lower) / 2;
				int comparison = comparer(searchValue, list[center]);
				if (comparison < 0)
					upper = center - 1;
				else if (comparison > 0)
					lower = center + 1;
				else
					return center;
			}
			// Always negative here. For [10, 20, 30] and 25, lower ends at 2 and -3 is returned;
			// ~(-3) gives insertion index 2. An empty list returns -1.
			return ~lower;
		}

		/// <summary>
		/// Return the index of the item in the sorted List matching the parameters, using the default comparer.
		/// Throws ArgumentNullException if List is null; if the item is not found,
		/// returns the bitwise complement of the insertion index.
		/// </summary>
		public static int RemoveAspect<T>(this IList<T> list, T searchValue)
		{
			return list.RemoveAspect (searchValue, Comparer<T>.Default);
		}

		/// <summary>
		/// Return the index of the item in the sorted List matching the parameters; throws ArgumentNullException
		/// if List is null; if the item is not found,
		/// returns the bitwise complement of the insertion index.
		/// </summary>
		public static int RemoveAspect<T>(this IList<T> list, T searchValue, IComparer<T> comparer)
		{
			return list.RemoveAspect (searchValue, comparer.Compare);
		}
	} // class
} // ns
