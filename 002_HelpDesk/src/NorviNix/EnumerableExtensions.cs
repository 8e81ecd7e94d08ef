using System;
using System.Collections.Generic;

namespace NorviNix
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// The item just before the first item that matches, or default (null) when the match is the first item
		/// or nothing matches.
		/// </summary>
		public static T FindPreviousItem<T>(this IEnumerable<T> items, Func<T, bool> predicate)
		{
			var previous = default(T);
			foreach (var item in items)
			{
				if (predicate(item))
					return previous;
				previous = item;
			}
			return default(T);
		}

		/// <summary>
		/// The item just after the first item that matches, or default (null) when the match is the last item
		/// or nothing matches.
		/// </summary>
		public static T FindNextItem<T>(this IEnumerable<T> items, Func<T, bool> predicate)
		{
			var found = false;
			foreach (var item in items)
			{
				if (found)
					return item;
				if (predicate(item))
					found = true;
			}
			return default(T);
		}
	}
}
