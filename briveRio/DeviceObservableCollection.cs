/*
 * An observable list of Device wrappers. Every reordering copies the items into a List, sorts the
 * copy, then clears the collection and re-adds each item. Each rebuild therefore raises a Reset
 * notification followed by one Add notification per device, not Move notifications. A static table
 * shared by all instances maps new MAC addresses to the old ones they replace. After each
 * SortedAdd, one device still showing a listed old MAC is removed together with its entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Device = briveRio.Device;
using melriFen;

namespace briveRio
{
    public class DeviceObservableCollection : ObservableCollection<Device>
    {
        /// <summary>
        /// Keeps the list ordered by Device.CompareTo. The whole list is rebuilt, so the cost of
        /// every add grows with the number of devices.
        /// </summary>
        public void SortedAdd(Device device)
        {
            var collection = Items.ToList();
            collection.Add(device);
            collection.Sort();

            RefillWith(collection);

            // Runs after the rebuild, so any device in the list that still reports a replaced MAC,
            // including the new one, can be dropped.
            if(_invalidMacAddresses.Count != 0)
            {
                RemoveDeviceWithOldMac();
            }
        }

        /// <summary>
        /// The key is the new MAC and the value is the MAC it replaces. The table is static, so
        /// entries persist across collection instances until a matching device is removed.
        /// </summary>
        private static readonly Dictionary<string, string> _invalidMacAddresses = new Dictionary<string, string>();

        /// <summary>
        /// Does nothing when either MAC is null or empty. Registering a new MAC that is already
        /// present, e.g. the same one twice before its old device is removed, throws
        /// ArgumentException.
        /// </summary>
        public static void AddNewMac(string newMac, string oldMac)
        {
            if(!string.IsNullOrEmpty(newMac) && !string.IsNullOrEmpty(oldMac) )
            {
                if(_invalidMacAddresses.ContainsKey(newMac))
                {
                    throw new ArgumentException(string.Format("Mac-Address {0} already exist", newMac));
                }
                _invalidMacAddresses.Add(newMac, oldMac);
            }
        }

        public void SortByIPAddress(bool ascending)
        {
            var ipCompare = new IPAddressComparer(ascending);
            Sort(ipCompare);
        }

        public void SortByDeviceType(bool ascending)
        {
            var dtCompare = new DeviceTypeComparer(ascending);
            Sort(dtCompare);
        }

        public void SortByProperty(string propertyName, bool ascending)
        {
            var pnCompare = new PropertyComparer(propertyName, ascending);
            Sort(pnCompare);
        }

        /// <summary>
        /// List.Sort is not stable, so devices that compare equal may change their relative order
        /// on each sort.
        /// </summary>
        private void Sort(IComparer<Device> comparer)
        {
            var collection = Items.ToList();
            collection.Sort(comparer);
            RefillWith(collection);
        }

        /// <summary>
        /// Removes at most one device per call. On the first match it removes the device and its
        /// table entry, then returns, so neither collection changes while being enumerated. Entries
        /// with no matching device stay for later calls.
        /// </summary>
        private void RemoveDeviceWithOldMac()
        {            
            foreach(var macAddr in _invalidMacAddresses.Keys)
            {
                var oldMac = _invalidMacAddresses[macAddr];
                foreach(var device in this)
                {
                    // Uses exact, case-sensitive string equality, so the old MAC must be
                    // registered in the same text format as MacAddressString.
                    if (device.MacAddressString.Equals(oldMac))
                    {
                        Remove(device);
                        _invalidMacAddresses.Remove(macAddr);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged under the name "Devices" without touching the items.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(new PropertyChangedEventArgs("Devices"));
        }

        /// <summary>
        /// ClearItems raises the Reset notification, and then the devices are added back one by
        /// one.
        /// </summary>
        private void RefillWith(IEnumerable<Device> collection)
        {
            this.ClearItems();
            AddRange(collection);
        }

        private void AddRange(IEnumerable<Device> collection)
        {
            foreach (var device in collection)
                this.Add(device);
        }

        #region private class DeviceTypeComparer

        /// <summary>
        /// Despite its name, this comparer orders by Device.CompareTo, i.e. Moniker and then Clsid
        /// text; descending negates that result.
        /// </summary>
        private class DeviceTypeComparer : IComparer<Device>
        {
            private readonly bool _ascending;

            public DeviceTypeComparer(bool ascending)
            {
                _ascending = ascending;
            }

            #region IComparer<Device> Members

            public int Compare(Device x, Device y)
            {
                // A null x sorts first when ascending and last when descending; a null y does the
                // reverse.
                if (x == null)
                {
                    return (_ascending) ? -1 : 1;
                }

                if (y == null)
                {
                    return (_ascending) ? 1 : -1;
                }

                return (_ascending) ? x.CompareTo(y) : -x.CompareTo(y);
            }

            #endregion

        }

        #endregion

        #region private class IPAddressComparer

        private class IPAddressComparer : IComparer<Device>
        {
            private readonly bool _ascending;

            public IPAddressComparer(bool ascending)
            {
                _ascending = ascending;
            }

            private int CompareTwoDevicesByIPAddress(talronorDevice device1, talronorDevice device2)
            {
                var dev1IpAddr = device1.IPAddressBytes;
                var dev2IpAddr = device2.IPAddressBytes;
                var retVal = 0;

                if (dev1IpAddr.Length == dev2IpAddr.Length)
                {
                    int i = 0;
                    foreach (var ipByte in dev1IpAddr)
                    {
                        retVal = ipByte.CompareTo(dev2IpAddr[i]);
                        ++i;

                        if (retVal != 0)
                            break;
                    }
                    return retVal;
                }
                else
                {
                    return dev1IpAddr.Length < dev2IpAddr.Length ? -1 : 1;
                }
            }

            #region IComparer<Device> Members

            public int Compare(Device x, Device y)
            {
                if (x == null)
                {
                    return (_ascending) ? -1 : 1;
                }

                if (y == null)
                {
                    return (_ascending) ? 1 : -1;
                }

                return (_ascending) ? CompareTwoDevicesByIPAddress(x.Data,y.Data) : -CompareTwoDevicesByIPAddress(x.Data, y.Data);
            }

            #endregion
        }

        #endregion

        #region private class PropertyComparer

        /// <summary>
        /// Orders devices by the value of a property looked up by name. A device lacking the
        /// property counts as null and sorts first when ascending.
        /// </summary>
        private class PropertyComparer : IComparer<Device>
        {

            private readonly string _propertyName;
            private readonly bool _ascending;

            public PropertyComparer(string propertyName, bool ascending)
            {
                _propertyName = propertyName;
                _ascending = ascending;
            }

            #region IComparer<Device> Members

            public int Compare(Device x, Device y)
            {
                if (x == null)
                {
                    return (_ascending) ? -1 : 1;
                }

                if (y == null)
                {
                    return (_ascending) ? 1 : -1;
                }

                var val1 = x.Data.GetProperty(_propertyName);
                var val2 = y.Data.GetProperty(_propertyName);

                if (val1 == null && val2 == null) { return 0; }
                else if (val1 == null) { return (_ascending) ? -1 : 1; }
                else if (val2 == null) { return (_ascending) ? 1 : -1; }

                int result = 0;
                // Tries a numeric comparison first, so 9 precedes 10. If either value fails to
                // convert to double, both are compared as strings instead, where "10" precedes
                // "9".
                try
                {
                    var dblval1 = (double)Convert.ChangeType(val1.NativeValue, typeof(double));
                    var dblval2 = (double)Convert.ChangeType(val2.NativeValue, typeof(double));

                    result = dblval1.CompareTo(dblval2);
                }
                catch
                {
                    var valstr1 = Convert.ToString(val1.NativeValue);
                    var valstr2 = Convert.ToString(val2.NativeValue);
                    result = valstr1.CompareTo(valstr2);
                }

                return (_ascending) ? result : -result;
            }
            #endregion
        }
        #endregion
    }
}
