/*
 * Shows and edits the settings of one device in a Windows Forms property grid and configures the
 * device on request. The Device setter moves three event subscriptions from the old device to the
 * new one and calls UpdateData, which refills the grid, labels and button states; remote updates
 * from the device go through the same path. Buttons and keys configure, reset, rescan, export or
 * import the device, and a defaults file next to the assembly can fill properties by matching the
 * device clsid. A MAC address tab is offered on internal machines when the device has no valid
 * MAC. A context menu raises a bubbling event that asks a parent to add a grid column for the
 * selected property.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using briveRio.Utils;
using melriFen;

using System.ComponentModel;

namespace briveRio.UserControls
{
    public partial class SingleDeviceSelectedControl : UserControl
    {
        #region Add Column Event
        /// <summary>
        /// Bubbling routed event that carries the selected talronorProperty as its source, so a parent
        /// can add a matching column to its device grid.
        /// </summary>
        public static readonly RoutedEvent AddColumnEvent =
            EventManager.RegisterRoutedEvent("OnAddColumn", RoutingStrategy.Bubble,
                                             typeof(RoutedEventHandler), typeof(SingleDeviceSelectedControl));

        /// <summary>
        /// Wraps AddHandler and RemoveHandler so the routed event can be subscribed like an
        /// ordinary event.
        /// </summary>
        public event RoutedEventHandler OnAddColumn
        {
            add { AddHandler(AddColumnEvent, value); }
            remove { RemoveHandler(AddColumnEvent, value); }
        }
        private void AddColumn(talronorProperty property)
        {
            // The property travels as the event source, so handlers read it from
            // RoutedEventArgs.Source; the event bubbles from this control up through its
            // ancestors.
            var newEventArgs = new RoutedEventArgs(SingleDeviceSelectedControl.AddColumnEvent, property);
            RaiseEvent(newEventArgs);

        }
        #endregion


        /// <summary>
        /// True until the defaults button runs for a device. While true, a bool-button property
        /// change configures the device at once; afterwards it only selects the data into the grid
        /// again. Nothing in this class sets it back to true.
        /// </summary>
        bool _configureOnBoolButtonPropertyChanged = true;
        #region Constructor

        public SingleDeviceSelectedControl()
        {
            InitializeComponent();


            resetButton.Visibility = Visibility.Visible;

            // Export and import are offered only on machines the registry settings flag as
            // internal.
            if (!talronorShared.RegistrySettings.IsInternalMachine)
            {
                exportButton.Visibility = Visibility.Collapsed;
                importButton.Visibility = Visibility.Collapsed;
            }

            //Add custom context menu entry for adding a new column to the device grid.
            propertyGrid.ContextMenu = new System.Windows.Forms.ContextMenu();
            propertyGrid.ContextMenu.MenuItems.Add(new System.Windows.Forms.MenuItem("Add Column", addColumnMenuItem_Click));
            // The menu holds only this one item, so index 0 is it; the Popup handler enables it
            // according to the current grid selection.
            _addColumnMenuItem = propertyGrid.ContextMenu.MenuItems[0];
            propertyGrid.ContextMenu.Popup += ContextMenu_Popup;

            // Checked once at construction: if the defaults file is absent the button is Hidden,
            // which keeps its layout space, and it does not reappear if the file is added later.
            defaultsButton.Visibility = File.Exists(DefaultsPath) ? Visibility.Visible : Visibility.Hidden;
            Unloaded += SingleDeviceSelected_UserControl_Unloaded;
        }
        #endregion

        Device _device;

        public Device Device
        {
            get { return _device; }
            set
            {
                // Handlers are moved from the old device to the new one, so only the shown device
                // can update this control.
                if (_device != null)
                {
                    _device.Data.DevicePropertiesChanged -= Device_DevicePropertiesChanged;
                    _device.Data.PropertyValidationError -= Device_PropertyValidationError;
                    _device.Data.DeviceRemotlyUpdated -= Device_DeviceRemotlyUpdate;
                }

                _device = value;

                if (value != null)
                {
                    _device.Data.DevicePropertiesChanged += Device_DevicePropertiesChanged;
                    _device.Data.PropertyValidationError += Device_PropertyValidationError;
                    _device.Data.DeviceRemotlyUpdated += Device_DeviceRemotlyUpdate;
                }

                // UpdateData does nothing for null, so setting null leaves the grid and labels
                // showing the previous device.
                UpdateData();
            }
        }

        /// <summary>
        /// Escapes the regex operators.
        /// </summary>
        /// <param name="pattern">The pattern.</param>
        /// <returns>the pattern with replacing asterixes </returns>
        private static string EscapeRegexOperators(string pattern)
        {
            // Escapes the pattern, then turns "\*" back into ".*". For example "12*" becomes
            // "^12.*$", which matches "12" followed by anything. The pattern is anchored, so it
            // must match the whole string.
            return "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
        }


        #region Privates
        private string DefaultsPath
        {
            get
            {
                // Worked out again on each access as briveRio.defaults.xml in the folder of the
                // calling assembly's file.
                string localPath = "briveRio.defaults.xml";
                string path = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
                return Path.Combine(path, localPath);
            }
        }

        void UpdateData()
        {
            if (Device != null)
            {
                // The Refresh at the end of this block redraws the grid after the tab, label and
                // button updates.
                propertyGrid.SelectedObject = Device.Data;

                //Ensure Mac address tab is showing only if there is no valid MAC address
                if (!Device.HasValidMacAddress && Device.Clsid.uHardwareID < 16)
                {
                    // Example: an invalid MAC with hardware ID 15 shows the tab, while with ID 16
                    // or more a visible tab is removed; AddMacTab still acts only on internal
                    // machines.
                    AddMacTab();
                }
                else if (macTab.Visibility == Visibility.Visible)
                {
                    RemoveMacTab();

                }


                macAddressLabel.Content = Device.MacAddressString;
                descriptionTextBox.Text = Device.Data.GetDescription();
                // Reset needs protocol version 17 or later, so a device at version 16 gets a
                // disabled reset button; virtual devices get a disabled apply button.
                resetButton.IsEnabled = (Device.ProtocolVersion >= 17);
                applyButton.IsEnabled = !Device.IsVirtual;
                propertyGrid.Refresh();
            }
        }

        void Device_DevicePropertiesChanged(object sender, talronorProperty property)
        {
            // Only bool-button properties react here; changes to other properties are ignored by
            // this handler.
            if (property!= null && property.IsBoolButton && Device != null)
            {
                if (_configureOnBoolButtonPropertyChanged)
                {

                    // Returning skips the grid reselection below, which runs only once the flag is
                    // false.
                    Device.Data.Configure();
                    return;
                }
                propertyGrid.SelectedObject = Device.Data;
            }
        }

        void Device_PropertyValidationError(object sender, talronorProperty property)
        {
            // Shown for every validation error the device data reports, naming the property by its
            // display name.
            MessageBox.Show("Property " + property.DisplayName + " has invalid data!");
        }

        void Device_DeviceRemotlyUpdate(object sender)
        {
            UpdateData();
        }

        #endregion

        #region Event Handlers

        private void handleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                // Only the first device of the sequence is shown, and First throws
                // InvalidOperationException on an empty sequence; a context that is not an
                // IEnumerable<Device> is ignored.
                var devices = DataContext as IEnumerable<Device>;

                if (devices != null)
                {
                    Device = devices.First();
                    // The Device setter may already have shown the MAC tab through UpdateData.
                    // Removing it here and adding it again below shows the tab for any invalid
                    // MAC, without the hardware ID check that UpdateData applies.
                    RemoveMacTab();

                    //Set default to the mac address page if the device does not have a valid
                    //MAC address.
                    if (Device != null && !Device.HasValidMacAddress)
                    {
                        AddMacTab();
                    }
                }

            }
        }

        /// <summary>
        /// The context menu is about to show. Modify the menu according to the context.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ContextMenu_Popup(object sender, EventArgs e)
        {
            //Is a talronorProperty selected? Only then enable the "Add Column" entry.
            bool talronorPropertyIsSelected = false;
            System.Windows.Forms.GridItem selectedGridItem = propertyGrid.SelectedGridItem;
            if (selectedGridItem != null)
            {
                talronorPropertyIsSelected = selectedGridItem.PropertyDescriptor as talronorProperty != null;
            }
            _addColumnMenuItem.Enabled = talronorPropertyIsSelected;
        }

        private System.Windows.Forms.MenuItem _addColumnMenuItem;
        private void addColumnMenuItem_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.GridItem selectedGridItem = propertyGrid.SelectedGridItem;
            if (selectedGridItem != null)
            {
                // Only a talronorProperty descriptor raises AddColumn; any other selection does
                // nothing.
                talronorProperty talronorProperty = selectedGridItem.PropertyDescriptor as talronorProperty;
                if (talronorProperty != null)
                {
                    AddColumn(talronorProperty);
                }
            }
        }

        private void propertyTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(Device != null && !Device.HasValidMacAddress && macTab.Visibility == Visibility.Visible)
            {
                // While the device has no valid MAC address and the MAC tab is shown, every tab
                // change is forced back to index 2, the MAC tab, which keeps the user there.
                propertyTabControl.SelectedIndex = 2;

            }
        }
        private void formsHost_Initialized(object sender, EventArgs e)
        {

            if (formsHost != null)
            {
                // Same start-hidden, show-on-layout handling as for a host that only becomes
                // visible after its first layout pass.
                formsHost.Visibility = Visibility.Hidden;
            }
        }

        private void formsHost_LayoutUpdated(object sender, EventArgs e)
        {
            formsHost.Visibility = Visibility.Visible;
        }

        private void applyButton_Click(object sender, RoutedEventArgs e)
        {
            if (Device != null)
            {
                // Does nothing when no device is set; the Return key handler calls this method
                // with null arguments.
                Device.Data.Configure();
            }
        }

        private void rescanButton_Click(object sender, RoutedEventArgs e)
        {
            if (Device != null)
            {
                Device.Data.Detect();
            }
        }


        private void defaultsButton_Click(object sender, RoutedEventArgs e)
        {
            if (Device != null)
            {
                try
                {
                    var document = new XmlDocument();
                    // With no resolver, loading does not fetch external DTDs or entities the file
                    // refers to.
                    document.XmlResolver = null;
                    document.Load(DefaultsPath);

                    // Expected layout: a Defaults root holding Device elements with a clsid
                    // attribute, each holding Property elements with a name attribute and the
                    // value as text. A missing root or attribute throws, and the catch below
                    // reports it.
                    var devices = document["Defaults"].GetElementsByTagName("Device");
                    foreach (XmlElement device in devices)
                    {
                        //String is interpreted as a regular expression (with some porting from wildcards).
                        string regexClsid = EscapeRegexOperators(device.Attributes["clsid"].Value);
                        // Every matching Device element is applied in document order, so a later
                        // match overwrites values an earlier one set. For example, patterns "12*"
                        // and "123*" both match a clsid string starting with "123", and the second
                        // one wins.
                        if (Regex.IsMatch(Device.Clsid.ToString(), regexClsid))
                        {
                            var properties = device.GetElementsByTagName("Property");
                            foreach (XmlElement property in properties)
                            {
                                // Names that the device data does not know give null and are
                                // skipped.
                                talronorProperty talronorProperty = Device.Data.GetProperty(property.Attributes["name"].Value);
                                if (talronorProperty != null)

                                {

                                    TypeConverter converter = talronorProperty.Converter;
                                    if (converter != null)
                                    {
                                        if (converter.CanConvertFrom(typeof(string)))
                                        {
                                            // The invariant culture is used, so a value such as
                                            // "1.5" parses the same whatever the user's locale;
                                            // properties whose converter cannot read strings are
                                            // left unchanged.
                                            var value = converter.ConvertFromInvariantString(property.InnerText);
                                            talronorProperty.SetValue(null, value);
                                        }
                                    }

                                }
                            }
                        }
                    }


                    // Selecting the data again makes the grid show the new values before the user
                    // decides whether to configure.
                    propertyGrid.SelectedObject = Device.Data;
                    if ((MessageBox.Show("Default values set. Apply to oldDevice?", string.Empty,
                                          MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes))
                    {
                        Device.Data.Configure();
                    }
                }
                catch (Exception ex)
                {
                     MessageBox.Show(ex.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Runs after success and failure alike, so from here on bool-button changes no
                // longer configure the device by themselves.
                _configureOnBoolButtonPropertyChanged = false;
            }

           
        }

        private void exportButton_Click(object sender, RoutedEventArgs e)
        {
            if (Device != null)
            {

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    CheckPathExists = true,
                    InitialDirectory = Settings.Instance.DevicePropertiesPath,
                    Filter = "XML Files|*.xml|All Files|*.*"
                };

                // Same naming as for several devices: spaces are dropped from the moniker, then
                // "_", the MAC string and ".xml" follow.
                string fileName = _device.Moniker.Replace(" ", "") + "_" + _device.MacAddressString + ".xml";

                //Only valid FAT filenames!
                if (fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) != -1)
                {
                    fileName = Helper.CreateValidFilename(fileName);
                }

                //Remove '/'
                fileName = fileName.Replace("/", "");

                saveFileDialog.FileName = fileName;
                // Cancelling the dialog writes nothing and keeps the stored folder.
                if (saveFileDialog.ShowDialog() == true)
                {
                    fileName = saveFileDialog.FileName;

                    var writer = new XmlPropertyWriter();
                    writer.WritePropertiesIntoFile(Device.Data, fileName);
                    MessageBox.Show(string.Format("{0} configuration exported", _device.Moniker), "Export Configuration",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    // The chosen folder is remembered as the starting folder for the next export
                    // dialog.
                    Settings.Instance.DevicePropertiesPath = System.IO.Path.GetDirectoryName(fileName);
                }
            }
        }

        private void importButton_Click(object sender, RoutedEventArgs e)
        {

            // The file must already exist, and only one can be picked.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog { CheckPathExists = true, CheckFileExists = true, Multiselect = false, Filter = "XML Files|*.xml|All Files|*.*" };

            if (openFileDialog.ShowDialog() == true)
            {
                string fileName = openFileDialog.FileName;
                try
                {
                    // Nothing is read until the user confirms; any exception from reading,
                    // configuring or refreshing is caught and shown in an error box.
                    if (MessageBox.Show(Path.GetFileName(fileName) + " apply to device?", "Import Configuration",
                        MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                    {
                        var propReader = new XmlPropertyReader();
                        propReader.ReadProperties(Device.Data, fileName);
                        // Values are read into the data first, then Configure runs, then
                        // UpdateData refreshes the grid and labels.
                        Device.Data.Configure();
                        UpdateData();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Import Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }


        }

        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            if (Device != null)
            {
                // The button is enabled only from protocol version 17, as set in UpdateData.
                Device.Data.Reset();
            }
        }


        private void propertyTabControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {

                var selectedGridItem = propertyGrid.SelectedGridItem;
                // Return applies only when a grid item is selected and its descriptor reports
                // ShouldSerializeValue(null) as true; otherwise the key does nothing here.
                if (selectedGridItem != null && selectedGridItem.PropertyDescriptor != null &&
                    selectedGridItem.PropertyDescriptor.ShouldSerializeValue(null))
                {
                    applyButton_Click(null,null);
                }

            }
            else if (e.Key == Key.Space)
            {
                // Exact equality means Ctrl, Alt and Shift must all be held with no other
                // modifier; AddMacTab still shows the tab only on internal machines.
                if (Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift))
                {
                    AddMacTab();
                }
            }


        }

        private void propertyeGrid_SelectedGridItemChanged(object sender, System.Windows.Forms.SelectedGridItemChangedEventArgs e)
        {
            var gridItem = e.NewSelection;

            if (gridItem != null)
            {
                var property = (gridItem.PropertyDescriptor) as talronorProperty;
                
                if (property != null)
                {
                    if (!property.IsReadOnly)
                    {
                        //TextBoxes show as dropdowns after selection changed unless refreshed.
                        //NOTE: You can't refresh in the property changed event, like I tried first. It breaks the property grid when trying to edit enum properties.
                        //      Wierd! At least I found a way to make it work.
                        propertyGrid.Refresh();
                    }


                    Type type = property.PropertyType;
                    if (type.IsEnum)
                    {
                        // Ensure that the selected enum value is really a valid value, and not only a UITypeEditor-string.
                        // UITypeEditor does not check this.
                        var fields = from field in type.GetFields()
                                     where field.IsLiteral
                                     select field;
                        if (fields.Any())
                        {
                            // The field values are unboxed to byte below, so the enum must have
                            // byte as its underlying type, or the cast throws
                            // InvalidCastException.
                            byte enumValue = (byte)property.NativeValue;
                            var enumField = from field in fields
                                            where (byte)field.GetValue(null) == enumValue
                                            select field;
                            // Example: for an enum whose literal fields hold 0, 1 and 2, a native
                            // value of 5 matches none, so it is replaced by the value of the first
                            // literal field that GetFields returns.
                            if (!enumField.Any())
                            {
                                property.NativeValue = fields.First().GetValue(null);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region MAC Address Tab Stuff

        private void AddMacTab()
        {
            // On other machines the tab is never shown, so every call to this method does nothing
            // there.
            if (talronorShared.RegistrySettings.IsInternalMachine)
            {
                SelectMacTab();
                // The text is prefilled and the caret placed before the tab becomes visible.
                SetMacAddressSelection();

                macTab.Visibility = Visibility.Visible;
            }
        }

        private void SetMacAddressSelection()
        {
            // A fixed prefix is prefilled; the caret then goes to index 9, the text length, so
            // typing appends after it.
            macAddressTextBox.Text = "00-13-16-";

            //This move the focus point to the end of MAC address text box
            macAddressTextBox.SelectionStart = macAddressTextBox.Text.Length;
            macAddressTextBox.SelectionLength = 0;
        }

        private void SelectMacTab()
        {
            if (propertyTabControl.SelectedItem != macTab)
            {
                propertyTabControl.SelectedItem = macTab;
            }
        }

        private void RemoveMacTab()
        {
            //Somehow the IsSelected-property of the TabItems is by-passed (updated/updating from/to?) the Selection-index of the TabControl.
            //Therefore we need to set the selection index explicitly.
            propertyTabControl.SelectedIndex = 0;

            macTab.Visibility = Visibility.Collapsed;
        }

        private void macAddressTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The apply button is enabled only while the text parses; a null from ParseMacAddress
            // means the text is not a valid MAC address.
            bool isValidMacAddress = talronorValueHolder_MacAddress.ParseMacAddress(macAddressTextBox.Text) != null;
            macAddressApplyButton.IsEnabled = isValidMacAddress;
        }


        private void macAddressApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Parsed again from the text at click time; the text-change handler keeps the button
            // disabled while this would be null.
            var macAddressBytes = talronorValueHolder_MacAddress.ParseMacAddress(macAddressTextBox.Text);
            var macAddressString = macAddressTextBox.Text.Trim();

            try
            {
                // AddNewMac runs first, with the new and the current MAC strings. If it throws
                // ArgumentException, Configure_Mac is not called and the message is shown; other
                // exception types are not caught here.
                DeviceObservableCollection.AddNewMac(macAddressString, Device.MacAddressString);
                Device.Data.Configure_Mac(macAddressBytes);
            }
            catch (ArgumentException ae)
            {
                MessageBox.Show(ae.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }
        #endregion

   

        private void SingleDeviceSelected_UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing Device unsubscribes its three events, and the grid selection handler is
            // detached as well.
            Device = null;
            propertyGrid.SelectedGridItemChanged -= propertyeGrid_SelectedGridItemChanged;
        }

    }
}
