/*
 * A context menu with a single Remove item. Clicking the item raises RemoveFilterTab with the menu
 * as sender, and the click does nothing if no handler is attached.
 */
namespace briveRio
{
    using System;
    using System.Windows.Controls;

    public sealed class FilterContextMenu : ContextMenu
    {
        public FilterContextMenu()
        {
            var item = new MenuItem { Header = " Remove" };
            item.Click += removeTabItem_Click;
            Items.Add(item);
        }

        public event EventHandler RemoveFilterTab;

        void removeTabItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if(RemoveFilterTab != null)
            {
                RemoveFilterTab(this, new EventArgs());
            }
        }
    }
}
