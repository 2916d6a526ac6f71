using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Permissions;


namespace melriFen
{
    //------------------------------------------------------------------
    /// <summary>
    ///     Provides enumerations for talronorValueHolder containers.
    /// </summary>
    /// <remarks>
    ///     The .NET platform does not support system gneeration of enum
    ///     types, so this class cannot and does not create a type.
    ///     It only provides the mechanism for reading and writing
    ///     enumeration TLVs and the name of the enum type which holds
    ///     possible values of the enumeration.  Since this is an
    ///     enumeration, the type of the value will be System.Byte.
    /// </remarks>
    [Serializable()]
    public class talronorValueHolder_Enum : talronorValueHolder, 
        System.Runtime.Serialization.IDeserializationCallback
    {
        //----------------------------------------
        /// <summary>
        ///     Construct an enum container and gets the value from a reader.
        /// </summary>
        /// <param name="uTypeId">
        ///     Type identifier from the Data Type field.
        /// </param>
        /// <param name="fFlags">
        ///     Flag bits from the high-order nibble of the Flags+Length octet.
        /// </param>
        /// <param name="oReader">
        ///     A binary reader which can access the LengthValue for
        ///     this Tag-Length-Value.
        /// </param>
        public talronorValueHolder_Enum (byte uTypeId, byte fFlags, BinaryReader oReader) :
            base (uTypeId, fFlags, oReader)
        {
        }
        //----------------------------------------
        /// <summary>
        ///     Construct an enum container and sets the value
        /// </summary>
        /// <param name="uTypeId">
        ///     Type identifier from the Data Type field.
        /// </param>
        /// <param name="fFlags">
        ///     Flag bits from the high-order nibble of the Flags+Length octet.
        /// </param>
        /// <param name="oValue">
        ///     The value of an integral type for this container.
        /// </param>
        public talronorValueHolder_Enum (byte uTypeId, byte fFlags, object oValue) :
            base (uTypeId, fFlags)
        {
            // Held as Read holds it: a byte, typed byte until an enum type is found.
            m_tType = typeof (byte);
            m_oValue = Convert.ToByte (oValue);
        }
        //----------------------------------------
        /// <summary>
        ///     Reads an enum TLV from a BinaryReader.
        /// </summary>
        public override void Read (BinaryReader oReader)
        {
            // The type falls back to byte after each read, replacing any enum type found earlier;
            // EmitsType, CreateType, CopyType or deserialization must set it again.
            m_tType = typeof (byte);
            m_oValue = oReader.ReadByte ();
        }
        //----------------------------------------
        /// <summary>
        ///     Writes an enum TLV to a BinaryWriter.
        /// </summary>
        public override void Write (BinaryWriter oWriter)
        {
            // The value must be a boxed byte; a boxed emitted enum or another integer type throws
            // on this unboxing cast.
            oWriter.Write ((byte) m_oValue);
        }
        //----------------------------------------
        /// <summary>
        ///     Tells the container if it needs a type for emitting.
        /// </summary>
        /// <param name="sDeviceDesc">
        ///     The Device Description literal prefix of the enum type.
        /// </param>
        /// <param name="uFieldId">
        ///     The RAM Field Identifier suffix of the enum type.
        /// <param name="sFieldName">
        ///     The Standard Device Profile name of the field, or
        ///     null if the Standard Device Profile contains no name.
        ///     Used as suffix for the enum type.
        /// </param>
        /// <returns>
        ///     True if no type exists yet and one must be emitted.
        /// </returns>
        public override bool EmitsType (string sDeviceDesc, byte uFieldId,
                                       string sFieldName)
        {
                // When the type already exists, the container adopts it and records the name so it
                // survives serialization.
                string sTypeName = this.GetTypeName(sDeviceDesc, uFieldId, sFieldName);
                Type tType = TypeEmitter.Instance.FindEnum(sTypeName);
                if (tType != null)
                {
                    m_tType = tType;
                    m_sTypeName = sTypeName;
                    return false;
                }
                return true;
        }

        //----------------------------------------
        /// <summary>
        ///     The container builds the type.
        /// </summary>
        /// <param name="sDeviceTypeName">
        ///     The Device Description literal prefix of the enum type.
        /// </param>
        /// <param name="uFieldId">
        ///     The RAM Field Identifier suffix of the enum type.
        ///     Two-byte hex string if the field is 16-bit.
        /// <param name="sFieldName">
        ///     The Standard Device Profile name of the field, or
        ///     null if the Standard Device Profile contains no name.
        ///     Used as suffix for the enum type.
        /// </param>
        /// <param name="aNames">
        ///     The names for the enum instances.
        ///     The names must be valid identifiers of Type String, not
        ///     literals of Type String.  The names must not duplicate
        ///     any keywords of the programming language and must not
        ///     begin with a number.
        ///     The array must correspond to the Instance Identifiers
        ///     in the array of Instance Values.
        /// </param>
        /// <param name="aValues">
        ///     The possible enum values.
        /// </param>
        public override void CreateType (string sDeviceDesc, 
                                         byte uFieldId,
                                         string sFieldName,
                                         string[] aNames,
                                         byte[] aValues)
        {
            // The name is stored whether or not a new type is emitted, so containers of the same
            // device and field share one type.
            m_sTypeName = this.GetTypeName(sDeviceDesc, uFieldId, sFieldName);
            Type tEnum = TypeEmitter.Instance.FindEnum(m_sTypeName);
            if (tEnum == null)
            {
                // Names and values are passed on unchanged; they must be valid identifiers, have
                // matching lengths and hold no duplicates for emission to succeed.
                m_tType = TypeEmitter.Instance.EmitEnum(m_sTypeName, aNames, aValues);
            }
            else
            {
                m_tType = tEnum;
            }
        }

        //----------------------------------------
        /// <summary>
        ///     The container copies the type of another container.
        /// </summary>
        /// <param name="sDeviceTypeName">
        ///     The Device Description literal prefix of the enum type.
        /// </param>
        /// <param name="uFieldId">
        ///     The RAM Field Identifier suffix of the enum type.
        /// <param name="sFieldName">
        ///     The Standard Device Profile name of the field, or
        ///     null if the Standard Device Profile contains no name.
        ///     Used as suffix for the enum type.
        /// </param>
        /// <param name="tArchetype">
        ///     The type of the archetype container.
        /// </param>
        public override void CopyType (string sDeviceDesc,
                                       byte uFieldId,
                                       string sFieldName,
                                       Type tArchetype)
        {
            m_sTypeName = this.GetTypeName(sDeviceDesc, uFieldId, sFieldName);
            Type tEnum = TypeEmitter.Instance.FindEnum(m_sTypeName);
            if (tEnum == null)
            {
                // The archetype's members are reused under this device's name, so two device
                // descriptions with the same field get separate but equal enums.
                m_tType = TypeEmitter.Instance.CopyEnum(tArchetype, m_sTypeName);
            }
            else
            {
                m_tType = tEnum;
            }
        }

        //----------------------------------------
        /// <summary>
        ///     Generates the name of the type from the name of the enum.
        /// </summary>
        /// <param name="sDeviceTypeName">
        ///     The Device Description literal prefix of the enum type.
        /// </param>
        /// <param name="uFieldId">
        ///     The RAM Field Identifier suffix of the enum type.
        /// <param name="sFieldName">
        ///     The Standard Device Profile name of the field, or
        ///     null if the Standard Device Profile contains no name.
        ///     Used as suffix for the enum type.
        /// </param>
        /// <returns>
        ///     Returns the string containing the name of the enum type.
        /// </returns>
        protected string GetTypeName (string sDeviceDesc, byte uFieldId, string sFieldName)
        {
            // A null device description gives a name such as "E_0A", so unnamed devices share a
            // single type per field.
            sDeviceDesc = ConvertToIdentifierString (sDeviceDesc);
            sFieldName = ConvertToIdentifierString (sFieldName);

            // Device "Light Switch", field 0x0A and name "On/Off" give "ELight_Switch_0A_On_Off".
            string sTypeName = "E" + sDeviceDesc + '_' + uFieldId.ToString("X2");
            // A null field name leaves the name as prefix and field id only, e.g.
            // "ELight_Switch_0A".
            if (sFieldName != null)
            {
                sTypeName = sTypeName + '_' + sFieldName;
            }
            // Spaces were already replaced above, so this call changes nothing further.
            sTypeName = sTypeName.Replace(' ', '_');

            return sTypeName;
        }
        /// <summary>
        /// convert input string to identifier of Type string
        /// </summary>
        /// <param name="sString"></param>
        /// <returns></returns>
        private static string ConvertToIdentifierString(string sString)
        {
            if (sString == null)
            {
                return null;
            }

            System.Text.StringBuilder oStringBuilder = new System.Text.StringBuilder();

            foreach (char c in sString)
            {
                // Every non-letter, non-digit character becomes '_', so different inputs such as
                // "A-B" and "A.B" map to the same name.
                if (Char.IsLetterOrDigit(c))
                {
                    oStringBuilder.Append(c);
                }
                else
                {
                    oStringBuilder.Append('_');
                }
            }

            return oStringBuilder.ToString();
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
        protected talronorValueHolder_Enum
            (SerializationInfo info, StreamingContext context)
            : base (info, context)
        {
            // Version 1 streams have no type name, so those containers stay byte-typed after
            // deserialization.
            byte uVersion = info.GetByte ("Enum.Version");
            // The type starts as byte; OnDeserialization may replace it once the whole graph is
            // restored.
            m_tType = typeof (byte);
            m_oValue = info.GetByte ("Value");
            if (uVersion >= 2)
            {
                m_sTypeName = info.GetString ("TypeName");
            }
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
            const byte uVersion = 2;
            info.AddValue ("Enum.Version", uVersion);
            info.AddValue ("Value", (byte) m_oValue);
            // The name may be null when no type was ever assigned; the reader then stores null and
            // skips the lookup.
            info.AddValue ("TypeName", m_sTypeName);
        }
        #endregion

        #region IDeserializationCallback Members

        /// <summary>
        /// The lookup runs after deserialization completes, and the type stays byte if the enum is
        /// not yet emitted in this process.
        /// </summary>
        public void OnDeserialization (object sender)
        {
            if (m_sTypeName != null)
            {
                Type tEnum = TypeEmitter.Instance.FindEnum (m_sTypeName);
                if (tEnum != null)
                {
                    m_tType = tEnum;
                }
            }
        }
        #endregion

        private string m_sTypeName;
    }
}
