/*
 * Runs the main window of a device discovery tool. It loads saved settings into the window size
 * and position, the property columns and the filter tabs, starts discovery, and writes the same
 * state back when the window closes. Devices reported by talronorDevicesDiscovery arrive through
 * events, are queued onto the UI dispatcher, are checked against the current search mask and are
 * added in sorted order to the collection the list view shows. Poked addresses are resolved to
 * IPAddress values and kept in a list shared, under one lock, with the discovery callback, which
 * marks those devices as not broadcast. Two dispatcher timers resume event delivery shortly after
 * each refresh and poll network availability, rerunning discovery when the network comes back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using briveRio.Dialogs;
using briveRio.Utils;
using melriFen;
using talronorShared;

namespace briveRio
{
    public partial class MainWindow : Window
    {
        #region dependency properties

        /// <summary>
        /// Starts as true, so the first timer tick with the network up does not count as a change
        /// and does not rerun discovery.
        /// </summary>
        public static readonly DependencyProperty IsNetworkAvailableProperty
            = DependencyProperty.Register("IsNetworkAvailable", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

        /// <summary>
        /// Holds a lazy view over the list view's selected items, replaced on every selection
        /// change. GetBroadcastEnabled and the broadcast menu handler enumerate it, so they see the
        /// selection as it is at that moment.
        /// </summary>
        public static readonly DependencyProperty SelectedDevicesProperty
            = DependencyProperty.Register("SelectedDevices", typeof(IEnumerable<Device>), typeof(MainWindow), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty IsDeviceSelectedProperty
            = DependencyProperty.Register("IsDeviceSelected", typeof(bool), typeof(MainWindow), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Set by AddDevice to the size of the device collection, and reset to zero by each
        /// refresh.
        /// </summary>
        public static readonly DependencyProperty DiscoveredDevicesCountProperty
            = DependencyProperty.Register("DiscoveredDevicesCount", typeof(int), typeof(MainWindow), new FrameworkPropertyMetadata(0));

        public static readonly DependencyProperty SelectedDevicesCountProperty
            = DependencyProperty.Register("SelectedDevicesCount", typeof(int), typeof(MainWindow), new FrameworkPropertyMetadata(0));

        #endregion

        #region members

        /// <summary>
        /// Marked Conditional on DEBUG, so calls to it and the evaluation of their arguments are
        /// dropped from builds without that symbol.
        /// </summary>
        [Conditional("DEBUG")]
        private void Log(string message)
        {
            string.Format("[{0}] {1}", DateTime.Now.ToString("T"), message);
        }

        [Conditional("DEBUG")]
        private void Log(string message, params object[] args)
        {
            string.Format(message, args);
        }

        /// <summary>
        /// Sorted collection behind Devices. Only work queued on the UI dispatcher adds to it, and
        /// ClearDevices disposes each entry before emptying it.
        /// </summary>
        private readonly DeviceObservableCollection _devices = new DeviceObservableCollection();
        /// <summary>
        /// Starts at 15 seconds. The callback then switches it between 60 seconds while the network
        /// is up and 15 while it is down.
        /// </summary>
        private readonly DispatcherTimer _checkNetworkStateTimer;
        /// <summary>
        /// Runs once per refresh: RefreshDetect starts it, and its first tick resumes discovery
        /// events and stops it again.
        /// </summary>
        private readonly DispatcherTimer _listviewTimer;
        /// <summary>
        /// Holds the default tab at index 0. Later tabs hold a talronorSearchMask as Content, which
        /// Window_Closing saves.
        /// </summary>
        private readonly ObservableCollection<TabItem> _filterTabs = new ObservableCollection<TabItem>();
        /// <summary>
        /// Addresses of poked devices. The UI thread writes it and the discovery callback reads it,
        /// and those accesses take _lockObject.
        /// </summary>
        private readonly List<IPAddress> _pokedAddressesResolved = new List<IPAddress>();
        private readonly ColumnSorter _columnSorter = new ColumnSorter();
        private readonly talronorDevicesDiscovery _discovery =  new talronorDevicesDiscovery();

        private readonly TabItem _defaultFilterTab = new TabItem{
                                                                    Header = "All",
                                                                    Name = "defaultFilterTab",
                                                                };
        private readonly object _lockObject = new object();

        /// <summary>
        /// Each entry has the form "DisplayName|PropertyName". ApplySettings splits entries on the
        /// bar, and RemovePropertyColumn matches on the part before it.
        /// </summary>
        private List<string> _propertyColumnEntrys = new List<string>();
        /// <summary>
        /// The current mask. It is applied both to newly arriving devices in AddDevice and to the
        /// list view filter, and FilterView replaces it with the selected tab's mask.
        /// </summary>
        private talronorSearchMask _filter = new talronorSearchMask();
        private bool _lastNetworkAvailability;

        #endregion

        #region public interface

        public MainWindow()
        {
            CommTrace.Connect();
            // This DispatcherTimer constructor starts the timer at once, so the network check runs
            // from the first 15 seconds on.
            _checkNetworkStateTimer = new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Background, checkNetworkStateTimer_Callback, Dispatcher);
            _listviewTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, listviewTimer_Callback, Dispatcher);
            // Stopped straight away so it only ticks after RefreshDetect starts it.
            _listviewTimer.Stop();
            InitializeComponent();
            // The single-device view raises OnAddColumn, which bubbles up to the window.
            AddHandler(UserControls.SingleDeviceSelectedControl.AddColumnEvent, new RoutedEventHandler(singleUserControl_AddColumn));
            // Seeds the previous availability with the property's default, true.
            _lastNetworkAvailability = IsNetworkAvailable;
        }

        public bool IsNetworkAvailable
        {
            get { return (bool)GetValue(IsNetworkAvailableProperty); }
            set { SetValue(IsNetworkAvailableProperty, value); }
        }

        public IEnumerable<Device> SelectedDevices
        {
            get { return (IEnumerable<Device>)GetValue(SelectedDevicesProperty); }
            set { SetValue(SelectedDevicesProperty, value); }
        }

        public bool IsDeviceSelected
        {
            get { return (bool)GetValue(IsDeviceSelectedProperty); }
            set { SetValue(IsDeviceSelectedProperty, value); }
        }

        public int DiscoveredDevicesCount
        {
            get { return (int)GetValue(DiscoveredDevicesCountProperty); }
            set { SetValue(DiscoveredDevicesCountProperty, value); }
        }

        public int SelectedDevicesCount
        {
            get { return (int)GetValue(SelectedDevicesCountProperty); }
            set { SetValue(SelectedDevicesCountProperty, value); }
        }

        public IEnumerable<Device> Devices
        {
            get { return _devices; }
        }

        public IEnumerable<TabItem> FilterTabs
        {
            get { return _filterTabs; }
        }

        #endregion

        #region discover

        /// <summary>
        /// The default tab is added before ApplySettings restores the saved filters, which keeps it
        /// at index 0. Handlers are attached before RefreshDetect so the first results reach
        /// AddDevice.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            SetInternalVersionTitle();

            SetDefaultFilter();

            ApplySettings();

            // register discovery events
            _discovery.DeviceDiscovered += Discovery_DeviceDiscovered;
            _discovery.CommunicationError += Discovery_CommunicationError;
            _discovery.Error += Discovery_Error;


            RefreshDetect();
        }

        /// <summary>
        /// Size and position are saved only when the window is not minimized, so a restart does not
        /// reopen at a minimized size. Column widths are stored as whole pixels by position, which
        /// matches how ApplySettings applies them.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (WindowState != WindowState.Minimized)
            {
                Settings.Instance.WindowState = WindowState;
                Settings.Instance.WindowWidth = RenderSize.Width;
                Settings.Instance.WindowHeight = RenderSize.Height;
                Settings.Instance.WindowPosition = new Point(Left, Top);
            }
            Settings.Instance.SplitPosition = splitPosCol.Width.Value;

            Settings.Instance.PropertyColumns = _propertyColumnEntrys;

            Settings.Instance.ColumnWidths.Clear();
            var colWidth = new List<int>();
            foreach (var column in gridView.Columns)
                colWidth.Add((int)column.ActualWidth);
            Settings.Instance.ColumnWidths = colWidth;

            // Starts at index 1 so the default tab's mask is never saved.
            Settings.Instance.Filters.Clear();
            for (int i = 1; i < _filterTabs.Count; i++)
                Settings.Instance.Filters.Add(_filterTabs[i].Content as talronorSearchMask);


            // Settings are written before the trace and the discovery are closed.
            Settings.Write();

            CommTrace.Close();
            _discovery.Dispose();
        }

        /// <summary>
        /// DragMove throws unless the left mouse button is down, hence the check.
        /// </summary>
        private void Window_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void SelectAll(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control
                && e.Key == Key.A)
                devicesListView.SelectAll();
        }

        void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F5:
                    RefreshDetect();
                    break;

                case Key.F6:
                    // The handler uses neither the sender nor the arguments, so nulls are passed.
                    PokeDeviceDialog_Click(null, null);
                    break;
            }
        }

        private void SetInternalVersionTitle()
        {
            if (RegistrySettings.IsInternalMachine)
                Title += " (Internal Version)";
        }

        private void SetDefaultFilter()
        {
            _defaultFilterTab.Content = new talronorSearchMask(_filter);
            _filterTabs.Add(_defaultFilterTab);
        }

        /// <summary>
        /// When host selection is enabled, its dialog runs first, so the discovery address is set
        /// before Window_Initialized calls RefreshDetect.
        /// </summary>
        private void ApplySettings()
        {
            Settings.Read();
            var settings = Settings.Instance;

            if (settings.EnableHostSelection)
                ShowSelectIPAddressDialog(settings);

            Width = settings.WindowWidth;
            Height = settings.WindowHeight;

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = settings.WindowPosition.X;
            Top = settings.WindowPosition.Y;
            WindowState = settings.WindowState;
            splitPosCol.Width = new GridLength(settings.SplitPosition);

            _propertyColumnEntrys = settings.PropertyColumns;
            foreach (var entry in _propertyColumnEntrys)
            {
                // Each entry needs the bar: the first part becomes the header text and the sorter
                // key, and the second is the property name.
                var column_identifer = entry.Split('|');

                var col = CreatePropertyColumn(column_identifer[0], column_identifer[1]);
                gridView.Columns.Add(col);
                _columnSorter.AddColumn(column_identifer[0]);
            }

            var colWidth = settings.ColumnWidths;
            var count = 0;
            // Widths are applied by position: the fixed columns first (Type to Mac Address), then
            // the property columns in saved order. Surplus widths are ignored, and columns without
            // a width keep their default.
            foreach (var width in colWidth)
            {
                if (count >= gridView.Columns.Count)
                    break;
                gridView.Columns[count].Width = width;
                count++;
            }

            // Each saved mask becomes a tab after the default one, titled with its ToString text.
            for (int i = 0; i < settings.Filters.Count; i++)
            {
                var filter = settings.Filters[i];
                InsertNewFilterTab(filter.ToString(), filter);
            }
        }

        #endregion

        #region Discovery events

        /// <summary>
        /// Raised outside the UI thread. The lock keeps the resolved list stable while it is
        /// checked, and AddDevice only queues the work to the dispatcher.
        /// </summary>
        private void Discovery_DeviceDiscovered(object sender, talronorDevice device)
        {
            lock (_lockObject)
            {
                if (_pokedAddressesResolved.Contains(device.IPAddress))
                    device.NoBroadcast = true;
                AddDevice(device);
            }
        }

        private void Discovery_Error(object sender, talronorDevicesDiscovery.ErrorArgs e)
        {
            CommTrace.WriteLine("-- briveRio: Discovery Error: " + e.Message, TraceColor.Red, TraceBackgroundColor.Black);
            // BeginInvoke queues the message box on the window's dispatcher instead of blocking
            // the thread that raised the error.
            Dispatcher.BeginInvoke((Action)(() => MessageBox.Show(this, e.Message, "Discovery Error", MessageBoxButton.OK, MessageBoxImage.Error)));
        }

        private void Discovery_CommunicationError(object sender, string error)
        {
            CommTrace.WriteLine("-- briveRio: Discovery Network Error: " + error, TraceColor.Red, TraceBackgroundColor.Black);
            // Network errors are always traced but are shown to the user only when
            // VerboseNetworkErrors is set.
            if (Settings.Instance.VerboseNetworkErrors)
                Dispatcher.BeginInvoke((Action)(() => MessageBox.Show(this, error, "Discovery Network Error", MessageBoxButton.OK, MessageBoxImage.Error)));
        }
        #endregion

        #region activities

        /// <summary>
        /// Old devices are disposed first, delivery is suspended before discovery starts, and saved
        /// addresses are poked again. Each address that resolves also gets a type info request. The
        /// 500 ms timer later resumes delivery.
        /// </summary>
        private void RefreshDetect()
        {
            ClearDevices();
            CommTrace.WriteLine("-- briveRio: Send and listen on " + _discovery.CurrentAddress.ToString(), TraceColor.Green, TraceBackgroundColor.Black);

            _discovery.SuspendDeviceDiscovered(); //workaround: The UI is unresponsive while devices are received too fast.

            _discovery.StartDiscovery();

            foreach (var address in Settings.Instance.PokedAddresses)
            {
                var resolvedIpAddress = PokeAddress(address);
                if (resolvedIpAddress != null)
                    _discovery.RequestTypeInfo(resolvedIpAddress);
            }

            IsDeviceSelected = false;
            // Resets the count shown to the user; AddDevice raises it again as devices are stored.
            DiscoveredDevicesCount = 0;
            _listviewTimer.Start();
        }

        /// <summary>
        /// The mask check runs on the dispatcher against whatever _filter is current at that
        /// moment, so a device that fails the selected tab's mask is never stored rather than just
        /// hidden. A device already present only triggers its remote update. Otherwise it is
        /// wrapped, subscribed for manual updates and inserted in sorted order. The flag defaults
        /// to true, and no call here passes false.
        /// </summary>
        private void AddDevice(talronorDevice device, bool isAllDevicesTabSelected = true)
        {
            devicesListView.Dispatcher.BeginInvoke(
                new Action(
                () =>
                {
                    if (!device.Matches(_filter))
                        return;

                    if (ExistDevice(device))
                    {
                        device.ExecuteDeviceRemotlyUpdated();
                        return;
                    }

                    var newDevice = new Device(device);
                    newDevice.NeedsManualUpdate += Device_NeedsManualUpdate;

                    _devices.SortedAdd(newDevice);

                    if (isAllDevicesTabSelected)
                        DiscoveredDevicesCount = _devices.Count;
                }));
        }

        /// <summary>
        /// Linear scan using IsSameDevice on each stored device's data, so each arrival costs one
        /// pass over the collection.
        /// </summary>
        private bool ExistDevice(talronorDevice peer)
        { 
            foreach (var device in _devices)
                if (device.Data.IsSameDevice(peer))
                    return true;
            return false;
        }

        /// <summary>
        /// Handlers are detached before disposal so that disposed devices no longer call
        /// Device_NeedsManualUpdate.
        /// </summary>
        private void ClearDevices()
        {
            foreach (var device in _devices)
            {
                device.NeedsManualUpdate -= Device_NeedsManualUpdate;
                device.Dispose();
            }
            _devices.Clear();
        }

        private void listviewTimer_Callback(object e, EventArgs arg)
        {
            _discovery.ResumeDeviceDiscovered();
            _listviewTimer.Stop();
        }

        private void devicesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected.
            IsDeviceSelected = devicesListView.SelectedIndex >= 0;
            SelectedDevices = devicesListView.SelectedItems.OfType<Device>();
            SelectedDevicesCount = devicesListView.SelectedItems.Count;
        }

        /// <summary>
        /// Example: a tick with the network down sets the interval to 15 s. If the next tick finds
        /// the network up, the previous value of false triggers RefreshDetect and the interval
        /// becomes 60 s. Later ticks with the network still up only keep the interval at 60 s.
        /// </summary>
        private void checkNetworkStateTimer_Callback(object e, EventArgs arg)
        {
            _lastNetworkAvailability = IsNetworkAvailable;
            IsNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
            if (IsNetworkAvailable)
            {
                if (!_lastNetworkAvailability)
                    RefreshDetect();

                _checkNetworkStateTimer.Interval = TimeSpan.FromSeconds(60);
            }
            else
                _checkNetworkStateTimer.Interval = TimeSpan.FromSeconds(15);
        }

        #region Properties

        /// <summary>
        /// Handled stops the routed event from bubbling further once the column is added.
        /// </summary>
        private void singleUserControl_AddColumn(object sender, RoutedEventArgs e)
        {
            var property = e.OriginalSource as talronorProperty;
            AddPropertColumn(property);
            e.Handled = true;
        }

        /// <summary>
        /// Records the column under its display name both in the saved entries and in the sorter,
        /// as ApplySettings does on startup.
        /// </summary>
        private void AddPropertColumn(talronorProperty property)
        {
            var col = CreatePropertyColumn(property.DisplayName, property.Name);
            gridView.Columns.Add(col);
            _propertyColumnEntrys.Add(string.Format("{0}|{1}", property.DisplayName, property.Name));
            _columnSorter.AddColumn(property.DisplayName);
        }

        /// <summary>
        /// The column is found by its header object. The saved entry removed is the first one
        /// starting with the header text and a bar, so when two columns share a display name, the
        /// first saved entry goes.
        /// </summary>
        private void RemovePropertyColumn(GridViewColumnHeader header)
        {
             var col = gridView.Columns.Where(column => column.Header == header).FirstOrDefault();
            gridView.Columns.Remove(col);

            var headerContent = header.Content as string;
            // Takes the first stored entry whose display name, before the '|', is the header text.
            var colId = _propertyColumnEntrys.Where(column => column.StartsWith(headerContent + "|")).FirstOrDefault();

            _propertyColumnEntrys.Remove(colId);
            _columnSorter.RemoveColumn(headerContent);
        }

        /// <summary>
        /// The header is captured so the remove handler later finds this exact column.
        /// </summary>
        private PropertyColumn CreatePropertyColumn(string displayName, string propertyName)
        {
            var col = new PropertyColumn(displayName, propertyName);
            var header = col.Header as GridViewColumnHeader;
            col.RemoveColumn += (_, __) => RemovePropertyColumn(header);
            return col;
        }

        #endregion

        #region PeerContextMenu

        private void device_ContextMenuOpened(object sender, RoutedEventArgs e)
        {
            // The check mark shows whether every selected device still broadcasts.
            enableBroadcastMenuItem.IsChecked = GetBroadcastEnabled();
        }

        /// <summary>
        /// Acts as a toggle. When all selected devices broadcast, each gets NoBroadcast set and its
        /// address stored as poked. Otherwise NoBroadcast is cleared and the address, plus any
        /// entry under the network name, is dropped. The settings and the resolved list change
        /// together; discovery is not poked here.
        /// </summary>
        private void enableBroadcastContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
                if (devicesListView.SelectedItems.Count > 0)
                {
                    var value = GetBroadcastEnabled();
                    foreach (var device in SelectedDevices)
                    {
                        if (device != null)
                        {
                            device.NoBroadcast = value;
                            if (value)
                            {
                                Settings.Instance.AddPokedAddress(device.IPAddress.ToString());
                                lock (_lockObject)
                                    _pokedAddressesResolved.Add(device.IPAddress);
                            }
                            else
                            {
                                Settings.Instance.PokedAddresses.Remove(device.IPAddress.ToString());
                                Settings.Instance.PokedAddresses.Remove(device.Data.NetworkName); // backward compatibility with old version. Will not work when duplicate networknames are present.
                                lock (_lockObject)
                                    _pokedAddressesResolved.Remove(device.IPAddress);
                            }
                        }
                    }
                }
        }


        /// <summary>
        /// True only when a selection exists and no selected device has NoBroadcast set. An empty
        /// selection also gives true, since All holds for no items. Any exception while enumerating
        /// gives false.
        /// </summary>
        private bool GetBroadcastEnabled()
        {
            try
            {
                return SelectedDevices == null ? false : SelectedDevices.All(device => !device.NoBroadcast) ? true : false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears NoBroadcast on every stored device whose address equals one of those given; the
        /// cost is the number of addresses times the number of devices.
        /// </summary>
        private void SetDevicesBroadcastEnabled(IEnumerable<IPAddress> addresses)
        {
            foreach (var address in addresses)
                for (int i = 0; i < _devices.Count; i++)
                    if (_devices[i].Data.IPAddress.Equals(address))
                        _devices[i].NoBroadcast = false;
        }

        #endregion

        #region commands

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Window_Closing, which saves the settings.
            Hide();
            Close();
        }

        private void StartDetection_Click(object sender, RoutedEventArgs e)
        {
            RefreshDetect();
        }

        private void pokeDeviceOverview_Click(object sender, RoutedEventArgs e)
        {
            // This is the settings list itself, so Clear and AddRange below edit it in place
            // before the final assignment.
            var addresses = Settings.Instance.PokedAddresses;

            using (var dialog = new PokedDevicesDialog(addresses))
            {
                dialog.Owner = this;
                if (dialog.ShowDialog() == true)
                {
                    addresses.Clear();
                    addresses.AddRange(dialog.Addresses);
                    // Pokes each entry once; an entry that does not resolve gives null, which
                    // matches no resolved address.
                    var enabledAddress = addresses.Select(address => PokeAddress(address)).ToList();
                    // Resolved addresses that are no longer in the confirmed list. The query is
                    // lazy, so each use evaluates it again.
                    var disabledAddresses = _pokedAddressesResolved.Except(enabledAddress);

                    // Goes on only when the difference has a non-null last item. ToArray copies
                    // the addresses before DeletePokedEntries removes them from the list the
                    // difference is computed from.
                    if (disabledAddresses.LastOrDefault() != null)
                    {
                        SetDevicesBroadcastEnabled(disabledAddresses);
                        DeletePokedEntries(disabledAddresses.ToArray());
                    }

                    Settings.Instance.PokedAddresses = addresses;
                    devicesListView.Items.Refresh();
                }
            }
        }


        private void PokeDeviceDialog_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new IPAddressDialog())
            {
                dialog.Owner = this;
                if (dialog.ShowDialog() == true)
                {
                    var address = dialog.IPAddressOrHostName;
                    // The entry is stored even when it does not resolve.
                    Settings.Instance.PokedAddresses.Add(address);
                    PokeAddress(address);
                    devicesListView.Items.Refresh();
                }
            }
        }


        private IPAddress PokeAddress(object addressOrHostName)
        {
            if (addressOrHostName == null)
                return null;

            var hostNameOrAddress = addressOrHostName as string;
            IPAddress address = null;

            if (hostNameOrAddress != null)
            {
                if (!IPAddress.TryParse(hostNameOrAddress, out address))
                {
                    try
                    {
                        var addresses = Dns.GetHostEntry(hostNameOrAddress);
                        address = addresses.AddressList.FirstOrDefault();
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            if (address == null)
                address = addressOrHostName as IPAddress;

            if (address != null)
            {
                // Discovery_DeviceDiscovered reads the list under the same lock on another thread.
                lock (_lockObject)
                    if (!_pokedAddressesResolved.Contains(address))
                        _pokedAddressesResolved.Add(address);

                // The resolved list is updated before the poke, so a reply handled on the other
                // thread already finds the address.
                _discovery.PokeAddress(address);

                return address;
            }

            return null;
        }

        private void DeletePokedEntries(IEnumerable<IPAddress> addresses)
        {
            lock (_lockObject)
                _pokedAddressesResolved.RemoveRange(addresses);
        }

        /// <summary>
        /// The dialog edits a clone, so cancelling leaves the current mask untouched. With
        /// MaxFilters 5, tabs are added while the count, including the default tab, is 5 or less,
        /// so at most five filter tabs join the default one. Past that limit the mask still becomes
        /// current but gets no tab.
        /// </summary>
        private void FilterDeviceExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var newFilter = _filter.Clone() as talronorSearchMask;
            using (var dialog = new SearchMaskDialog(newFilter))
            {
                dialog.Owner = this;
                if (dialog.ShowDialog() == true)
                {
                    _filter = newFilter;
                    if (_filterTabs.Count <= Settings.Instance.MaxFilters)
                    {
                        InsertNewFilterTab(_filter.ToString(), _filter);
                        SwitchToLastCreatedTab();
                    }
                }
            }
        }

        private void InsertNewFilterTab(string tabHeader, talronorSearchMask filter)
        {
            _filterTabs.Add(CreateFilterTab(tabHeader, filter));
            filterTabControl.Items.Refresh();
        }

        /// <summary>
        /// The remove handler acts on the currently selected tab. Tabs built here have no Name, so
        /// only the default tab is exempt from removal.
        /// </summary>
        private TabItem CreateFilterTab(string tabHeader, talronorSearchMask filter)
        {
            var contextMenu = new FilterContextMenu();
            contextMenu.RemoveFilterTab += delegate
            {
                var filterTab = filterTabControl.SelectedItem as TabItem;
                if (!filterTab.Name.Equals("defaultFilterTab"))
                    _filterTabs.Remove(filterTab);
            };

            return new TabItem {Header = tabHeader, Content = filter, ContextMenu = contextMenu };
        }

        private void filterTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedTab = filterTabControl.SelectedItem as TabItem;
            if (selectedTab != null)
            {
                // Applies the tab's mask, and the selection count is reset because the visible
                // items change.
                FilterView(selectedTab);
                SelectedDevicesCount = 0;
            }
        }

        /// <summary>
        /// Setting _filter here also changes which arriving devices AddDevice keeps. The filter
        /// lambda reads the _filter field on each call rather than a copy, so a later change to
        /// _filter affects this view when it is next evaluated.
        /// </summary>
        private void FilterView(TabItem selectedTab)
        {
            var filter = selectedTab.Content as talronorSearchMask;
            _filter = filter;

            var itemsView = CollectionViewSource.GetDefaultView(_devices);
            if (itemsView != null)
            {
                if (selectedTab == _defaultFilterTab)
                    itemsView.Filter = null;
                else
                    itemsView.Filter = item => (item as Device).Data.Matches(_filter);
            }
        }

        /// <summary>
        /// Moves the newest tab to index 1, right after the default tab; with only two tabs it is
        /// already there. Setting SelectedIndex fires filterTabControl_SelectionChanged, which
        /// applies the mask.
        /// </summary>
        private void SwitchToLastCreatedTab()
        {
            if (_filterTabs.Count > 2)
                _filterTabs.Move(_filterTabs.Count - 1, 1);

            filterTabControl.SelectedIndex = 1;
        }

        private void SettingsDialog_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new SettingsDialog(Settings.Instance))
            {
                dialog.Owner = this;
                dialog.ShowDialog();
            }
        }

        private void AboutDialog_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new AboutDialog())
            {
                dialog.Owner = this;
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// The confirmed host's address becomes the one discovery sends and listens on, as traced
        /// in RefreshDetect.
        /// </summary>
        private void ShowSelectIPAddressDialog(Settings settings)
        {
            using (var dialog = new SelectIPAddressDialog(settings))
                if (dialog.ShowDialog() == true)
                {
                    var currentIPAddress = Settings.Instance.SelectedHost.GetIPAddress();
                    _discovery.CurrentAddress = currentIPAddress;
                }
        }

        #endregion

        #region ColumnSorter

        /// <summary>
        /// Sorting is keyed by header text, the same display name that was registered with the
        /// sorter.
        /// </summary>
        private void ColumnHeaderExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var srcHeader = e.OriginalSource as GridViewColumnHeader;
            if (srcHeader != null)
                _columnSorter.Sort(srcHeader.Content as string, _devices);
        }
        #endregion

        #region device input changed
        /// <summary>
        /// Runs on the grid's dispatcher. It finds the column whose header text equals the event's
        /// property name and gives it a new binding without a Path. Each cell then binds to the
        /// whole row item, and DevicePropertyConverter picks the value using that name.
        /// </summary>
        private void Device_NeedsManualUpdate(object sender, Device.NeedsManulUpdateEventArgs e)
        {
            gridView.Dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        var propertName = e.PropertyName;

                        var col = (from column in gridView.Columns
                                   select new
                                   {
                                       column = column,
                                       header = (column.Header as GridViewColumnHeader).Content as string
                                   }
                                       into a
                                       where a.header == propertName
                                       select a.column as PropertyColumn).FirstOrDefault();

                        if (col != null)
                            col.DisplayMemberBinding = new Binding
                            {
                                Converter = new DevicePropertyConverter(),
                                ConverterParameter = propertName,
                            };
                    }));
        }
        #endregion
        #endregion
    }
}
