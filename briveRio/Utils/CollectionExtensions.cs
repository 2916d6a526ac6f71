/*
 * Adds bulk helpers to List and ObservableCollection that loop item by item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace briveRio.Utils
{
	internal static class ListExtensions
	{
		public static void RemoveRange<T>(this List<T> list, IEnumerable<T> toRemove)
		{
			foreach (T item in toRemove)
			{
				// Remove drops only the first equal item, so one entry in toRemove removes one
				// occurrence.
				list.Remove(item);
			}
		}
	}


	internal static class ObservableCollectionExtensions
	{
		public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> toAdd)
		{
			foreach (T item in toAdd)
			{
				// Each Add raises its own change notification.
				collection.Add(item);
			}
		}

		public static void ForEach<T>(this ObservableCollection<T> collection, System.Action<T> action)
		{
			foreach (T item in collection)
			{
				action(item);
			}
		}
	}
}
