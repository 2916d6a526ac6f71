using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text;
using System.Collections;
using System.IO;
using melriFen;

using System.Security.Permissions;
using System.Collections.Specialized;

namespace melriFen
{
	/// <summary>
	/// An abstract representation of a text device property.  These are essentially
	/// name / value pairs.  The only hard names are the ones corresponding to the
	/// consts FIELD_ in talronorDevice.  Other names can be discovered on the text device
	/// themselves.  It is a collection of these devices which gets sent as part of
	/// a legacy device discovery response.
	/// </summary>
	[Serializable()]
	public class talronorProperty : PropertyDescriptor, ISerializable, ICloneable
	{

		/// <summary>
		/// A user defined new property type flag.
		/// </summary>
		public const byte FIELD_Custom = 128;

		/// <summary>
		/// A hard coded field id.  This is what category name/value pairs look
		/// like in the TLV structure.
		/// </summary>
		public const byte FIELD_Category = 255;

		/// <summary>
		/// A special field id used to convey debug messages from the firmware.
		/// These only occur top level.
		/// </summary>
		public const byte FIELD_Debug = 254;

		/// <summary>
		/// A special field, i.e. one which shouldn't appear in a searchresponse.
		/// </summary>
		public const byte FIELD_Virtual = 253;

		//	The (type) flags allow us to say that a particular property should be
		//	treated differently based upon this field (read only, internal, hex, etc.)

		/// <summary>
		/// Flag indicating the field is read only
		/// </summary>
		public const byte FIELD_FlagReadOnly = 0x01;

		/// <summary>
		/// Flag indicating the field should be displayed in hex.
		/// </summary>
		public const byte FIELD_FlagHex = 0x02;

		/// <summary>
		/// Flag indicating the field is internal
		/// </summary>
		public const byte FIELD_FlagInternal = 0x04;

		/// <summary>
		/// Flag indicating the field is a literal (non-settable)
		/// </summary>
		public const byte FIELD_FlagLiteral = 0x08;

		/// <summary>
		/// Flag indicating the field is a bool button
		/// </summary>
		public const byte FIELD_FlagButton = 0x10;

		/// <summary>
		/// Flag indicating the field is a group
		/// </summary>
		public const byte FIELD_FlagGroup = 0x20;

		/// <summary>
		/// Flag indicating the field is a child row
		/// </summary>
		public const byte FIELD_FlagChild = 0x40;

		//	The supported value types.

		/// <summary>
		/// A byte value
		/// </summary>
		public const byte DISCOVER_TypeByte = 0x01;

		/// <summary>
		/// A word value
		/// </summary>
		public const byte DISCOVER_TypeWord = 0x02;

		/// <summary>
		/// A dword value
		/// </summary>
		public const byte DISCOVER_TypeDword = 0x03;

		/// <summary>
		/// A string value
		/// </summary>
		public const byte DISCOVER_TypeString = 0x04;

		/// <summary>
		/// An IP Address value (32 bits in NETWORK byte order)
		/// </summary>
		public const byte DISCOVER_TypeIPAddress = 0x05;

		/// <summary>
		/// A MAC Address value
		/// </summary>
		public const byte DISCOVER_TypeMacAddress = 0x06;

		/// <summary>
		/// A boolean (true|false) value
		/// </summary>
		public const byte DISCOVER_TypeBool = 0x07;

		/// <summary>
		/// An enumerated value
		/// </summary>
		public const byte DISCOVER_TypeEnum = 0x08;

		/// <summary>
		/// Last field type
		/// </summary>
		public const byte DISCOVER_TypeLast = 0x09;

		/// <summary>
		/// A collection of hard-coded properties which should at least have
		/// string representations in the propertygrid view.
		/// </summary>
		public static readonly string[] WellKnownFields =
			new string[]
				{
					"(Unknown)",						//  0x00
					"Hardware ID",						//  0x01
					"Hardware Revision",				//  0x02
					"Software ID",						//  0x03
					"Controls",							//  0x04
					"Moniker",							//  0x05	//  VitalSigns: Unique identifying moniker
					"Software Version",					//  0x06
					"Mac Address",						//  0x07    //  DataLink
					"IP Address",						//  0x08    //  Network Layer
					"IP Mask",							//  0x09    //  Network Layer
					"ID",								//  0x0a	//  VitalSigns: Simple unique identifying number
					"Options",							//  0x0b
					"Location",							//  0x0c	//  VitalSigns: Physical location on network
					"Comment",							//  0x0d	//  VitalSigns: General purpose comment
					"Network Name",						//  0x0e
					"Dhcp Address",						//  0x0f
					"Dns 1",							//  0x10
					"Dns 2",							//  0x11
					"Gateway"							//  0x12
				};

		/// <summary>
		/// A collection of hard-coded properties which are search attributes.
		/// </summary>
		public static readonly string[] 
			SearchFields =
				{
					"Moniker",							//  0x05	//  VitalSigns: Unique identifying moniker
					"ID",								//  0x0a	//  VitalSigns: Simple unique identifying number
					"Location",							//  0x0c	//  VitalSigns: Physical location on network
					"Comment",							//  0x0d	//  VitalSigns: General purpose comment
					"Dhcp Address",						//  0x0f
					"Network Name",						//  0x0e
					"Server 1",							//  N/A
					"Server 2",							//  N/A
					"Server 3",							//  N/A
					"Server 4",							//  N/A
					"Detection State"					//	N/A (talronorDevice only)
				};

		public static readonly string[] WellKnownCategories =
			new string[]
				{
					"(Unknown)",
					"Device",
					"Network",
					"Misc",
					"Application",
					"Status"
				};

		public static readonly StringDictionary WellKnownFieldNames;

		static talronorProperty()
		{
			WellKnownFieldNames = new StringDictionary();
			foreach (string sValue in WellKnownFields)
			{
				WellKnownFieldNames.Add( sValue, sValue );
			}
			foreach (string sValue in WellKnownCategories)
			{
				if (!WellKnownFieldNames.ContainsKey(sValue))
				{
					WellKnownFieldNames.Add( sValue, sValue );
				}
			}
		}
		
		/// <summary>
		/// Construct a new property from an owner object and a value
		/// </summary>
		/// <param name="oOwner"></param>
		/// <param name="uFieldId"></param>
		/// <param name="uTypeId"></param>
		/// <param name="oValue"></param>
		public talronorProperty(talronorDevice oOwner, byte uFieldId, byte uTypeId, object oValue)
			: base( typeof(talronorProperty).Name, null )
		{
			m_oOwner = oOwner;
			m_uFieldId = uFieldId;
			// Ids past the end of the table get the "(Unknown)" name.
			if (m_uFieldId >= WellKnownFields.Length)
			{
				m_sName = WellKnownFields[0];
			}
			else
			{
				m_sName = WellKnownFields[m_uFieldId];
			}
			m_oValueHolder = talronorValueHolder.FromTypeId( uTypeId, 0, oValue );
		}

		/// <summary>
		/// Construct a new property by reading from a (binary) stream
		/// </summary>
		/// <param name="oOwner"></param>
		/// <param name="oReader"></param>
		protected talronorProperty( talronorDevice oOwner, BinaryReader oReader, string sCategory )
			: base( typeof(talronorProperty).Name, null )
		{
			m_oOwner = oOwner;
			m_sName = string.Empty;
			m_sCategory = sCategory;
			Read (oReader);
		}

		public static talronorProperty FromReader( talronorDevice oOwner, BinaryReader oReader, string sCategory )
		{
			// Peeks at the header and then rewinds, so the constructor that is called reads the
			// whole record again from its start.
			long uPosition = oReader.BaseStream.Position;
			byte uFieldId = oReader.ReadByte();
			byte uFlags = 0;
			byte uType = 0;
			byte cLength = 0;
			// Id 0 is a terminator with no header, so its type stays 0 and it is built as a plain
			// property.
			if (uFieldId != 0)
			{
				uType = oReader.ReadByte();		//  Type id
				cLength = oReader.ReadByte();		//  Length
				uFlags = oReader.ReadByte();		//  Flags
			}
			oReader.BaseStream.Position = uPosition;
			if ((uFlags & talronorProperty.FIELD_FlagGroup) != 0)
			{
				return new talronorPropertyGroup( oOwner, oReader, sCategory );
			}
			else
			{

				// Unknown types are skipped by cLength bytes counted from the start of the record,
				// not from the current position. Header bytes are not rewound, so this relies on
				// cLength counting the whole record.
				if (uType >= DISCOVER_TypeLast)
				{
					//	Skip over fields of an unknown type
					for (long i=0; i<cLength; i++)
					{
						oReader.ReadByte();
					}
					return null;
				}
				else
				{
					return new talronorProperty( oOwner, oReader, sCategory );
				}
			}
		}

		public bool IsVirtual
		{
			get { return m_uFieldId == talronorProperty.FIELD_Virtual; }
		}

		/// <summary>
		/// Read from a (binary) stream.
		/// </summary>
		/// <param name="oReader"></param>
		protected void Read(BinaryReader oReader)
		{
			m_uFieldId = oReader.ReadByte();
			if (m_uFieldId == 0)
			{
				return;
			}
			byte uType = oReader.ReadByte();		//  Type id
			byte cLength = oReader.ReadByte();		//  Length
			m_fFlags = oReader.ReadByte();			//  Flags

			if (IsCustomField)
			{
				// Custom names are read with BinaryReader.ReadString, which expects a 7-bit length
				// prefix. Category (255) also has the 128 bit set but is excluded by
				// IsCustomField.
				m_sName = oReader.ReadString();
			}
			else if (m_uFieldId >= WellKnownFields.Length)
			{
				m_sName = WellKnownFields[0];
				// Unknown well-known ids are forced read-only so they are never written back.
				m_fFlags |= FIELD_FlagReadOnly;		//  FORCE TO READ-ONLY!
			}
			else
			{
				m_sName = WellKnownFields[m_uFieldId];
			}
			m_oValueHolder = talronorValueHolder.FromReader (uType, m_fFlags, oReader);
			// For a category the name comes from its value: a byte indexes WellKnownCategories,
			// with out-of-range values giving "(Unknown)", and a string is used as it stands.
			if (IsCategory)
			{
				if (m_oValueHolder.TypeId == talronorProperty.DISCOVER_TypeByte)
				{
					byte uValue = (byte)m_oValueHolder.NativeValue;
					if (uValue >= WellKnownCategories.Length)
					{
						m_sName = WellKnownCategories[0];
					}
					else
					{
						m_sName = WellKnownCategories[uValue];
					}
				}
				else if (m_oValueHolder.TypeId == talronorProperty.DISCOVER_TypeString)
				{
					m_sName = (string)m_oValueHolder.NativeValue;
				}
			}
		}

		/// <summary>
		/// Write to a (binary) stream.
		/// </summary>
		/// <param name="oWriter"></param>
		public virtual void Write(BinaryWriter oWriter)
		{
			//	Don't write read only properties to the stream since they can't
			//	be transmitted (in ASCII parameter world) across to the
			//	firmware.  Don't limit this to 'RELEVANT' read-only fields,
			//	because it doesn't matter what state the read-only bit is in,
			//	it matters whether WE'RE going to update that value.  If we are,
			//	then it doesn't matter whether the read only bit was ever set
			//	to begin with.
    		if (IsReadOnly)
			{
				return;
			}

			// Casting the position to int and the length to byte means records over 255 bytes get
			// a wrapped length.
			int iLengthPos = (int)oWriter.BaseStream.Position;
			oWriter.Write( m_uFieldId );			//	Field id
			oWriter.Write( m_oValueHolder.TypeId );	//	Type id
			oWriter.Write( (byte)0 );				//	Length (fix up later)
			// The flags come from the value holder, not m_fFlags.
			oWriter.Write( m_oValueHolder.Flags );	//	Default flags
			m_oValueHolder.Write( oWriter );		//	Value (variable byte length)
			//	Fix up length
			int iEnd = (int)oWriter.BaseStream.Position;
			// The length counts the whole record, header included; for example 4 header bytes plus
			// a 4-byte value gives 8.
			byte cLength = (byte)(iEnd - iLengthPos);
			// The length byte sits two bytes after the field id, behind it and the type id.
			oWriter.Seek( iLengthPos + 2, SeekOrigin.Begin );
			oWriter.Write( cLength );
			//	Put the write pointer back at the end of the writer
			oWriter.Seek( iEnd, SeekOrigin.Begin );
			m_bModified = false;
		}

		/// <summary>
		/// Check whether the field is a custom (named) field
		/// </summary>
		public bool IsCustomField
		{
			get
			{
				// 255 has the custom bit set, so it is excluded here to keep categories from being
				// read as named fields.
				return (m_uFieldId & talronorProperty.FIELD_Custom) != 0 && m_uFieldId != talronorProperty.FIELD_Category;
			}
		}

		/// <summary>
		/// Check whether the field is a category command
		/// </summary>
		public bool IsCategory
		{
			get { return m_uFieldId == talronorProperty.FIELD_Category; }
		}

		/// <summary>
		/// Check whether the field is a debug message
		/// </summary>
		public bool IsTraceMessage
		{
			get { return m_uFieldId == talronorProperty.FIELD_Debug; }
		}

		/// <summary>
		/// Check whether the field is a terminator
		/// </summary>
		public bool IsTerminator
		{
			get { return m_uFieldId == 0; }
		}

		/// <summary>
		/// Check whether the field is a group
		/// </summary>
		public virtual bool IsGroup
		{
			get { return (m_fFlags & FIELD_FlagGroup) != 0; }
		}

		/// <summary>
		/// Check whether the field is a child row
		/// </summary>
		public bool IsChild
		{
			get { return (m_fFlags & FIELD_FlagChild) != 0; }
		}

		/// <summary>
		/// Check whether the field has been modified
		/// </summary>
		public virtual bool IsModified
		{
			get { return m_bModified; }
			set	{ m_bModified = value; }
		}

		public byte FieldId
		{
			get { return m_uFieldId; }
		}

		/// <summary>
		/// Returns whether the value is a literal constant (non-editable in propertygrid)
		/// </summary>
		public bool IsLiteral
		{
			// Both this and IsReadOnly test the value holder's flags, not m_fFlags.
			get	{ return m_oValueHolder != null && (m_oValueHolder.Flags & talronorProperty.FIELD_FlagLiteral)  != 0; }
		}

		/// <summary>
		/// Is the property internal (i.e., don't display/modify it unless in secret mode)
		/// </summary>
		public bool IsInternal
		{
			// A property with no value holder counts as internal, so it is hidden unless the
			// machine is internal.
			get	{ return m_oValueHolder == null || (m_oValueHolder.Flags & talronorProperty.FIELD_FlagInternal) != 0; }
		}

		/// <summary>
		/// Returns whether this is a bool button
		/// </summary>
		public bool IsBoolButton
		{
			get
			{
				if (m_oValueHolder != null && m_oValueHolder.TypeId == DISCOVER_TypeBool && (m_oValueHolder.Flags & FIELD_FlagButton) != 0)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Should call it owner in the CustomTypeDescriptor world, owner is base class member.
		/// </summary>
		public ICustomTypeDescriptor Owner
		{
			get { return m_oOwner; }
		}


		/// <summary>
		/// Accessor to our owner device.
		/// </summary>
		public talronorDevice OwnerDevice
		{
			get { return m_oOwner; }
			set { m_oOwner = value; }
		}

		#region Native Value Accessors

		/// <summary>
		/// Return a string representation of the name
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return DisplayName;
		}

		/// <summary>
		/// Get the value in native type form.
		/// </summary>
		public object NativeValue
		{
			get { return m_oValueHolder.NativeValue; }
			set
			{
				m_oValueHolder.NativeValue = value;
				// The property is marked modified even when the new value is the same as the old
				// one.
				m_bModified = true;
				OnValueChanged(this, new EventArgs());
			}
		}

		/// <summary>
		/// Check to see if we need overriding typeinfo.
		/// </summary>
		public bool NeedsTypeInfo
		{
			get { return m_bNeedsTypeInfo; }
		}

		/// <summary>
		/// Force the value holder to create a custom type for the given field.
		/// </summary>
		/// <param name="aNames"></param>
		/// <param name="aValues"></param>
		public void CreateType(string[] aNames, byte[] aValues)
		{
			// Types are keyed per device by class id and MAC address, so devices with the same
			// class id and MAC address share enum types.
			string sTypeName = m_oOwner.Clsid.ToString() + "_" + m_oOwner.MacAddressString;
			m_oValueHolder.CreateType( sTypeName, m_uFieldId, m_sName, aNames, aValues );
		}

		/// <summary>
		/// Check whether or not we need overridding type information
		/// </summary>
		public virtual void CheckType()
		{
			// Virtual and category fields never get an emitted type.
			if (!IsVirtual && !IsCategory)
			{
				string sTypeName = m_oOwner.Clsid.ToString() + "_" + m_oOwner.MacAddressString;
				if (m_oValueHolder.EmitsType( sTypeName, m_uFieldId, m_sName))
				{
					m_bNeedsTypeInfo = true;
				}
			}
		}

		/// <summary>
		/// Copy the enum type of an archetype property into our value holder.
		/// </summary>
		/// <param name="oArchetypeProperty"></param>
		public virtual void CopyTypeFrom( talronorProperty oArchetypeProperty )
		{
			if (oArchetypeProperty.PropertyType.IsEnum)
			{
				string sTypeName = m_oOwner.Clsid.ToString() + "_" + m_oOwner.MacAddressString;
				m_oValueHolder.CopyType( sTypeName, m_uFieldId, m_sName, oArchetypeProperty.PropertyType );
			}
		}

		#endregion

		#region PropertyDescriptor Implementation

		/// <summary>
		/// Name used for sorting in the view
		/// </summary>
		public override string Name
		{
			get { return m_sName; }
		}

		/// <summary>
		/// Kludgy way to set our field name if we're a category (unfortunately
		/// we don't have any mechanics to allow the name parameter to be set in the
		/// propertygrid.  Theoretically a seperate table model could accomplish this).
		/// </summary>
		/// <param name="sValue"></param>
		public void SetName (string sValue)
		{
			m_sName = sValue;
		}

		/// <summary>
		/// Get the category
		/// </summary>
		public override string Category
		{
			get { return m_sCategory; }
		}

		/// <summary>
		/// Kludgy way to change a property value's category after it's been created.
		/// </summary>
		/// <param name="value"></param>
		public void SetCategory(string value)
		{
			m_sCategory = value;
		}

		/// <summary>
		/// Name used for display in the view.
		/// </summary>
		public override string DisplayName
		{
			get
			{
				if (m_sName == null)
				{
					return string.Empty;
				}

				if (this.IsCustomField)
				{
					return m_sName;
				}
				else
				{
					// StringDictionary lowercases its keys, so the lookup ignores case. Names
					// missing from both well-known lists show as "(Unknown)".
					string sName = WellKnownFieldNames[m_sName];
					if (sName == null)
					{
						return WellKnownFields[0];
					}
					else
					{
						return sName;
					}
				}
			}
		}

		/// <summary>
		/// Get the type of our component (owner).
		/// </summary>
		public override Type ComponentType
		{
			get { return m_oOwner.GetType(); }
		}

		/// <summary>
		/// Is read only?
		/// </summary>
		public override bool IsReadOnly
		{
			// Throws if there is no value holder, which happens after reading a terminator.
			get { return (m_oValueHolder.Flags & FIELD_FlagReadOnly) != 0; }
		}

		/// <summary>
		/// Set the read only state.
		/// </summary>
		public void SetReadOnly( bool value )
		{
			if (value)
			{
				m_oValueHolder.Flags |= FIELD_FlagReadOnly;
			}
			else
			{
				// unchecked is needed because ~ turns the byte into a negative int before the cast
				// back.
				m_oValueHolder.Flags &= unchecked( (byte) ~FIELD_FlagReadOnly );
			}
		}

		/// <summary>
		/// Type of our value
		/// </summary>
		public override Type PropertyType
		{
			get { return m_oValueHolder.Type; }
		}

		/// <summary>
		/// Can reset value?
		/// </summary>
		/// <param name="component"></param>
		/// <returns></returns>
		public override bool CanResetValue(object component)
		{
			return false;
		}

		/// <summary>
		/// Get the value (native type)
		/// </summary>
		/// <param name="component"></param>
		/// <returns></returns>
		public override object GetValue(object component)
		{
			return m_oValueHolder.Value;
		}

		/// <summary>
		/// Resetting is not supported.
		/// </summary>
		/// <param name="component"></param>
		public override void ResetValue(object component)
		{
		}

		/// <summary>
		/// Set the value (in native type)
		/// </summary>
		/// <param name="component"></param>
		/// <param name="value"></param>
		public override void SetValue(object component, object value)
		{
			m_oValueHolder.Value = value;
			// The modified flag is set before validation, so a rejected value still leaves the
			// property marked modified and holding that value.
			m_bModified = true;
			//	Validate the value inside the value holder - dependant on it's type
			if (!m_oValueHolder.Validate())
			{
				OnValidationError( new EventArgs() );
				return;
			}
			OnValueChanged( this, new EventArgs() );
		}

		/// <summary>
		/// Tell the propertygrid to serialize us.
		/// </summary>
		/// <param name="component"></param>
		/// <returns></returns>
		public override bool ShouldSerializeValue(object component)
		{
			return IsModified;
		}

		/// <summary>
		/// Browsable
		/// </summary>
		public override bool IsBrowsable
		{
			// Only displays in Property Grid if we're
			// not internal, or if we are an internal machine
			get { return talronorShared.RegistrySettings.IsInternalMachine || !IsInternal; }
		}

		public override AttributeCollection Attributes
		{
			get
			{
				ArrayList aAttributes = new ArrayList();

				if (this.IsChild)
				{
					aAttributes.Add ( new NotifyParentPropertyAttribute (true) );
				}

				return new AttributeCollection( (Attribute[])aAttributes.ToArray(typeof(Attribute)) );
			}
		}

		public override void AddValueChanged(object component, EventHandler handler)
		{
			base.AddValueChanged (component, handler);
			// The handler goes both to the base list and to our own list; OnValueChanged raises
			// both.
			ValueChanged += handler;
		}

		public override void RemoveValueChanged(object component, EventHandler handler)
		{
			base.RemoveValueChanged (component, handler);
			ValueChanged -= handler;
		}
		protected override void OnValueChanged(object component, EventArgs e)
		{
			base.OnValueChanged (component, e);
			if (m_oValueChangedHandler != null)
			{
				m_oValueChangedHandler (this, e);
			}
		}

		#region ValueChanged Event

		protected event EventHandler ValueChanged
		{
			add
			{
				EventHandler oHandler = m_oValueChangedHandler;
				EventHandler oPrevious;
				do
				{
					oPrevious = oHandler;
					EventHandler oNewHandler = (EventHandler)Delegate.Combine( oPrevious, value );
					// The compare-and-swap loop retries until no other thread has changed the list
					// in between, so a concurrent add or remove is not lost.
					oHandler = System.Threading.Interlocked.CompareExchange( ref m_oValueChangedHandler, oNewHandler, oPrevious );
				} while ( oHandler != oPrevious );
			}
			remove
			{
				EventHandler oHandler = m_oValueChangedHandler;
				EventHandler oPrevious;
				do
				{
					oPrevious = oHandler;
					EventHandler oNewHandler = (EventHandler)Delegate.Remove( oPrevious, value );
					oHandler = System.Threading.Interlocked.CompareExchange( ref m_oValueChangedHandler, oNewHandler, oPrevious );
				} while ( oHandler != oPrevious );
			}
		}
		#endregion
		public override object GetEditor(Type editorBaseType)
		{
			System.Drawing.Design.UITypeEditor oEditor = null;
			if (m_oValueHolder != null)
			{
				oEditor = m_oValueHolder.GetEditor (this);
			}
			if (oEditor == null)
			{
				return base.GetEditor (editorBaseType);
			}
			return oEditor;
		}

		#region ValidationError Event

		public event EventHandler ValidationError
		{
			add
			{
				EventHandler oHandler = m_oValidationErrorHandler;
				EventHandler oPrevious;
				do
				{
					oPrevious = oHandler;
					EventHandler oNewHandler = (EventHandler)Delegate.Combine( oPrevious, value );
					oHandler = System.Threading.Interlocked.CompareExchange( ref m_oValidationErrorHandler, oNewHandler, oPrevious );
				} while ( oHandler != oPrevious );
			}
			remove
			{
				EventHandler oHandler = m_oValidationErrorHandler;
				EventHandler oPrevious;
				do
				{
					oPrevious = oHandler;
					EventHandler oNewHandler = (EventHandler)Delegate.Remove( oPrevious, value );
					oHandler = System.Threading.Interlocked.CompareExchange( ref m_oValidationErrorHandler, oNewHandler, oPrevious );
				} while ( oHandler != oPrevious );
			}
		}

		/// <summary>
		/// Raise the ValidationError event.
		/// </summary>
		/// <remarks>Methods are overridden by derived classes to add internal handler code.</remarks>
		protected virtual void OnValidationError( EventArgs e )
		{
			if ( m_oValidationErrorHandler != null )
			{
				m_oValidationErrorHandler(this, e);
			}
		}

		#endregion
		#endregion

		#region ISerializable Members

		/// <summary>
		/// Serializing constructor
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected talronorProperty( SerializationInfo info, StreamingContext context )
				: base( typeof(talronorProperty).Name, null)
		{
			byte uVersion = info.GetByte("Version");
			Type tOwner = (Type)info.GetValue("OwnerType", typeof(Type) );
			// The owner is read back with the concrete type that was recorded, so derived device
			// types round-trip.
			m_oOwner = (talronorDevice)info.GetValue("Owner", tOwner );
			m_sName = info.GetString("Name");
			m_uFieldId = info.GetByte("FieldId");
			m_sCategory = info.GetString("Category");
			m_oValueHolder = (talronorValueHolder)info.GetValue("ValueHolder", typeof(talronorValueHolder));
			// Version 1 streams have no NeedsTypeInfo entry and keep the default of false.
			if (uVersion >= 2)
			{
				m_bNeedsTypeInfo = info.GetBoolean("NeedsTypeInfo");
			}
			// Version 3 keeps the record flags, so IsGroup and IsChild survive the round trip.
			if (uVersion >= 3)
			{
				m_fFlags = info.GetByte("Flags");
			}
		}

		/// <summary>
		/// Serialize our data into the given info structure.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter=true)]
		public void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			//	Version 1
			byte uVersion = 3;
			info.AddValue( "Version", uVersion );
			info.AddValue( "OwnerType", m_oOwner.GetType() );
			// Serializing the owner also pulls the whole device into the stream.
			info.AddValue( "Owner", m_oOwner );
			info.AddValue( "Name", m_sName );
			info.AddValue( "FieldId", m_uFieldId );
			info.AddValue( "Category", m_sCategory );
			info.AddValue( "ValueHolder", m_oValueHolder );

			//	Version 2
			info.AddValue( "NeedsTypeInfo", m_bNeedsTypeInfo );

			//	Version 3
			info.AddValue( "Flags", m_fFlags );
		}

		#endregion

		/// <summary>
		/// The device object who this property 'belongs' to.
		/// </summary>
		protected talronorDevice m_oOwner;

		/// <summary>
		/// An indicator flag that we need type information in 
		/// order to be properly serialized.  This flag can occur
		/// when we have discovered 'enums' in our type structure
		/// via dynamic field and format recognition.
		/// </summary>
		protected bool m_bNeedsTypeInfo = false;

		#region ICloneable Members

		public object Clone()
		{
			// MemberwiseClone shares the owner and the event handler lists with the original; only
			// the value holder is copied.
			talronorProperty copy = (talronorProperty)MemberwiseClone();
			copy.m_oValueHolder = (talronorValueHolder)m_oValueHolder.Clone ();
			return copy;
		}

		#endregion

		/// <summary>
		/// Our field id
		/// </summary>
		protected byte m_uFieldId;

		/// <summary>
		/// Our field name
		/// </summary>
		protected string m_sName;

		/// <summary>
		/// Our field value
		/// </summary>
		protected talronorValueHolder m_oValueHolder;

		/// <summary>
		/// Our 'cached' category name.
		/// </summary>
		protected string m_sCategory;

		/// <summary>
		/// Our property flags
		/// </summary>
		protected byte m_fFlags;

		/// <summary>
		/// Our modified flag
		/// </summary>
		[NonSerialized()]
		protected bool m_bModified = false;

		#region Value Changed Event Members

 		/// <summary>
		/// ValueChanged event handler
		/// </summary>	
		private EventHandler m_oValueChangedHandler;

		#endregion

		#region Validation Error Event Members

		/// <summary>
		/// ValidationError event handler
		/// </summary>	
		private EventHandler m_oValidationErrorHandler;

		#endregion
	}
}
