/*
 * Shows the shared settings of several selected devices in one property grid, and applies, resets
 * or exports them for every device. Assigning a device sequence as DataContext fills the Devices
 * list, which subscribes to each device's remote-update event. Each such update, and each
 * DataContext change, selects all the device data objects into the grid again. Grid edits set
 * _isDirty, so Return configures every device only after an edit, while the apply button
 * configures them every time. Unloading sets Devices to null, which unsubscribes from every
 * device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Threading;
using melriFen;
using System.Windows.Input;
using briveRio.Utils;

namespace briveRio.UserControls
{
    /// <summary>
    /// Interaction logic for MultipleDevicesSelectedControl.xaml
    /// </summary>
    public partial class MultipleDevicesSelectedControl : UserControl
    {
        /// <summary>
        /// Owned list of the selected devices; the Devices setter keeps the remote-update
        /// subscriptions in step with its contents.
        /// </summary>
        readonly List<Device> _devices = new List<Device>();
        /// <summary>
        /// Set by any grid edit and cleared when the devices are configured, so Return applies
        /// settings to all devices only after a new edit.
        /// </summary>
        bool _isDirty;

        public MultipleDevicesSelectedControl()
        {
            InitializeComponent();

            // The export button is offered only on machines the registry settings flag as
            // internal; elsewhere it is collapsed and takes no layout space.
            if (!talronorShared.RegistrySettings.IsInternalMachine)
            {
                exportButton.Visibility = Visibility.Collapsed;
            }


            DataContextChanged +=new DependencyPropertyChangedEventHandler(HandleDataContextChanged);
            resetButton.Visibility = Visibility.Visible;
            // Unloading clears Devices, which detaches this control from every device event.
            Unloaded += MultipleDevicesSelected_UserControl_Unloaded;
        }


        public IEnumerable<Device> Devices
        {
            get { return _devices; }
            set
            {
                // Old devices are unsubscribed before the list is cleared, so a device that is no
                // longer shown cannot call UpdateData here.
                _devices.ForEach(delegate(Device device)
                {
                    device.Data.DeviceRemotlyUpdated -= Device_DeviceRemotlyUpdated;
                });
                _devices.Clear();

                if (value != null)
                {
                    // ToList takes a snapshot, so later changes to the source sequence do not
                    // alter _devices; a null value leaves the list empty with no subscriptions.
                    _devices.AddRange(value.ToList());
                    _devices.ForEach(delegate(Device device)
                    {
                        device.Data.DeviceRemotlyUpdated += Device_DeviceRemotlyUpdated;
                    });
                }
            }
        }

        private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null new DataContext is ignored and the previous devices stay. A non-null value
            // that is not an IEnumerable<Device> becomes null through as, which empties the list,
            // and UpdateData then leaves the grid as it was.
            if (e.NewValue != null)
            {
                Devices = DataContext as IEnumerable<Device>;
                UpdateData();
            }
        }

        void UpdateData()
        {
            if (Devices.Any())
            {
                // A PropertyGrid given several objects shows only the properties they have in
                // common, and an edit is written to every selected object; with no devices the
                // grid keeps its last selection.
                propertyGrid.SelectedObjects = (from dev in Devices select dev.Data).ToArray();
                propertyGrid.Refresh();
            }
        }
        void Device_DeviceRemotlyUpdated(object sender)
        {
            UpdateData();
        }

        private void applyButton_Click(object sender, RoutedEventArgs e)
        {
            ConfigureAll();
        }

        private void ConfigureAll()
        {
            // Devices are configured one after another, with a 100 ms pause after each on the
            // calling thread, so three devices block for about 300 ms.
            _devices.ForEach(delegate(Device device)
            {
                device.Data.Configure();
                Thread.Sleep(100);
            });
            _isDirty = false;
        }

        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            _devices.ForEach(delegate(Device device)
            {
                device.Data.Reset();
                Thread.Sleep(100);
            });
        }

        private void exportButton_Click(object sender, RoutedEventArgs e)
        {

            var writer = new XmlPropertyWriter();
            // One dialog instance is reused for every device, and its InitialDirectory is read
            // from settings again on each pass, so each prompt opens in the folder where the
            // previous file was saved.
            var saveFileDialog = new SaveFileDialog { CheckPathExists = true, Filter = "XML Files|*.xml|All Files|*.*" };

            int exportedDevices = 0;

            _devices.ForEach(delegate(Device device)
            {

                // Spaces are dropped from the moniker, so a moniker "Unit A" gives a suggested
                // name of "UnitA_" followed by the MAC string and ".xml".
                string fileName = device.Moniker.Replace(" ", "") + "_" + device.MacAddressString + ".xml";

                //Only valid FAT filenames!
                if (fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) != -1)
                {
                    fileName = Helper.CreateValidFilename(fileName);
                }

                //Remove '/'
                fileName = fileName.Replace("/", "");

                saveFileDialog.InitialDirectory = Settings.Instance.DevicePropertiesPath;
                saveFileDialog.FileName = fileName;
                // The user is asked once per device; cancelling skips that device, which is then
                // not counted.
                if (saveFileDialog.ShowDialog() == true)
                {
                    fileName = saveFileDialog.FileName;
                    writer = new XmlPropertyWriter();
                    writer.WritePropertiesIntoFile(device.Data, fileName);
                    MessageBox.Show(string.Format("{0} exported", device.Moniker), "Export Configuration",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    Settings.Instance.DevicePropertiesPath = System.IO.Path.GetDirectoryName(fileName);
                    exportedDevices++;
                }


            });

            // The summary appears even when the count is zero, after one message for each saved
            // file.
            MessageBox.Show(string.Format("{0} configuration(s) exported", exportedDevices), "Export Configuration", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void propertyGrid_PropertyValueChanged(object s, System.Windows.Forms.PropertyValueChangedEventArgs e)
        {
            // Any grid edit arms the Return key for ConfigureAll.
            _isDirty = true;
        }

        private void tabControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return configures all devices only when an edit happened since the last
            // configuration; otherwise the key is ignored here.
            if (e.Key == Key.Return && _isDirty)
            {
                ConfigureAll();
            }
        }

        private void formsHost_Initialized(object sender, EventArgs e)
        {

            if (formsHost != null)
            {
                // The host starts hidden and is shown on its first layout pass; LayoutUpdated
                // fires on every pass, so Visible is set again each time.
                formsHost.Visibility = Visibility.Hidden;
            }
        }

        private void formsHost_LayoutUpdated(object sender, EventArgs e)
        {
            formsHost.Visibility = Visibility.Visible;
        }

        private void MultipleDevicesSelected_UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Setting null unsubscribes every device, and the grid edit handler is detached as
            // well.
            Devices = null;
            propertyGrid.PropertyValueChanged -= propertyGrid_PropertyValueChanged;
        }
    }
}
