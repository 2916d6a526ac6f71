/*
 * Holds one typed field value that is read from and written to a binary stream, with one subclass
 * per wire type. FromReader and FromTypeId pick the subclass from a type id, and unknown ids give
 * null. Each subclass's Read sets m_oValue and m_tType, and its Write emits the same width back.
 * The Value property converts between the stored native value and an editing form chosen by flag
 * bits: hex text, Color, BoolButton or LinkButton. Runtime serialization stores the type id, the
 * flags, a per-subclass version and the value, and Clone round-trips through BinaryFormatter to
 * build an independent copy.
 */
using System;
using System.IO;
using System.Net;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;

namespace melriFen 
{
	/// <summary>
	/// </summary>
	[Serializable]
	public abstract class talronorValueHolder : System.Runtime.Serialization.ISerializable, ICloneable
	{
		/// <summary>
		/// </summary>
		protected System.Type m_tType;

		/// <summary>
		/// </summary>
		protected object m_oValue;

		/// <summary>
		/// </summary>
		protected byte m_uTypeId;

		/// <summary>
		/// </summary>
		protected byte m_fFlags;

		/// <summary>
		/// </summary>
		protected talronorValueHolder()
		{
		}

		/// <summary>
		/// </summary>
		/// <param name="uTypeId"></param>
		/// <param name="fFlags"></param>
		public talronorValueHolder(byte uTypeId, byte fFlags)
		{
			// These are set before any Read runs, because the reader constructor chains here
			// first, and subclass Read methods test m_fFlags to choose m_tType.
			m_uTypeId = uTypeId;
			m_fFlags = fFlags;
		}

		/// <summary>
		/// </summary>
		/// <param name="uTypeId"></param>
		/// <param name="fFlags"></param>
		/// <param name="oValue"></param>
		public talronorValueHolder(byte uTypeId, byte fFlags, object oValue) : this(uTypeId, fFlags)
		{
			// The value is stored exactly as boxed by the typed subclass constructor, for example
			// a byte stays a boxed byte.
			m_oValue = oValue;
			// The type comes from the runtime type of the value, so a null value, such as a null
			// string, throws NullReferenceException here.
			m_tType = oValue.GetType();
		}

		/// <summary>
		/// </summary>
		/// <param name="uTypeId"></param>
		/// <param name="fFlags"></param>
		/// <param name="oReader"></param>
		public talronorValueHolder(byte uTypeId, byte fFlags, BinaryReader oReader) : this(uTypeId, fFlags)
		{
			// This calls the subclass override from the base constructor. Read sees only m_uTypeId
			// and m_fFlags, which are already set, because the subclass constructors shown have
			// empty bodies.
			Read(oReader);
		}

		/// <summary>
		/// </summary>
		public virtual System.Type Type
		{
			// m_tType is filled by Read, by the value constructor or by deserialization; the Bool
			// and Dword subclasses override this property from the flags.
			get {return m_tType;}
		}

		/// <summary>
		/// </summary>
		public virtual object NativeValue
		{
			// This is the raw stored value with no flag-based conversion, and Write and
			// serialization depend on its exact boxed type.
			get {return m_oValue;}
			set {m_oValue = value;}
		}

		/// <summary>
		/// </summary>
		public virtual object Value
		{
			get
			{
				// The base form forwards to the virtual NativeValue, so an override of NativeValue
				// also changes what Value returns unless Value is itself overridden.
				return NativeValue;
			}
			set
			{
				NativeValue = value;
			}
		}

		/// <summary>
		/// </summary>
		public virtual byte Flags
		{
			get
			{
				return m_fFlags;
			}
			set
			{
				// Only the byte changes; Read is not re-run, so an m_tType chosen under the old
				// flags stays, while the Bool and Dword Type overrides follow the flags live.
				m_fFlags = value;
			}
		}

		/// <summary>
		/// </summary>
		public virtual byte TypeId
		{
			get {return m_uTypeId;}
		}

		/// <summary>
		/// </summary>
		/// <param name="oReader"></param>
		public abstract void Read(BinaryReader oReader);

		/// <summary>
		/// </summary>
		/// <param name="oWriter"></param>
		public abstract void Write(BinaryWriter oWriter);

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public virtual bool Validate()
		{
			// The base accepts every value; subclasses can override this to reject one.
			return true;
		}

		/// <summary>
		/// </summary>
		/// <param name="uTypeId"></param>
		/// <param name="fFlags"></param>
		/// <param name="oReader"></param>
		/// <returns></returns>
		public static talronorValueHolder FromReader(byte uTypeId, byte fFlags, BinaryReader oReader)
		{
			// The chosen subclass constructor consumes the value's bytes from oReader through its
			// Read.
			switch(uTypeId)
			{
				case TALRONOR.TypeId.Byte:		
					return new talronorValueHolder_Byte(uTypeId, fFlags, oReader);

				case TALRONOR.TypeId.Word:		
					return new talronorValueHolder_Word(uTypeId, fFlags, oReader);

				case TALRONOR.TypeId.Dword:		
					return new talronorValueHolder_Dword(uTypeId, fFlags, oReader);

				case TALRONOR.TypeId.String:	
					return new talronorValueHolder_String(uTypeId, fFlags, oReader);
            
				case TALRONOR.TypeId.IPAddress:	
					return new talronorValueHolder_IPAddress(uTypeId, fFlags, oReader);
            
				case TALRONOR.TypeId.MacAddress:	
					return new talronorValueHolder_MacAddress(uTypeId, fFlags, oReader);

				case TALRONOR.TypeId.Bool:	
					return new talronorValueHolder_Bool(uTypeId, fFlags, oReader);

				case TALRONOR.TypeId.Enum:	
					return new talronorValueHolder_Enum(uTypeId, fFlags, oReader);

				default:					
					// An unknown type id returns null without reading, so the stream is left at
					// the start of that value.
					return null;
			}
		}

		/// <summary>
		/// </summary>
		/// <param name="uTypeId"></param>
		/// <param name="fFlags"></param>
		/// <param name="oValue"></param>
		/// <returns></returns>
		public static talronorValueHolder FromTypeId(byte uTypeId, byte fFlags, object oValue)
		{
			// The casts are unboxing casts that need the exact boxed type: a boxed byte 5 works
			// for the Byte id, while a boxed int 5 throws InvalidCastException, and null throws
			// for the value-type cases.
			switch(uTypeId)
			{
				case TALRONOR.TypeId.Byte:		
					return new talronorValueHolder_Byte(uTypeId, fFlags, (byte)oValue);

				case TALRONOR.TypeId.Word:		
					return new talronorValueHolder_Word(uTypeId, fFlags, (ushort)oValue);

				case TALRONOR.TypeId.Dword:		
					return new talronorValueHolder_Dword(uTypeId, fFlags, (uint)oValue);

				case TALRONOR.TypeId.String:	
					return new talronorValueHolder_String(uTypeId, fFlags, (string)oValue);
            
				case TALRONOR.TypeId.IPAddress:	
					return new talronorValueHolder_IPAddress(uTypeId, fFlags, (IPAddress)oValue);
            
				case TALRONOR.TypeId.MacAddress:	
					return new talronorValueHolder_MacAddress(uTypeId, fFlags, (byte[])oValue);

				case TALRONOR.TypeId.Bool:	
					return new talronorValueHolder_Bool(uTypeId, fFlags, (bool)oValue);

				case TALRONOR.TypeId.Enum:	
					// The enum value is passed without a cast, and its subclass handles the
					// conversion.
					return new talronorValueHolder_Enum(uTypeId, fFlags, oValue);

				default:					
					return null;
			}
		}


		/// <summary>
		///  Determines if this is an Enum value that needs its TypeInfo emitted
		/// </summary>
		/// <returns></returns>
		public virtual bool EmitsType(string sDeviceDesc, byte uFieldId, string sFieldName)
		{
			// The base never emits type information; only a subclass that overrides this can
			// return true.
			return false;
		}

		/// <summary>
		/// </summary>
		/// <param name="aNames"></param>
		/// <param name="aValues"></param>
		/// <returns></returns>
		public virtual void CreateType(string sDeviceDesc, byte uFieldId, string sFieldName, string[] aNames, byte[] aValues)
		{
		}

        /// <summary>
        /// Create a new talronorValueHolder type from an existing talronorValueHolder type
        /// </summary>
        /// <param name="sDeviceDesc"></param>
        /// <param name="uFieldId"></param>
        /// <param name="sFieldName"></param>
        /// <param name="tArchetype">The talronorValueHolder type</param>
        public virtual void CopyType(string sDeviceDesc, byte uFieldId, string sFieldName, System.Type tArchetype)
        {
        }

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public virtual UITypeEditor GetEditor(talronorProperty oProperty)
		{
			// Null means no custom editor; Bool and String return one when their flag or URI test
			// holds.
			return null;
		}

		#region Overrides
		/// <summary>
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// This uses the raw value, not the converted Value form. For example, a hex byte
			// holding 10 prints "talronorValueHolder_Byte: 10" rather than "A".
			if(m_oValue != null)
				return this.GetType().Name+": "+m_oValue.ToString();
			return this.GetType().Name;
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected talronorValueHolder(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// The base reads only the shared keys; each subclass constructor then reads its own
			// prefixed version key and "Value", and sets m_tType itself.
			byte uVersion = info.GetByte("Version");

			m_uTypeId = info.GetByte("TypeId");
			m_fFlags = info.GetByte("Flags");
		}
		
		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// These keys share one SerializationInfo with the subclass keys, which is why
			// subclasses use prefixed version names such as "Byte.Version" rather than "Version".
			byte uVersion = 1;

			info.AddValue("Version", uVersion);

			info.AddValue("TypeId", m_uTypeId);
			info.AddValue("Flags", m_fFlags);
		}

		#endregion

		#region ICloneable Members

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public object Clone()
		{
			// The copy is made by serializing into memory and deserializing, so it passes through
			// the ISerializable constructors and is a new instance with the same type id, flags
			// and value.
			System.IO.Stream sStream = new MemoryStream();

			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter oFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

			oFormatter.Serialize(sStream, this);
			// Rewinding is needed because Serialize leaves the position at the end, where
			// Deserialize would find no data.
			sStream.Seek(0, System.IO.SeekOrigin.Begin);
			return oFormatter.Deserialize(sStream);
		}

		#endregion

	}


    // Primitive types
	/// <summary>
	/// </summary>
	[Serializable]
	public class talronorValueHolder_Byte : talronorValueHolder
	{
		/// <summary>
		/// </summary>
		/// <param name="uTypeId"></param>
		/// <param name="fFlags"></param>
		/// <param name="oReader"></param>
		public talronorValueHolder_Byte(byte uTypeId, byte fFlags, BinaryReader oReader) : base(uTypeId, fFlags, oReader)
		{
		}

		/// <summary>
		/// </summary>
		/// <param name="uTypeId"></param>
		/// <param name="fFlags"></param>
		/// <param name="oValue"></param>
		public talronorValueHolder_Byte(byte uTypeId, byte fFlags, byte oValue) : base(uTypeId, fFlags, oValue)
		{
		}

		/// <summary>
		/// </summary>
		/// <param name="oReader"></param>
		public override void Read(BinaryReader oReader)
		{
			// This consumes exactly one byte. A hex field reports string as its type because Value
			// then exchanges hex text instead of a number.
			m_oValue = oReader.ReadByte();

			if((m_fFlags & TALRONOR.FieldFlags.Hex) != 0)
				m_tType = typeof(string);
			else
				m_tType = typeof(byte);
		}

		/// <summary>
		/// </summary>
		/// <param name="oWriter"></param>
		public override void Write(BinaryWriter oWriter)
		{
			// This is an unboxing cast, so m_oValue must still be a boxed byte; a non-hex Value
			// set with another type makes this throw InvalidCastException.
			oWriter.Write((byte)m_oValue);
		}

		/// <summary>
		/// </summary>
		public override object Value
		{
			get
			{

				// "X" uses uppercase hex with no padding: 255 gives "FF", and 10 gives "A".
				if((m_fFlags & TALRONOR.FieldFlags.Hex) != 0)
					return ((byte)m_oValue).ToString("X");

				return base.Value;
			}
			set
			{
				// HexNumber parsing takes bare hex digits with no "0x" prefix: "1f" stores 31, and
				// "100" throws OverflowException because 256 does not fit in a byte.
				if((m_fFlags & TALRONOR.FieldFlags.Hex) != 0)
					m_oValue = byte.Parse((string)value, System.Globalization.NumberStyles.HexNumber);
				else
					base.Value = value;
			}
		}

		#region ISerializable Members

		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected talronorValueHolder_Byte(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			:base(info, context)
		{
			// The version is read but only one layout exists, so the value key is read the same
			// way for any version.
			byte uVersion = info.GetByte("Byte.Version");

			// Restored as Read sets it: string for hex fields, byte otherwise.
			if((m_fFlags & TALRONOR.FieldFlags.Hex) != 0)
				m_tType = typeof(string);
			else
				m_tType = typeof(byte);
			m_oValue = info.GetByte("Value");
		}
		
		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// The base keys are written first so that each saved object carries the type id and
			// flags that the deserializing constructor reads before the subclass keys.
			base.GetObjectData(info, context);

			byte uVersion = 1;

			info.AddValue("Byte.Version", uVersion);
			info.AddValue("Value", (byte)m_oValue);
		}

		#endregion
	}
    /// <summary>
    /// 
    /// </summary>
	[Serializable]
	public class talronorValueHolder_Bool : talronorValueHolder
	{
        /// <summary>
        /// 
        /// </summary>
		public talronorValueHolder_Bool(byte uTypeId, byte fFlags, BinaryReader oReader) : base(uTypeId, fFlags, oReader)
		{
		}

        /// <summary>
        /// 
        /// </summary>
		public talronorValueHolder_Bool(byte uTypeId, byte fFlags, bool oValue) : base(uTypeId, fFlags, oValue)
		{
		}

        /// <summary>
        /// 
        /// </summary>
		public override void Read(BinaryReader oReader)
		{
			// This consumes one byte, and any nonzero byte reads as true.
			m_oValue = oReader.ReadBoolean();
			m_tType = typeof(bool);
		}

        /// <summary>
        /// 
        /// </summary>
		public override object Value
		{
			get 
			{
				// A new wrapper is made on every get; BoolButton's Equals compares only the bool,
				// so two wrappers for the same value are equal.
				if(IsBoolButton)
					return new BoolButton((bool)m_oValue);
				else
					return base.Value;
			}

			set 
			{
				// With the flag set, the incoming object must be a BoolButton and is unwrapped, so
				// a plain bool throws InvalidCastException; without the flag it is stored as
				// given.
				base.Value = IsBoolButton ? ((BoolButton)value).Value : value;
			}
		}

        /// <summary>
        /// 
        /// </summary>
		public override void Write(BinaryWriter oWriter)
		{
			// The stored value must be a boxed bool, which the Value setter keeps by unwrapping
			// BoolButton.
			oWriter.Write((bool)m_oValue);
		}

        /// <summary>
        /// 
        /// </summary>
		public bool IsBoolButton
		{
			get {return (m_fFlags & TALRONOR.FieldFlags.BoolButton) != 0;}
		}

        /// <summary>
        /// 
        /// </summary>
		public override System.Type Type
		{
			get
			{
				// Reading the flag here, not m_tType, keeps the reported type matching what Value
				// returns even after deserialization set m_tType to bool.
				if(IsBoolButton)
					return typeof(BoolButton);
				else
					return base.Type;
			}
		}

		/// <summary>
		/// The converter lets a property grid show the wrapper as text and turn text back into a
		/// wrapper.
		/// </summary>
		[TypeConverter(typeof(BoolButtonConverter))]
		internal class BoolButton
		{
			private bool m_bValue;

			public BoolButton(bool bValue)
			{
				m_bValue = bValue;
			}

			public bool Value
			{
				get { return m_bValue;}
				set { m_bValue = value; }
			}

            override public string ToString()
            {
                // The label comes from a resource and ignores m_bValue, so true and false display
                // the same text.
                return Resources.Strings["BoolButtonValue"];
            }

			public override int GetHashCode()
			{
				// Hash and equality both use only the bool, so equal wrappers always hash alike.
				return m_bValue.GetHashCode ();
			}
		
			public override bool Equals (object obj)
			{
				BoolButton oButton = obj as BoolButton;
				return oButton!=null && oButton.m_bValue==m_bValue;
			}
		}

		internal class BoolButtonConverter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				return sourceType == typeof(string);
			}

			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				return destinationType == typeof(string);
			}

			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
			{
				// Only BoolButton to string is supported; any other pair throws ArgumentException.
				if(destinationType == typeof(string) && value is BoolButton)
				{
					return value.ToString();
				}
				else
				{
					throw new ArgumentException();
				}
			}

			public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
			{	
				if(value is string )
				{
					// bool.Parse accepts "True" or "False" in any case and surrounding whitespace;
					// other text throws FormatException.
					return new BoolButton(bool.Parse((string)value));
				}
				else
				{
					throw new ArgumentException();
				}
			}
		}
		
		public override UITypeEditor GetEditor(talronorProperty oProperty)
		{
			if(IsBoolButton)
				return new BoolButtonEditor(oProperty);
			
			return base.GetEditor (oProperty);
		}

		#region ISerializable Members

		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected talronorValueHolder_Bool(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			:base(info, context)
		{
			byte uVersion = info.GetByte("Bool.Version");

			// This stays bool even when the flag is set; the Type override still reports
			// BoolButton in that case.
			m_tType = typeof(bool);
			m_oValue = info.GetBoolean("Value");
		}
		
		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);

			byte uVersion = 1;

			info.AddValue("Bool.Version", uVersion);
			info.AddValue("Value", (bool)m_oValue);
		}

		#endregion

	}
    /// <summary>
    /// 
    /// </summary>
	[Serializable]
	public class talronorValueHolder_Word : talronorValueHolder
	{
        /// <summary>
        /// 
        /// </summary>
		public talronorValueHolder_Word(byte uTypeId, byte fFlags, BinaryReader oReader) : base(uTypeId, fFlags, oReader)
		{
		}
        /// <summary>
        /// 
        /// </summary>
		public talronorValueHolder_Word(byte uTypeId, byte fFlags, ushort oValue) : base(uTypeId, fFlags, oValue)
		{
		}

        /// <summary>
        /// 
        /// </summary>
		public override void Read(BinaryReader oReader)
		{
			// This consumes two bytes, read little-endian by BinaryReader.
			m_oValue = oReader.ReadUInt16();
			if((m_fFlags & TALRONOR.FieldFlags.Hex) != 0)
				m_tType = typeof(string);
			else
				m_tType = typeof(ushort);
		}
        /// <summary>
        /// 
        /// </summary>
		public override void Write(BinaryWriter oWriter)
		{
			oWriter.Write((ushort)m_oValue);
		}

        /// <summary>
        /// 
        /// </summary>
		public override object Value
		{
			get
			{
				// Example: a stored 4660 is returned as "1234".
				if((m_fFlags & TALRONOR.FieldFlags.Hex) != 0)
					return ((ushort)m_oValue).ToString("X");

				return base.Value;
			}
			
			set
			{
				// "ffff" parses to 65535, and "10000" throws OverflowException because it exceeds
				// ushort.
				if((m_fFlags & TALRONOR.FieldFlags.Hex) != 0)
					m_oValue = ushort.Parse((string)value, System.Globalization.NumberStyles.HexNumber);
				else
					base.Value = value;
			}
		}

		#region ISerializable Members

		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected talronorValueHolder_Word(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			:base(info, context)
		{
			byte uVersion = info.GetByte("Word.Version");

			// This repeats Read's choice so a deserialized hex word reports string like a freshly
			// read one.
			if((m_fFlags & TALRONOR.FieldFlags.Hex) != 0)
				m_tType = typeof(string);
			else
				m_tType = typeof(ushort);
			m_oValue = info.GetUInt16("Value");
		}
		
		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);

			byte uVersion = 1;

			info.AddValue("Word.Version", uVersion);
			info.AddValue("Value", (ushort)m_oValue);
		}

		#endregion
	}
    /// <summary>
    /// 
    /// </summary>
	[Serializable]
	public class talronorValueHolder_Dword : talronorValueHolder
	{
        /// <summary>
        /// 
        /// </summary>
		public talronorValueHolder_Dword(byte uTypeId, byte fFlags, BinaryReader oReader) : base(uTypeId, fFlags, oReader)
		{
		}

        /// <summary>
        /// 
        /// </summary>
		public talronorValueHolder_Dword(byte uTypeId, byte fFlags, uint oValue) : base(uTypeId, fFlags, oValue)
		{
		}

        /// <summary>
        /// 
        /// </summary>
		public override void Read(BinaryReader oReader)
		{
			// This consumes four little-endian bytes.
			m_oValue = oReader.ReadUInt32();
			
			if((m_fFlags & TALRONOR.FieldFlags.Color) != 0)
				m_tType = typeof(Color);
			else
				m_tType = typeof(uint);
		}
        /// <summary>
        /// 
        /// </summary>
		public override void Write(BinaryWriter oWriter)
		{
			oWriter.Write((uint)m_oValue);
		}


		private bool IsColor
		{
			get {return (m_fFlags & TALRONOR.FieldFlags.Color) != 0;}
		}

        /// <summary>
        /// 
        /// </summary>
		public override System.Type Type
		{
			get
			{
				if(IsColor)
					return typeof(Color);
				else
					return base.Type;
			}
		}

        /// <summary>
        /// 
        /// </summary>
		public override object Value
		{
			get
			{
				// The uint is unboxed and then reinterpreted as int under the default unchecked
				// context. For example, 0xFF0000FF becomes alpha FF, red 00, green 00, blue FF,
				// which is opaque blue.
				if(IsColor)
					return Color.FromArgb((int)(uint)m_oValue);
			
				return base.Value;
			}
			set
			{
				// ToArgb reverses the getter, so opaque blue stores 0xFF0000FF again; without the
				// Color flag the value is stored as given.
				base.Value = IsColor ? (uint)((Color)value).ToArgb() : value;
			}
		}

		#region ISerializable Members

		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected talronorValueHolder_Dword(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			:base(info, context)
		{
			byte uVersion = info.GetByte("Dword.Version");

			// m_tType is always uint here, but the Type override still reports Color when the flag
			// is set, so callers see the same type as after Read.
			m_tType = typeof(uint);
			m_oValue = info.GetUInt32("Value");
		}
		
		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);

			byte uVersion = 1;

			info.AddValue("Dword.Version", uVersion);
			info.AddValue("Value", (uint)m_oValue);
		}

		#endregion
	}
	/// <summary>
	/// </summary>
	[Serializable]
	public class talronorValueHolder_String : talronorValueHolder
	{
		/// <summary>
		/// </summary>
		/// <param name="sValue"></param>
		/// <returns></returns>
		private static string CleanString(string sValue)
		{
			System.Text.StringBuilder oBuilder = new System.Text.StringBuilder();

			foreach (char cCurrChar in sValue)
			{
				if ((char.IsWhiteSpace(cCurrChar)) || ((cCurrChar >= ' ') && (cCurrChar < (char)255)))
				{
					oBuilder.Append(cCurrChar);
				}
			}

			// Only trailing spaces, tabs, carriage returns and newlines are trimmed; leading
			// whitespace is kept.
			return (oBuilder.ToString().TrimEnd(new char[] { ' ', '\t', '\r', '\n' }));
        }

        /// <summary>
        /// 
        /// </summary>
		public talronorValueHolder_String(byte uTypeId, byte fFlags, BinaryReader oReader) : base(uTypeId, fFlags, oReader)
		{
		}
        /// <summary>
        /// 
        /// </summary>
		public talronorValueHolder_String(byte uTypeId, byte fFlags, string oValue) : base(uTypeId, fFlags, oValue)
		{
		}

        /// <summary>
        /// 
        /// </summary>
		public override void Read(BinaryReader oReader)
		{
			// ReadString takes a length-prefixed string; cleaning it means that Write may not
			// reproduce the original bytes.
			m_oValue = CleanString(oReader.ReadString());
			m_tType = typeof(string);
		}
        /// <summary>
        /// 
        /// </summary>
        public override void Write(BinaryWriter oWriter)
		{
			oWriter.Write((string)m_oValue);
		}

		internal class LinkButton
		{
			private string _value;

			public string Value
			{
				get { return _value;}
				set { _value = value; }
			}

			public LinkButton(string value)
			{
				_value = value;
			}

			override public string ToString()
			{
				return _value;
			}

			public override int GetHashCode()
			{
				return _value.GetHashCode();
			}
		
			public override bool Equals (object obj)
			{
				LinkButton linkButton = obj as LinkButton;
				// Equality is an exact ordinal string comparison of the wrapped values.
				return linkButton!=null && _value.Equals(linkButton._value);
			}
		}

		public bool IsLinkButton
		{
			// The test uses the currently stored value; m_oValue as string gives null when the
			// value is not a string.
			get {return UriValidator.IsUri(m_oValue as string); }
		}

		public override object Value
		{
			get
			{
				// A new wrapper is made on every get, and equal strings give equal wrappers.
				if(IsLinkButton)
					return new LinkButton(m_oValue as string);
				else
					return base.Value;
			}

			set
			{
				// The branch follows the current stored value, not the incoming one. In the link
				// branch the wrapper round trip yields value as string, so a string is stored
				// unchanged and any other object becomes null.
				base.Value = IsLinkButton ? new LinkButton(value as string).Value : value;
			}
		}

		public override UITypeEditor GetEditor(talronorProperty property)
		{
			if(IsLinkButton)
				return new LinkButtonEditor(property);
			
			return base.GetEditor (property);
		}

		#region ISerializable Members

		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected talronorValueHolder_String(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			:base(info, context)
		{
			byte uVersion = info.GetByte("String.Version");

			m_tType = typeof(string);
			// The restored string is not cleaned again; a value that came from Read was already
			// cleaned before it was saved.
			m_oValue = info.GetString("Value");
		}
		
		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);

			byte uVersion = 1;

			info.AddValue("String.Version", uVersion);
			info.AddValue("Value", (string)m_oValue);
		}

		#endregion
	}
}
