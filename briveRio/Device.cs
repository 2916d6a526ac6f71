/*
 * Adapts a talronorDevice for data binding. The constructor subscribes to its PropertyChanged and
 * DeviceConfigured events, and Dispose removes the same two handlers. Each change on the wrapped
 * device is raised again as this object's PropertyChanged, and names outside a fixed list also
 * raise NeedsManualUpdate first. UpdatePending turns on when the device reports it was configured
 * and turns off at its next property change, each time with its own notification. Most accessors
 * read straight through to the wrapped device rather than caching values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using melriFen;
using System.Net;

namespace briveRio
{
    /// <summary>
    /// Wraps a talronorDevice and forwards its change notifications. Dispose must be called to detach
    /// the handlers from the wrapped device. Devices order by Moniker, then by Clsid text.
    /// </summary>
    public class Device : Utils.ModelBase, IDisposable, IComparable<Device>, IComparable
    {
        #region Events

        /// <summary>
        /// Carries the name of a changed property that is not in the known-property list.
        /// </summary>
        public class NeedsManulUpdateEventArgs : EventArgs
        {
            public NeedsManulUpdateEventArgs(string propertyName)
            {
                PropertyName = propertyName;
            }

            public string PropertyName { get; private set; }

        }

        /// <summary>
        /// Raised from Device_PropertyChanged before the matching PropertyChanged, and only for
        /// names missing from s_knownProperties.
        /// </summary>
        public event EventHandler<NeedsManulUpdateEventArgs> NeedsManualUpdate;

        protected void OnNeedsManualUpdate(string propertyName)
        {
            if (NeedsManualUpdate != null)
                NeedsManualUpdate(this, new NeedsManulUpdateEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Property names that need no NeedsManualUpdate. They are matched by exact, case-sensitive
        /// comparison, and the list is static, so all instances share it.
        /// </summary>
        private static List<string> s_knownProperties = new List<string> { 
            "ID" , "Clsid" , "Moniker" , "IPAddress" , "MacAddressString" , "Version" , "Location" , "Comment" 
        };

        private readonly talronorDevice _device;

        public Device(talronorDevice talronorDevice)
        { 
            // The wrapped device's events hold references to this wrapper until Dispose detaches
            // them.
            _device = talronorDevice;
            _device.PropertyChanged += Device_PropertyChanged;
            _device.DeviceConfigured += Device_DeviceConfigured;
        }

        /// <summary>
        /// Any property change, including an unknown one, clears a pending update after the change
        /// has been forwarded.
        /// </summary>
        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!s_knownProperties.Contains(e.PropertyName))
                OnNeedsManualUpdate(e.PropertyName);

            OnPropertyChanged(e.PropertyName);

            if(UpdatePending)
            {
                SetPendingStatus(false);
            }
        }

        private void Device_DeviceConfigured(object sender, talronorDevice device)
        {
            // The guard makes repeated configure events raise the UpdatePending notification only
            // once until a property change clears it.
            if(!UpdatePending) SetPendingStatus(true);
        }

        /// <summary>
        /// Sets the flag and notifies in one step; assigning UpdatePending directly raises no
        /// notification.
        /// </summary>
        private void SetPendingStatus(bool on)
        {
            UpdatePending = on;
            OnPropertyChanged("UpdatePending");
        }

        #region Accessors

        #region Accessors to device properties

        /// <summary>
        /// Exposes the wrapped device itself, which converters and comparers use for GetProperty
        /// and the IP address bytes.
        /// </summary>
        public talronorDevice Data { get { return _device; } }

        public UInt16 Version { get { return _device.Version; } }
        public talronorDevice.CLSID Clsid { get { return _device.Clsid; } }
        public Byte ID { get { return _device.ID; } }
        public string Moniker { get { return _device.Moniker; } }

        public Byte[] MacAddress { get { return _device.MacAddress; } }
        public string MacAddressString { get { return _device.MacAddressString; } }
        public bool HasValidMacAddress { get { return _device.HasValidMacAddress; } }
        
        public IPAddress IPAddress { get { return _device.IPAddress; } }
        public Byte[] IPAddressBytes { get { return _device.IPAddressBytes; } }
        public IPAddress IPMask { get { return _device.IPMask; } }
        public Byte[] IPMaskBytes { get { return _device.IPMaskBytes; } }

        public UInt16 Options { get { return _device.Options; } }
        public Byte  ProtocolVersion { get { return _device.ProtocolVersion; } }
        public bool IsVirtual { get { return _device.IsVirtual; } }

        public bool HasDhcpAddress { get { return _device.HasDhcpAddress; } }

        public string Location { get { return _device.Location; } }
        public string Comment { get { return _device.Comment; } }

        public string NetworkName { get { return _device.NetworkName; } }

        public bool UpdatePending { get;  set; }

        #endregion

        public bool NeedsTypeInfo {  get { return _device.NeedsTypeInfo; } }

        /// <summary>
        /// Unlike the read-only accessors, writing NoBroadcast changes the wrapped device and then
        /// notifies under "NoBroadcast".
        /// </summary>
        public bool NoBroadcast { get { return _device.NoBroadcast; } set { _device.NoBroadcast = value; OnPropertyChanged("NoBroadcast"); } }

        #endregion

        /// <summary>
        /// Looks the value up through the wrapped device's string indexer.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            return _device[propertyName];
        }

        #region IDisposable Members

        /// <summary>
        /// Until this runs, the wrapped device keeps calling both handlers on this wrapper.
        /// </summary>
        public void Dispose()
        {
            _device.PropertyChanged -=  Device_PropertyChanged;
            _device.DeviceConfigured -= Device_DeviceConfigured;
        }

        #endregion

        #region IComparable<Device> Members

        /// <summary>
        /// A null other returns 1, so nulls sort before devices. Ties on Moniker fall back to
        /// Clsid.ToString(), and both steps use culture-sensitive string comparison.
        /// </summary>
        public int CompareTo(Device other)
        {
            if (other != null)
            {
                var result = Moniker.CompareTo(other.Moniker);
                if (result == 0)
                    result = Clsid.ToString().CompareTo(other.Clsid.ToString());

                return result;
            }

            return 1;
        }

        public int CompareTo(object obj)
        {
            // Objects that are not a Device become null, so this device compares as greater than
            // them.
            return CompareTo(obj as Device);
        }

        #endregion
 
    }
}
