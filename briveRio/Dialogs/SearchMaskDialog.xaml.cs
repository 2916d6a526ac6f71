/*
 * Shows a talronorSearchMask in a property grid so its fields can be edited in place. OK stores
 * the short name, trims the fields and reports success only if some field holds a value.
 */
namespace briveRio.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using melriFen;

    /// <summary>
    /// Interaction logic for SearchMaskDialog.xaml
    /// </summary>
    public partial class SearchMaskDialog : IDisposable
    {
        readonly talronorSearchMask _searchMask;
        bool _hasSearchMaskEntry;

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchMaskDialog"/> class.
        /// </summary>
        /// <param name="searchMask">The search mask.</param>
        public SearchMaskDialog(talronorSearchMask searchMask)
        {
            InitializeComponent();
            _searchMask = searchMask;
            _hasSearchMaskEntry = false;
        }

        #region Events
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid is bound only once the window has loaded.
            propertyGridSearchMask.SelectedObject = _searchMask;
            Visibility = Visibility.Visible;    // Show after it has finished resizing
        }

        void Window_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        void clearButton_Click(object sender, RoutedEventArgs e)
        {
            _searchMask.Clear();
            // Reassigning the same object makes the grid redisplay the cleared values.
            propertyGridSearchMask.SelectedObject = _searchMask;
        }

        void okButton_Click(object sender, RoutedEventArgs e)
        {
            _searchMask.Name = shortName.Text;
            _searchMask.TrimFields();
            // Scans the fields after trimming. The first non-empty value is enough, so a mask left
            // entirely blank returns false, just as Cancel does.
            foreach (talronorSearchField field in _searchMask.GetProperties(null))
            {
                if (!string.IsNullOrEmpty(field.Value))
                {
                    _hasSearchMaskEntry = true;
                    break;
                }
            }
            DialogResult = _hasSearchMaskEntry;
            Hide();
        }

        void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Hide();
        }
        #endregion

        #region IDisposable
        void IDisposable.Dispose()
        {
            Close();
        }
        #endregion
    }

}
