/*
 * Lets the user pick one IPv4 address of the local machine. The choice is stored in the shared
 * Settings object as a HostData. Candidates are resolved once in the constructor, the saved host
 * is preselected on load, and OK writes the current selection back.
 */
namespace briveRio.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Windows;
    using System.Windows.Input;
    using briveRio.Utils;

    /// <summary>
    /// Interaction logic for SelectIPAddressDialog.xaml
    /// </summary>
    public partial class SelectIPAddressDialog : IDisposable
    {
        readonly Settings _settings;
        readonly System.Collections.ObjectModel.ObservableCollection<HostData> _hosts
            = new System.Collections.ObjectModel.ObservableCollection<HostData>(); // IP Addresses

        public SelectIPAddressDialog(Settings settings)
        {
            _settings = settings;

            // Resolving runs before InitializeComponent, so the list is already filled when the
            // bindings read Hosts. Distinct drops repeated host and address pairs.
            _hosts.AddRange(ResolveHost("localhost").Distinct());

            // The handler is attached before InitializeComponent, so it is in place before the
            // window can load.
            Loaded += Window_Loaded;
            InitializeComponent();
        }

        /// <summary>
        /// Gets the available IP addresses.
        /// </summary>
        /// <value>The hosts.</value>
        public IEnumerable<HostData> Hosts { get { return _hosts; } }

        static IEnumerable<HostData> ResolveHost(string hostName)
        {
            IPAddress[] addresses = null;
            var canonicalHostName = string.Empty;
            try
            {
                // The first lookup yields the machine's name. The second lookup on that name gives
                // its canonical form and address list. Any failure is swallowed, so the result is
                // an empty sequence.
                var entry = Dns.GetHostEntry(hostName);
                entry = Dns.GetHostEntry(entry.HostName);
                addresses = entry.AddressList;
                canonicalHostName = entry.HostName;
            }
            catch
            {
            }

            if (addresses != null)
            {
                foreach (var address in addresses)
                {
                    // IPv6 and other address families are skipped.
                    if (address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;        // Support IPv4 only for now
                    }

                    yield return
                        new HostData(canonicalHostName, address.ToString());
                }
            }
        }

        #region Events
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Hosts.Any())
            {
                if (_settings.SelectedHost.IsValid)
                {
                    // IndexOf returns -1 when the saved host is not among the resolved ones, which
                    // leaves the combo box with no selection.
                    hostComboBox.SelectedIndex = _hosts.IndexOf(_settings.SelectedHost);
                }
                else
                {
                    hostComboBox.SelectedIndex = 0;
                }
            }
        }

        void Window_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        void okButton_Click(object sender, RoutedEventArgs e)
        {
            SaveDialogValues();
            DialogResult = true;
        }

        void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        #endregion

        void SaveDialogValues()
        {
            var host = hostComboBox.SelectedItem as HostData;
            // With nothing selected, an empty HostData is stored in place of the saved host.
            _settings.SelectedHost = host ?? new HostData(string.Empty, string.Empty);
        }

        #region IDisposable
        void IDisposable.Dispose()
        {
            Close();
        }
        #endregion
    }
}
