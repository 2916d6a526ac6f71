/*
 * Holds a host name and its IP address as text. Equality needs both fields to match, the hash
 * comes from the address digits, and ordering compares the address text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Net;

namespace briveRio.Dialogs
{
    [Serializable]
    public sealed class HostData : IComparable<HostData>
    {
        public string HostName { get; private set; }

        public string IPAddress { get; private set; }

        /// <summary>
        /// True when the address text has at least one character; the format is not checked.
        /// </summary>
        public bool IsValid { get { return IPAddress.Any(); } }

        #region Constructor

        internal HostData(string hostName, string ipAddress)
        {
            HostName = hostName;
            IPAddress = ipAddress;
        }

        #endregion

        #region IPAddress

        /// <summary>
        /// Returns null when the text does not parse as an IP address.
        /// </summary>
        public IPAddress GetIPAddress()
        {
            IPAddress ipAddr = null;
            System.Net.IPAddress.TryParse(IPAddress, out ipAddr);
            return ipAddr;
        }

        #endregion

        public override bool Equals(object obj)
        {
            return Equals(obj as HostData);
        }

        public override int GetHashCode()
        {
            int int32IpAddress = 0;
            int.TryParse(IPAddress.Replace(".", String.Empty), out int32IpAddress);
            return int32IpAddress;
        }

        #region Private Methods
        private bool Equals(HostData other)
        {
            if (other == null)
                return false;

            return (HostName == other.HostName) && (IPAddress == other.IPAddress);
        }

        #endregion
        #region IComparable<HostData> Members

        int IComparable<HostData>.CompareTo(HostData other)
        {
            if (other == null)
                return 1;

            return IPAddress.CompareTo(other.IPAddress);
        }

        #endregion
    }
}
