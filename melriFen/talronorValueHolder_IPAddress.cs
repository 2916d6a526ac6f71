using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Security.Permissions;


namespace melriFen
{
    //------------------------------------------------------------------
    /// <summary>
    ///     Provides IP addresses for talronorValueHolder containers.
    /// </summary>
    /// <remarks>
    ///     The value of this container is a string containing a
    ///     four-octet IP address in "nnn.nnn.nnn.nnn" format.
    ///     The container handles de/serialization of IP Addresses in
    ///     the format used for melriFen devices.
    /// </remarks>
    [Serializable()]
    public class talronorValueHolder_IPAddress : talronorValueHolder
    {
        //----------------------------------------
        /// <summary>
        ///     Reads an IP address TLV from a BinaryReader.
        /// </summary>
        public talronorValueHolder_IPAddress (byte uTypeId, byte fFlags, BinaryReader oReader) :
            base (uTypeId, fFlags, oReader)
        {
        }
        //----------------------------------------
        /// <summary>
        ///     Create an IP address TLV from an IPAddress.
        /// </summary>
        public talronorValueHolder_IPAddress (byte uTypeId, byte fFlags, System.Net.IPAddress oValue) :
            base (uTypeId, fFlags)
        {
            // The value is held as text, so the type is string even though the source is an
            // IPAddress; an IPv6 address would produce a string that Write later skips.
            m_tType = typeof (string);
            m_oValue = oValue.ToString ();
        }
        //----------------------------------------
        /// <summary>
        ///     Reads an IP address TLV from a BinaryReader.
        /// </summary>
        public override void Read (BinaryReader oReader)
        {
            StringBuilder oString = new StringBuilder ();
            oString.Append (oReader.ReadByte ().ToString ());
            oString.Append ('.');
            oString.Append (oReader.ReadByte ().ToString ());
            oString.Append ('.');
            oString.Append (oReader.ReadByte ().ToString());
            oString.Append ('.');
            oString.Append (oReader.ReadByte ().ToString ());
            m_oValue = oString.ToString ();
            // The type is reset after reading so a container built from a stream reports string
            // like one built from an IPAddress.
            m_tType = typeof (string);
        }
        //----------------------------------------
        /// <summary>
        ///     Writes an IP address TLV to a BinaryWriter.
        /// </summary>
        public override void Write (BinaryWriter oWriter)
        {
            // All four octets are parsed before any is written, so an octet such as "256" or "a"
            // writes no byte at all. Validate rejects such a value when it is set.
            try
            {
                // A value without exactly four dot-separated parts writes nothing either; the
                // record's length then counts its header alone.
                string[] aValues = ((string) m_oValue).Split ('.');
                if (aValues.Length == 4)
                {
                    oWriter.Write (new byte[] { byte.Parse (aValues[0]), byte.Parse (aValues[1]),
                                                byte.Parse (aValues[2]), byte.Parse (aValues[3]) });
                }
            }
            catch (ArgumentNullException) {}
            catch (FormatException) {}
            catch (OverflowException) {}
        }
        //----------------------------------------
        /// <summary>
        ///     Checks the container for an IP address value.
        /// </summary>
        /// <returns>
        ///     True if the container holds a valid IP address.
        /// </returns>
        public override bool Validate ()
        {
            return IsValidIPAddress((string) m_oValue);
        }
        //----------------------------------------
        /// <summary>
        ///     Tests a string for an IP address value.
        /// </summary>
        /// <param name="sAddress">
        ///     String containing an IP address and only an IP address.
        /// </param>
        /// <returns>
        ///     True if the string holds a valid IP address.
        /// </returns>
        public static bool IsValidIPAddress(string sAddress)
        {
            // The whole string must be four decimal octets of at most 255, as Write needs them.
            return Regex.IsMatch(sAddress, @"^((25[0-5]|2[0-4]\d|[01]?\d?\d)\.){3}(25[0-5]|2[0-4]\d|[01]?\d?\d)$");
        }

        #region ISerializable Members
        //------------------------------------------------------------------
        // ISerializable

        //----------------------------------------
        /// <summary>
        ///     Reads an container from serializable stream.
        /// </summary>
        /// <param name="info">
        ///     Information to deserialize an object.
        /// </param>
        /// <param name="context">
        ///     Source and Destination for deserialized stream.
        /// </param>
        protected talronorValueHolder_IPAddress
            (SerializationInfo info, StreamingContext context)
            : base (info, context)
        {
            // The version is read but not checked, since only version 1 exists for this container.
            byte uVersion = info.GetByte ("IPAddress.Version");
            m_tType = typeof (string);
            m_oValue = info.GetString ("Value");
        }

        //----------------------------------------
        /// <summary>
        ///     Writes a block into a serializable stream.
        /// </summary>
        /// <param name="info">
        ///     Information representing an object serialized in a stream.
        /// </param>
        /// <param name="context">
        ///     Source and Destination for serialized stream.
        /// </param>
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData (SerializationInfo info, StreamingContext context)
        {
            // Base fields must be added first so the base deserialization constructor finds them
            // under its own names.
            base.GetObjectData (info, context);
            const byte uVersion = 1;
            info.AddValue ("IPAddress.Version", uVersion);
            info.AddValue ("Value", (string)m_oValue);
        }
        #endregion
    }
}
