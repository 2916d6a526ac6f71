using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows;
using System.ComponentModel.Design;

namespace briveRio
{
	/// <summary>
	/// Helper class for sorting the devices list according to columns
	/// </summary>
	internal sealed class ColumnSorter
	{
		private readonly  Dictionary<string, ListSortDirection> _columnSortDirections;


		/// <summary>
		/// Constructor
		/// </summary>
		public ColumnSorter()
		{
			_columnSortDirections = new Dictionary<string, ListSortDirection>();
			SetFixedColumnSortDirections();
		}


		/// <summary>
		/// Adds as column for sorting if it was not already added
		/// </summary>
		/// <param name="column"></param>
		public void AddColumn(string column)
		{
			if (!_columnSortDirections.ContainsKey(column))
			{
				_columnSortDirections.Add(column, ListSortDirection.Ascending);
			}
		}


		/// <summary>
		/// Removes a column from the sorter
		/// </summary>
		/// <param name="column"></param>
		public void RemoveColumn(string column)
		{
			if (_columnSortDirections.ContainsKey(column))
			{
				_columnSortDirections.Remove(column);
			}
		}
		
		
		/// <summary>
		/// Sorts column by giving column name
		/// </summary>
		/// <param name="column"></param>
		/// <param name="view"></param>
		public void Sort(string column, DeviceObservableCollection view)
		{
			// fist condition may never happen. is just for early bug catch
			if (column != null)
			{
				// Property column names are checked first, so a property column added with a fixed
				// header's bare name takes precedence.
				if (_columnSortDirections.ContainsKey(column))
				{
					SortPropertyColumn(column, view);
				}
				else
				{
					SortFixedColumn(column, view);
				}
			}
		}

		
		private void SetFixedColumnSortDirections()
		{
			// Fixed columns are keyed with an "_F" suffix so they cannot clash with a property
			// column of the same display name.
			_columnSortDirections.Add("Type_F", ListSortDirection.Descending);
			_columnSortDirections.Add("ID_F", ListSortDirection.Descending);
			_columnSortDirections.Add("Version_F", ListSortDirection.Descending);
			_columnSortDirections.Add("Location/Comment_F", ListSortDirection.Descending);
			_columnSortDirections.Add("IP Address_F", ListSortDirection.Descending);
			_columnSortDirections.Add("Mac Address_F", ListSortDirection.Descending);
		}


		private string SelectSortByString(string column)
		{
			switch (column)
			{
				case "Type_F": return "Moniker";
				case "ID_F": return "ID";
				case "Version_F": return "Version";
				case "Location/Comment_F": return "Location";
				case "IP Address_F": return "IP Address";
				case "Mac Address_F": return "MacAddressString";
				// Both the fixed and the property "Mac Address" column sort on the string form of
				// the address.
				case "Mac Address": return "MacAddressString";
				default: return column;
			}
		}


		private void SortFixedColumn(string column, DeviceObservableCollection view)
		{
			// Sort receives the bare header text; the suffix maps it to the fixed-column key, e.g.
			// "ID" becomes "ID_F". A header with no such key would throw here.
			column += "_F";

			string sortBy = SelectSortByString(column);
			
			SortColumns(sortBy, _columnSortDirections[column], view);
			
			SwitchSortDirection(column);
		}


		
		private void SortPropertyColumn(string column, DeviceObservableCollection view)
		{
			string sortBy = SelectSortByString(column);

			// A fixed column's sort description would otherwise reorder the sorted collection.
			CollectionViewSource.GetDefaultView(view).SortDescriptions.Clear();
			view.SortByProperty(sortBy, (_columnSortDirections[column] == ListSortDirection.Ascending));

			SwitchSortDirection(column);
		}


		private void SortColumns(string sortBy, ListSortDirection sortDirection, DeviceObservableCollection view)
		{
			ICollectionView dataView = CollectionViewSource.GetDefaultView(view);

			// Clear all sort descriptions added  
			dataView.SortDescriptions.Clear();

			// IP addresses and device types are sorted by the collection itself instead of a
			// SortDescription; the descriptions are cleared first so an earlier one does not
			// reorder the result.
			if (sortBy == "IP Address")
			{
				view.SortByIPAddress(sortDirection == ListSortDirection.Ascending);
			}
			else if (sortBy == "Moniker")
			{
				view.SortByDeviceType(sortDirection == ListSortDirection.Ascending);
			}
			else
			{
				SortDescription description = new SortDescription(sortBy, sortDirection);
				dataView.SortDescriptions.Add(description);
			}

			// Refresh the ListView so that it gets sorted  
			dataView.Refresh();
		}


		private void SwitchSortDirection(string column)
		{
			// Toggling after sorting means the next click on the same column reverses the order.
			_columnSortDirections[column] =
			    ((_columnSortDirections[column] == ListSortDirection.Descending) ?
			         ListSortDirection.Ascending : ListSortDirection.Descending);
		}
	}
}
