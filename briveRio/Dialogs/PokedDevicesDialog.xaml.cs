/*
 * Lets the user edit a list of device addresses kept in an observable collection that the view
 * binds to. Entries come from the constructor, from IPAddressDialog one at a time, or from a text
 * file, and can be exported, removed by selection or cleared. OK and Cancel only hide the window,
 * so Addresses stays readable afterwards, and disposing the dialog closes it.
 */
namespace briveRio.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Microsoft.Win32;
    using briveRio.Utils;

    /// <summary>
    /// Interaction logic for PokedDevicesDialog.xaml
    /// </summary>
    public partial class PokedDevicesDialog : IDisposable
    {
        /// <summary>
        /// The collection object is never replaced, only emptied and refilled, so bindings to it
        /// stay live.
        /// </summary>
        readonly System.Collections.ObjectModel.ObservableCollection<string> _addresses
            = new System.Collections.ObjectModel.ObservableCollection<string>();  // IP address or hostname

        /// <summary>
        /// Initializes a new instance of the <see cref="PokedDevicesDialog"/> class.
        /// </summary>
        public PokedDevicesDialog(IEnumerable<string> addresses)
        {
            InitializeComponent();
            Addresses = addresses;
        }

        /// <summary>
        /// Gets the addresses.
        /// </summary>
        /// <value>The addresses.</value>
        public IEnumerable<string> Addresses
        {
            get { return _addresses; }
            set
            {
                // Assigning replaces the whole list, and null leaves it empty. Null or empty
                // strings are dropped, so ["a", "", null] yields one entry.
                _addresses.Clear();
                if (value != null)
                {
                    _addresses.AddRange(value.Where(address => !string.IsNullOrEmpty(address)));
                }
            }
        }

        #region Events
        void Window_Drag(object sender, MouseButtonEventArgs e)
        {
            if(e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        void exportFileButton_Click(object sender, RoutedEventArgs e)
        {
            var d = new SaveFileDialog()
                        {
                            Filter = "Text Files|*.txt|All Files|*.*",
                            DefaultExt = ".txt",
                        };
            if(d.ShowDialog() ?? false==true)
            {
                try
                {
                    // Writes one address per line in list order. Disposing the writer flushes it
                    // before the file stream closes.
                    using(var stream = d.OpenFile())
                    {
                        using (var writer = new System.IO.StreamWriter(stream))
                        {
                            _addresses.ForEach(address => writer.WriteLine(address));
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Open or write errors are shown to the user rather than escaping the click
                    // handler.
                    MessageBox.Show(this, ex.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        void importFileButton_Click(object sender, RoutedEventArgs e)
        {
            var d = new OpenFileDialog()
                        {
                            Filter = "Text Files|*.txt|All Files|*.*",
                        };

            var fileName = string.Empty;

            if (d.ShowDialog(this) ?? false == true)
            {
                fileName = d.FileName;
                try
                {
                    using (var stream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            var data = reader.ReadToEnd();
                            // Split() with no arguments breaks on any whitespace, so a file may
                            // hold several addresses per line. Runs of whitespace give empty
                            // tokens, which are filtered out below.
                            var entries = data.Split().Select(a => new { a, at = a.Trim() });
                            IPAddress ip = null;
                            var validEntries = entries.Where(a => !string.IsNullOrEmpty(a.at) && !_addresses.Contains(a.at) && IPAddress.TryParse(a.at, out ip)).Select(a => a.a);
                            _addresses.AddRange(validEntries);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        void addAddressButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the import, a typed host name is accepted here. The child dialog enables OK
            // only for non-empty text, and an entry already in the list is not added twice.
            using (var d = new IPAddressDialog())
            {
                d.Owner = this;
                if (d.ShowDialog() ?? false == true)
                {
                    if (!_addresses.Contains(d.IPAddressOrHostName))
                    {
                        _addresses.Add(d.IPAddressOrHostName);
                    }
                }
            }
        }

        void removeAddressButton_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first because removing items from the bound collection
            // changes SelectedItems while it is being enumerated.
            var addresses = addressesListView.SelectedItems.OfType<string>().ToArray();
            foreach(var address in addresses)
            {
                _addresses.Remove(address);
            }
        }

        void clearListButton_Click(object sender, RoutedEventArgs e)
        {
            _addresses.Clear();
        }

        void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult ends the modal ShowDialog call, and the edited list stays in
            // Addresses.
            DialogResult = true;
            Hide();
        }

        void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Hide();
        }

        void addressesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps Remove disabled while nothing is selected.
            removeAddressButton.IsEnabled = addressesListView.SelectedItems.Count > 0;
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
