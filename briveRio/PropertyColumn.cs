using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace briveRio
{
	/// <summary>
	/// List view column that shows a device property and can be removed by its context menu
	/// </summary>
	public sealed class PropertyColumn : GridViewColumn
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="displayName"></param>
		/// <param name="propertyName"></param>
		public PropertyColumn(string displayName, string propertyName)
		{
			var removeMenuItem = new MenuItem { Header = " Remove" };
			removeMenuItem.Click += RemoveMenuItem_Click;

			var contextMenu = new ContextMenu();
			contextMenu.Items.Add(removeMenuItem);

			Header = new GridViewColumnHeader { Content = displayName, ContextMenu = contextMenu };
			// The converter receives the property name as parameter, so one column type serves
			// every device property.
			DisplayMemberBinding = new Binding
			{
				Converter = new DevicePropertyConverter(),
				ConverterParameter = propertyName,
				NotifyOnSourceUpdated = true
			};
			// Every new column starts 80 units wide.
			Width = 80d;
		}


		/// <summary>
		/// Raised when the user asks to remove this column
		/// </summary>
		public event EventHandler RemoveColumn;


		/// <summary>
		/// The column does not remove itself; whoever subscribes to RemoveColumn must take it out
		/// of the view.
		/// </summary>
		private void RemoveMenuItem_Click(object sender, RoutedEventArgs e)
		{
			var handler = RemoveColumn;
			if (handler != null)
			{
				handler(this, new EventArgs());
			}
		}
	}
}
