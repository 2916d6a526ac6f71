using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Permissions;


namespace melriFen
{
    //------------------------------------------------------------------
    /// <summary>
    ///     Provides MAC addresses for talronorValueHolder containers.
    /// </summary>
    /// <remarks>
    ///     The value of this container is a byte array of length 6,
    ///     containing the octets of the MAC address.
    ///     This container handles de/serialization of MAC Addresses in
    ///     the format used for melriFen devices.
    /// </remarks>
    [Serializable()]
    public class talronorValueHolder_MacAddress : talronorValueHolder
    {
        //----------------------------------------
        /// <summary>
        ///     Reads an MAC address TLV from a BinaryReader.
        /// </summary>
        public talronorValueHolder_MacAddress (byte uTypeId, byte fFlags, BinaryReader oReader) :
            base (uTypeId, fFlags, oReader)
        {
        }
        //----------------------------------------
        /// <summary>
        ///     Creates an MAC address TLV from an array.
        /// </summary>
        public talronorValueHolder_MacAddress (byte uTypeId, byte fFlags, byte[] oValue) :
            base (uTypeId, fFlags)
        {
            // The stored value is the raw byte array even though the type reads as string, because
            // Value formats the bytes as text on demand.
            m_tType = typeof (string);
            m_oValue = oValue;
        }
        //----------------------------------------
        /// <value>
        ///     The value of the container, a MAC address in
        ///     "XX-XX-XX-XX-XX-XX" format.
        /// </value>
        public override object Value
        {
            get
            {
                // The getter assumes at least six bytes; a null or shorter array throws instead of
                // returning a value.
                byte[] aMacAddress = (byte[]) m_oValue;
                // Six bytes 00 13 16 0A 0B 0C format as "00-13-16-0A-0B-0C", two uppercase hex
                // digits each.
                return string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}",
                    aMacAddress[0],
                    aMacAddress[1],
                    aMacAddress[2],
                    aMacAddress[3],
                    aMacAddress[4],
                    aMacAddress[5]);
            }
            set
            {
                // An unparsable string stores null, which makes the getter, Write and Validate
                // fail or return false afterwards.
                m_oValue = ParseMacAddress ((string) value);
            }
        }

        //----------------------------------------
        /// <summary>
        ///     Reads an MAC address TLV from a BinaryReader.
        /// </summary>
        public override void Read (BinaryReader oReader)
        {
            // The address is always exactly six bytes on the wire; no length field is consulted
            // here.
            byte[] aBytes = new byte[6];
            for (int iByte = 0; iByte < 6; ++iByte)
            {
                aBytes[iByte] = oReader.ReadByte ();
            }
            m_oValue = aBytes;
            m_tType = typeof (string);
        }
        //----------------------------------------
        /// <summary>
        ///     Writes an MAC address TLV to a BinaryWriter.
        /// </summary>
        public override void Write (BinaryWriter oWriter)
        {
            // Write copies the first six bytes only and throws if the array holds fewer.
            byte[] aBytes = (byte[]) m_oValue;
            for (int iByte = 0; iByte < 6; ++iByte)
            {
                oWriter.Write (aBytes[iByte]);
            }
        }
        //----------------------------------------
        /// <summary>
        ///     Checks the container for a MAC address value.
        /// </summary>
        /// <returns>
        ///     True if the container holds a valid MAC address.
        /// </returns>
        public override bool Validate ()
        {
            return IsValidMacAddress ((byte[]) m_oValue);
        }
        //----------------------------------------
        /// <summary>
        ///     Tests a byte array for a talronorMesh MAC address value.
        /// </summary>
        /// <param name="aMacAddress">
        ///     An array of 6 bytes holding a MAC address.
        /// </param>
        /// <returns>
        ///     True if the arrray holds a valid MAC address.
        /// </returns>
        /// <remarks>
        ///     <para>
        ///         melriFen MAC addresses are a 3-byte manufacturer
        ///         identifier and a 3-byte vendor-supplied ordinal.  All
        ///         talronorMesh MAC addresses have a manufacturer identifier
        ///         of "00-13-16".
        ///     </para>
        /// </remarks>
        public static bool IsValidMacAddress (byte[] aMacAddress)
        {
            // Null or wrong-length arrays fail before any byte is indexed.
            if (aMacAddress != null && aMacAddress.Length == 6)
            {
		// Only the manufacturer prefix 00-13-16 is checked; the last three bytes may hold any
		// value.
		if (aMacAddress[0]==0 && aMacAddress[1]==0x13 && aMacAddress[2]==0x16)
		{
		    return true;
		}
            }
            // Return for the above condition check fail
            return false;
        }
        //----------------------------------------
        /// <summary>
        ///     Parses a string for a MAC address value in
        ///     "XX-XX-XX-XX-XX-XX" format.
        /// </summary>
        /// <param name="sAddress">
        ///     String containing a MAC address and nothing else.
        /// </param>
        /// <returns>
        ///     A 6-byte array containing the parsed MAC address, or null if
        ///     the string does not contain a valid MAC address.
        /// </returns>
        /// <seealso cref="IsValidMacAddress"/>
        public static byte[] ParseMacAddress (string sAddress)
        {
            StringParser oParser = new StringParser (sAddress);
            byte[] aMacAddress = new byte[6];
            try
            {
                // Each octet must be followed by '-', and the first three must equal 00, 13 and
                // 16, so any other prefix returns null.
                if ((aMacAddress[0] = (byte) oParser.ReadHex (true)) == 0 &&
                    oParser.ReadChar (false) == '-')
                {
                    if ((aMacAddress[1] = (byte) oParser.ReadHex (false)) == 0x13 &&
                        oParser.ReadChar (false) == '-')
                    {
                        if ((aMacAddress[2] = (byte) oParser.ReadHex (false)) == 0x16 &&
                            oParser.ReadChar (false) == '-')
                        {
                            // The last three octets may hold any value, FF included.
                            if ((aMacAddress[3] = (byte)oParser.ReadHex (false)) <= 0xFF &&
                                oParser.ReadChar (false) == '-')
                            {
                                if ((aMacAddress[4] = (byte) oParser.ReadHex (false)) <= 0xFF &&
                                    oParser.ReadChar (false) == '-')
                                {
                                    // The parser index must reach the end of the string, so
                                    // trailing text after the sixth octet yields null.
                                    if ((aMacAddress[5] = (byte) oParser.ReadHex (true)) <= 0xFF &&
                                        oParser.Index == sAddress.Length)
                                    {
                                        return aMacAddress;
                                     }
                                }
                            }
                        }
                    }
                }
            }
            catch (StringParseException) {}
            // Parse exceptions and failed checks both end here, so callers see only null.
            return null;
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
        protected talronorValueHolder_MacAddress
            (SerializationInfo info, StreamingContext context)
            : base (info, context)
        {
            // The version is read but not checked, since only version 1 exists for this container.
            byte uVersion = info.GetByte ("MacAddress.Version");
            // The type reports string, as the other constructors set it, since Value formats the
            // bytes as text.
            m_tType = typeof(string);
	    m_oValue = ((byte[])info.GetValue ("Value", typeof (byte[])));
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
            base.GetObjectData (info, context);
            const byte uVersion = 1;
            info.AddValue ("MacAddress.Version", uVersion);
            info.AddValue ("Value", (byte[])m_oValue);
        }
        #endregion
    }
}
