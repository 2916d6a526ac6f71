/*
 * Represents one networked device whose settings live in a dynamic collection of talronorProperty
 * descriptors rather than in fixed fields. The collection is filled from a binary configuration
 * stream (ReadConfiguration, then ReadTypeInfo for value lists), or from registry values for an
 * offline virtual device. Typed accessors such as Moniker or IPAddress look entries up by name.
 * Configure packs the modified properties into a frame and hands it to the discovery object;
 * Reset, Detect and Configure_Mac send other commands the same way. ICustomTypeDescriptor exposes
 * the collection, so property grids show the device's own properties.
 */
using System;

using System.Text;

using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections;
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Security.Permissions;


namespace melriFen
{
	[Serializable()]
	public partial class talronorDevice : ISerializable, ICustomTypeDescriptor, INotifyPropertyChanged
	{
		#region Delegates

		/// <summary>
		/// Raised through OnDeviceConfigured after Configure, Configure_Mac or Reset has handed a
		/// command to the discovery object; the device itself is passed as the second argument.
		/// </summary>
		public delegate void DeviceConfiguredHandler(object oSender, talronorDevice oDevice);
		public delegate void DevicePropertyHandler(object sender, talronorProperty property);
		public delegate void DeviceUpdatedHandler(object sender);
		public delegate void TraceMessageHandler(object oSender, string sMessage);

		#endregion

		#region Events

		public event DeviceConfiguredHandler DeviceConfigured;
		/// <summary>
		/// Raised with a null property when the DHCP setting changes, since several address fields
		/// change state at once, and with the property itself when a bool-button property changes.
		/// </summary>
		public event DevicePropertyHandler DevicePropertiesChanged;
		/// <summary>
		/// Forwarded from the ValidationError event of any property subscribed through AddProperty.
		/// </summary>
		public event DevicePropertyHandler PropertyValidationError;
		/// <summary>
		/// Raised for each trace-message record ReadConfiguration meets while parsing; such records
		/// never become properties.
		/// </summary>
		public event TraceMessageHandler TraceMessageReceived;
		/// <summary>
		/// Raised only by OnDeviceRemotlyUpdated or, from outside, by ExecuteDeviceRemotlyUpdated.
		/// </summary>
		public event DeviceUpdatedHandler DeviceRemotlyUpdated;
		#endregion

		#region Public Properties

		/// <summary>
		/// Looks up a property by display name under m_oSyncRoot. Reading an unknown name returns
		/// null and writing one is silently ignored, so the typed setters below have no effect on a
		/// device that lacks the matching property.
		/// </summary>
		public object this[string sProperty]
		{
			get
			{
                object value = null;
                lock (m_oSyncRoot)
                {
                    talronorProperty p = (talronorProperty)m_aProperties[sProperty];
                    if (p != null)
                        value = p.NativeValue;
                }
                return value;
			}
			set
			{
                lock (m_oSyncRoot)
                {
                    talronorProperty p = (talronorProperty)m_aProperties[sProperty];
                    if (p != null)
                        p.NativeValue = value;
                }
			}
		}

        /// <summary>
        /// Returns the descriptor itself, or null for an unknown name, so callers can reach its
        /// metadata as well as its value.
        /// </summary>
        public talronorProperty GetProperty(string sPropertyName)
        {
            return (talronorProperty)m_aProperties[sPropertyName];
        }

        /// <summary>
        /// Only the lookup runs under the lock; the value is read afterwards. The is-test needs the
        /// exact boxed type, so a property holding a boxed uint asked for as ushort yields
        /// defaultValue, as does a missing property or a null value.
        /// </summary>
        public T GetPropertyValueOrDefault<T>(string sProperty, T defaultValue)
        {
            talronorProperty p;
            lock (m_oSyncRoot)
            {
                p = (talronorProperty)m_aProperties[sProperty];
            }
            if (p != null)
            {
                object o = p.NativeValue;
                if (o is T)
                    return (T)o;
            }
            return defaultValue;
        }

        /// <summary>
        /// Packs major and minor version into one value: GetDescription prints Version &gt;&gt; 8
        /// and Version &amp; 0xFF, so 0x0203 shows as 2 and 3. A virtual device reports 0.
        /// </summary>
        public ushort Version
        {
            get 
            { 
                return (!m_bVirtual) ? GetPropertyValueOrDefault<ushort>("Software Version", 0) : (ushort)(0);
            }
        }

		/// <summary>
		/// Builds a fresh CLSID on each call. For a virtual device, or for a missing or differently
		/// typed property, the matching field stays 0.
		/// </summary>
		public CLSID Clsid
		{
			get
			{
                CLSID clsid = new CLSID();
                if (!m_bVirtual)
                {
                    clsid.uHardwareID = GetPropertyValueOrDefault<byte>("Hardware ID", 0);
                    clsid.uHardwareRevision = GetPropertyValueOrDefault<byte>("Hardware Revision", 0);
                    clsid.uSoftwareID = GetPropertyValueOrDefault<byte>("Software ID", 0);
                    clsid.uControls = GetPropertyValueOrDefault<ushort>("Controls", 0);
                }
                return clsid;
			}
		}

        public byte ID
        {
            get
            {
                return (!m_bVirtual) ? GetPropertyValueOrDefault<byte>("ID", 0) : (byte)0;
            }
        }

        /// <summary>
        /// A virtual device yields null, while a real device without the property yields an empty
        /// string; Location and Comment follow the same rule.
        /// </summary>
        public string Moniker
        {
            get
            {
                return (!m_bVirtual) ? GetPropertyValueOrDefault<string>("Moniker", string.Empty) : null;
            }
        }

        /// <summary>
        /// Unlike most accessors here it ignores m_bVirtual; null when no byte array is held under
        /// this name. Every device command below needs it.
        /// </summary>
        public byte[] MacAddress
        {
            get
            {
                return GetPropertyValueOrDefault<byte[]>("Mac Address", null);
            }
        }

        public IPAddress IPAddress
        {
			get
			{
                string sIp = GetPropertyValueOrDefault<string>("IP Address", null);
                IPAddress ip;
                if (sIp != null && IPAddress.TryParse(sIp, out ip))
                    return ip;
                else
                    return IPAddress.Any;
			}
			// Stores the dotted text form, which is what the getter parses back.
			set
			{
					this["IP Address"] = value.ToString();
			}
        }

        public IPAddress IPMask
        {
			get
			{
                string sIp = GetPropertyValueOrDefault<string>("IP Mask", null);
                IPAddress ip;
                if (sIp != null && IPAddress.TryParse(sIp, out ip))
                    return ip;
                else
                    return IPAddress.Any;
			}
			set
			{
                this["IP Mask"] = value.ToString();
			}
		}

        public byte[] IPAddressBytes
        {
            get { return IPAddress.GetAddressBytes(); }
        }

        public byte[] IPMaskBytes
        {
            get { return IPMask.GetAddressBytes(); }
        }

        public ushort Options
        {
			get
			{
                return GetPropertyValueOrDefault<ushort>("Options", 0);
			}
			set
			{
                this["Options"] = value;
			}
        }

        public byte ProtocolVersion
        {
            get { return m_uProtocolVersion; }
            set { m_uProtocolVersion = value; }
        }

        /// <summary>
        /// When true, the typed accessors return their placeholder values. The setter also rewrites
        /// the "Detection State" property so it reads Offline or Online to match.
        /// </summary>
        public bool IsVirtual
        {
            get
            {
                return m_bVirtual;
            }
            set
            {
                m_bVirtual = value;
                this["Detection State"] = ((value) ? "Offline" : "Online");
            }
        }

        public talronorDevicesDiscovery Discovery
        {
            get { return m_oDiscovery; }
            set { m_oDiscovery = value; }
        }

        /// <summary>
        /// Virtual devices always report false. Property_ValueChanged reads this getter to lock or
        /// unlock the address fields.
        /// </summary>
        public bool HasDhcpAddress
        {
            get 
            {
                return (!m_bVirtual) ? GetPropertyValueOrDefault<bool>("Dhcp Address", false) : false; 
            }
            set { this["Dhcp Address"] = value; }
        }

        /// <summary>
        /// Formats the first six bytes as two-digit uppercase hex joined by dashes, so bytes 10,
        /// 11, 12, 13, 14, 255 give 0A-0B-0C-0D-0E-FF; no address gives an empty string.
        /// </summary>
        public string MacAddressString
        {
            get 
            {
                byte[] macAddress = MacAddress;
                if (macAddress != null)
                {
                    return string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}",
                        macAddress[0], macAddress[1], macAddress[2], macAddress[3], macAddress[4], macAddress[5]);
                }
                else
                    return string.Empty;
            }
        }

        public string Location
        {
            get
            {
                return (!m_bVirtual) ? GetPropertyValueOrDefault<string>("Location", string.Empty) : null;
            }
            set
            {
                this["Location"] = value;
            }
        }


        public string Comment
        {
            get
            {
                return (!m_bVirtual) ? GetPropertyValueOrDefault<string>("Comment", string.Empty) : null;
            }
            set
            {
                this["Comment"] = value;
            }
        }

        public string NetworkName
        {
            get
            {
                return GetPropertyValueOrDefault<string>("Network Name", string.Empty);
            }
            set
            {
                this["Network Name"] = value;
            }
        }

        /// <summary>
        /// Set when Configure, Configure_Mac or Reset sends a command, and cleared when
        /// ReadConfiguration next parses a configuration.
        /// </summary>
        public bool UpdatePending { get { return m_bUpdatePending; } set { m_bUpdatePending = value; } }

        /// <summary>
        /// Set by ReadConfiguration when any property's CheckType leaves it needing type
        /// information, and cleared once ReadTypeInfo has run.
        /// </summary>
        public bool NeedsTypeInfo
        {
            get { return m_bNeedsTypeInfo; }
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Compares MAC addresses byte by byte, and both must be exactly six bytes long. A missing
        /// address or one of another length gives false, so two devices without MACs never count as
        /// the same.
        /// </summary>
        public bool IsSameDevice(talronorDevice oPeer)
        {
            byte[] macAddress = MacAddress;
            byte[] mac = oPeer.MacAddress;
            if (macAddress != null && macAddress.Length == 6
                && mac != null && mac.Length == 6
                && macAddress[0] == mac[0]
                && macAddress[1] == mac[1]
                && macAddress[2] == mac[2]
                && macAddress[3] == mac[3]
                && macAddress[4] == mac[4]
                && macAddress[5] == mac[5]
                )
                return true;
            else
                return false;
        }

        #endregion

        /// <summary>
        /// Guards m_aProperties. Monitor locks are re-entrant, so RemoveProperty can lock again
        /// while ReadConfiguration runs inside the constructor's lock.
        /// </summary>
        private object m_oSyncRoot = new object();

        #region Constructors

		/// <summary>
		/// Create a new device based on information retrieved over the wire.
		/// </summary>
        public talronorDevice(talronorDevicesDiscovery oDiscovery, BinaryReader oReader, byte uProtocolVersion)
        {
            lock (m_oSyncRoot)
            {
                // ReadConfiguration adds into this collection, so it must exist before the read
                // below.
                m_aProperties = new PropertyDescriptorCollection(null);
                m_uProtocolVersion = uProtocolVersion;
                m_oDiscovery = oDiscovery;
                // Hands out trace colours round-robin from 0 to 15: the device takes the current
                // counter, and the counter wraps to 0 on reaching 16, so the seventeenth device
                // reuses colour 0.
                lock (s_oTraceColorSync)
                {
                    m_uTraceColor = s_uLastTraceColor++;
                    if (s_uLastTraceColor == 16)
                        s_uLastTraceColor = 0;
                }

                // ReadConfiguration closes the reader, so the caller cannot use it or its stream
                // afterwards.
                ReadConfiguration(oReader);
            }
            // Added after parsing, so the Online marker is present even when the stream carried no
            // properties.
            InsertOnlineProperty(false);
        }

		/// <summary>
		/// Builds an offline device from a registry key whose "Port" value holds text of the form
		/// address:port; only the part before the first colon is used. Throws ArgumentException
		/// when the value is missing or holds no parsable address.
		/// </summary>
		[Obsolete]
		public talronorDevice(talronorDevicesDiscovery oDiscovery, RegistryKey oKey, byte[] aMacAddress)
        {
            lock (m_oSyncRoot)
            {
                m_bVirtual = true;
                m_oDiscovery = oDiscovery;
                string sIpPort = oKey.GetValue("Port") as string;
                if (sIpPort == null)
                    throw new ArgumentException("Registry key does not include a port value", "oKey");
                string[] split = sIpPort.Split(new char[] { ':' });
                string[] ipAddr = split[0].Split(new char[] { '.' });

                // Parts above 255 fail byte.TryParse and stay as they are, which leaves the
                // decision to IPAddress.TryParse below.
                for (int i = 0; i < ipAddr.Length; i++)
                {
                    byte addrByte;
                    if (ipAddr[i].Length > 1 && ipAddr[i][0] == '0' && byte.TryParse(ipAddr[i], out addrByte))
                    {
                        // Convert strings of the form [01] to [1].  We assume that these numbers were
                        // meant to be decimal, not octal.
                        ipAddr[i] = addrByte.ToString();
                    }
                }
                split[0] = string.Join(".", ipAddr);

                IPAddress ipAddress;
                if (!IPAddress.TryParse(split[0], out ipAddress))
                    throw new ArgumentException("Port value does not contain an IP Address", "oKey");

                m_aProperties = new PropertyDescriptorCollection(null);

                talronorProperty mac = new talronorProperty(this, 7, talronorProperty.DISCOVER_TypeMacAddress, aMacAddress);
                mac.SetReadOnly(true);
                mac.SetCategory("Network");
                m_aProperties.Add(mac);

                talronorProperty ip = new talronorProperty(this, 8, talronorProperty.DISCOVER_TypeIPAddress, ipAddress);
                ip.SetReadOnly(true);
                ip.SetCategory("Network");
                m_aProperties.Add(ip);

                // Every value of the key, the Port value included, becomes a read-only property in
                // the Registry category, named after the value; kinds other than DWORD and string
                // are skipped.
                string[] names = oKey.GetValueNames();
                foreach (string sValueName in names)
                {
                    byte uDataType = 0;
                    object oValue = oKey.GetValue(sValueName);

                    switch (oKey.GetValueKind(sValueName))
                    {
                        case RegistryValueKind.DWord:
                            uDataType = talronorProperty.DISCOVER_TypeDword;
                            // A boxed int can only be unboxed as int, so the value is unboxed
                            // first and then cast to uint.
                            oValue = (uint)(int)oValue;
                            break;
                        case RegistryValueKind.String:
                        case RegistryValueKind.ExpandString:
                            uDataType = talronorProperty.DISCOVER_TypeString;
                            break;
                        default:
                            break;
                    }

                    if (uDataType != 0)
                    {
                        talronorProperty p = new talronorProperty(this, talronorProperty.FIELD_Virtual, uDataType, oValue);
                        p.SetName(sValueName);
                        p.SetCategory("Registry");
                        p.SetReadOnly(true);
                        m_aProperties.Add(p);
                    }
                }

                InsertOnlineProperty(true);
            }
        }

		#endregion

        /// <summary>
        /// Adds the read-only "Detection State" text property straight into the collection, without
        /// the subscriptions AddProperty makes, so no PropertyChanged is raised for it.
        /// </summary>
        private void InsertOnlineProperty(bool bVirtual)
        {
            talronorProperty p = new talronorProperty(this, talronorProperty.FIELD_Virtual, talronorProperty.DISCOVER_TypeString, bVirtual ? "Offline" : "Online");
            p.SetName("Detection State");
            p.SetCategory(talronorProperty.WellKnownCategories[5]);
            p.SetReadOnly(true);
            m_aProperties.Add(p);
        }

		#region Serialize from buffer

		/// <summary>
		/// Parses property records until a terminator. It returns true when at least one top-level
		/// record was seen, even one that is not browsable. Category records rename the category
		/// given to later records, trace records become TraceMessageReceived events, and child
		/// records join the most recent group.
		/// </summary>
		public bool ReadConfiguration(BinaryReader oReader)
        {
            string sCategory = Resources.Strings["General"];
            bool bConfigured = false;

            m_bNeedsTypeInfo = false;
            m_bVirtual = false;
            talronorPropertyGroup parent = null;
            // A null record is skipped and the loop reads on; only a terminator record ends it.
            while (true)
            {
                talronorProperty p = talronorProperty.FromReader(this, oReader, sCategory);
                if (p != null)
                {
                    if (p.IsTerminator)
                        break;

                    if (p.IsCategory)
                    {
                        sCategory = p.Name;
                        continue;
                    }

                    if (p.IsTraceMessage)
                    {
                        OnTraceMessageReceived((string)p.NativeValue);
                        continue;
                    }

                    if (p.IsChild)
                    {
                        // Child records that arrive before any group has been read are dropped.
                        if (parent != null)
                            parent.AddProperty(p);
                    }
                    else
                    {
                        // A record whose name is already held replaces the old property rather
                        // than adding a duplicate; RemoveProperty rebuilds the collection to do
                        // this.
                        if (m_aProperties[p.Name] != null)
                            RemoveProperty(p.Name);

                        // The group becomes the parent of later child records even when it is not
                        // browsable and so is not added itself.
                        if (p.IsGroup)
                            parent = p as talronorPropertyGroup;

                        if (p.IsBrowsable)
                            AddProperty(p);

                        bConfigured = true;
                    }
                }
            }

			// Clears the pending flag left by an earlier command, then closes the reader, which
			// also closes its underlying stream.
			UpdatePending = false;
			oReader.Close();

            // Covers all properties, including ones kept from earlier reads, so m_bNeedsTypeInfo
            // ends true when any of them still needs type information.
            foreach (talronorProperty p in m_aProperties)
            {
                p.CheckType();
                m_bNeedsTypeInfo |= p.NeedsTypeInfo;
            }
            return bConfigured;
        }

		/// <summary>
		/// Reads value-list type data. Each non-literal record names a property by field ID, and
		/// the literal records after it collect name/byte pairs. At the next non-literal record or
		/// the terminator, the pairs go to CreateType of the previous property. Example: property
		/// 5, literals "A"=0 and "B"=1, property 6 with value 5, terminator. Property 5 gets A/0
		/// and B/1, and property 6 copies property 5's type.
		/// </summary>
		public void ReadTypeInfo(BinaryReader oReader)
		{
			talronorProperty oCurrent = null;
			ArrayList alNamesRead = new ArrayList();
			ArrayList alValuesRead = new ArrayList();
			while (true)
			{
				talronorProperty p = talronorProperty.FromReader(this, oReader, string.Empty);

				if (p.IsLiteral)
				{
					alNamesRead.Add(p.Name);
					alValuesRead.Add((byte)p.NativeValue);
					continue;
				}

				// CreateType also runs with empty arrays when no literals followed the current
				// property.
				if (oCurrent != null)
				{
					oCurrent.CreateType((string[])alNamesRead.ToArray(typeof(string)), (byte[])alValuesRead.ToArray(typeof(byte)));
					alNamesRead.Clear();
					alValuesRead.Clear();
				}

				if (p.IsTerminator)
					break;

				// FindProperty also searches inside groups, so child properties can receive types
				// too; an unknown ID leaves oCurrent null.
				oCurrent = FindProperty(p.FieldId);

				// A nonzero byte value names another property whose type is copied, so several
				// properties can share one list; 0 means there is no source.
				if (p.NativeValue is byte)
				{
					byte uParentID = (byte)p.NativeValue;
					if (uParentID != 0)
					{
						talronorProperty pParent = FindProperty(uParentID);
						if (pParent != null)
						{
							if (oCurrent != null)
							{
								oCurrent.CopyTypeFrom(pParent);
							}
						}
					}
				}
			}

			oReader.Close();
			
			m_bNeedsTypeInfo = false;
		}

        /// <summary>
        /// Rebuilds the collection from a peer. Clones of all the peer's properties come first,
        /// then this device's old properties whose names the peer lacks, so peer values win on
        /// every shared name. ClearProperties unsubscribes the old entries before AddProperty
        /// subscribes them again, which keeps one subscription each.
        /// </summary>
        public void MergeDevice(talronorDevice oPeer)
        {
            lock (m_oSyncRoot)
            {
                PropertyDescriptorCollection peerProperties = oPeer.GetProperties();
                talronorProperty[] oldProperties = new talronorProperty[m_aProperties.Count];
                m_aProperties.CopyTo(oldProperties, 0);

                ClearProperties();

                foreach (talronorProperty p in peerProperties)
                {
                    talronorProperty clone = (talronorProperty)p.Clone();
                    AddProperty(clone);
                }

                foreach (talronorProperty p in oldProperties)
                {
                    if (m_aProperties[p.Name] == null)
                        AddProperty(p);
                }
            }
        }

        #endregion
        #region Property collection accessors

        /// <summary>
        /// Detaches this device's handlers before emptying the collection. The removed properties
        /// stay usable, and callers that took a snapshot first re-add the ones they keep.
        /// </summary>
        private void ClearProperties()
        {
            foreach (talronorProperty p in m_aProperties)
            {
                p.ValidationError -= Property_ValidationError;
                p.RemoveValueChanged(this, Property_ValueChanged);
            }

            m_aProperties.Clear();
        }

        /// <summary>
        /// Rebuilds the collection without the named property. Every entry with that name is
        /// dropped, and each survivor raises PropertyChanged again as it is re-added.
        /// </summary>
        private void RemoveProperty(string sPropertyName)
        {
            lock (m_oSyncRoot)
            {
                talronorProperty[] oldProperties = new talronorProperty[m_aProperties.Count];
                m_aProperties.CopyTo(oldProperties, 0);

                ClearProperties();

                foreach (talronorProperty p in oldProperties)
                {
                    if (p.Name != sPropertyName)
                        AddProperty(p);
                }
            }
        }

        /// <summary>
        /// Each property added this way forwards validation errors and value changes to this device
        /// and has OwnerDevice pointed here; PropertyChanged is then raised with its name.
        /// </summary>
        private void AddProperty(talronorProperty oProperty)
        {
            oProperty.ValidationError += Property_ValidationError;
            oProperty.AddValueChanged(this, Property_ValueChanged);
            oProperty.OwnerDevice = this;

            m_aProperties.Add(oProperty);
            OnPropertyChanged(oProperty.Name);
        }

        #endregion

        #region Virtual Device Support

        /// <summary>
        /// Keeps only the properties that report IsVirtual, using the same snapshot, clear and
        /// re-add steps as RemoveProperty.
        /// </summary>
        public void ClearNonvirtualProperties()
        {
            lock (m_oSyncRoot)
            {
                talronorProperty[] oldProperties = new talronorProperty[m_aProperties.Count];
                m_aProperties.CopyTo(oldProperties, 0);

                ClearProperties();

                foreach (talronorProperty p in oldProperties)
                {
                    if (p.IsVirtual)
                        AddProperty(p);
                }
            }
        }

        #endregion

        #region Local Callbacks

        /// <summary>
        /// Returns the first property with the field ID, checking each top-level entry before that
        /// entry's children when it is a group; null when nothing matches.
        /// </summary>
        protected talronorProperty FindProperty(byte uFieldId)
        {
            lock (m_oSyncRoot)
            {
                foreach (talronorProperty p in m_aProperties)
                {
                    talronorPropertyGroup group = p as talronorPropertyGroup;

                    if (p.FieldId == uFieldId)
                        return p;

                    if (group != null)
                    {
                        talronorProperty child = group.GetProperty(uFieldId);
                        if (child != null)
                            return child;
                    }
                }
            }
            return null;
        }

		/// <summary>
		/// Handles value changes of the properties subscribed through AddProperty.
		/// </summary>
		protected void Property_ValueChanged(object oSender, EventArgs oArgs)
		{
			talronorProperty property = oSender as talronorProperty;
			if (property != null)
			{
                // With DHCP on, IP Address, IP Mask and Gateway become read-only and unmodified,
                // so Configure leaves them out of the frame. With DHCP off they become editable
                // and are marked modified, so the next Configure sends them. The null argument
                // then tells listeners that more than one property changed.
                if (property.Name == "Dhcp Address")
                {
					// update enabled state of the ip address and mask fields
					bool bDhcp = HasDhcpAddress;
					if (m_aProperties["IP Address"] != null)
					{
                        ((talronorProperty)m_aProperties["IP Address"]).SetReadOnly(bDhcp);
                        ((talronorProperty)m_aProperties["IP Address"]).IsModified = !bDhcp;
					}
					if (m_aProperties["IP Mask"] != null)
					{
                        ((talronorProperty)m_aProperties["IP Mask"]).SetReadOnly(bDhcp);
                        ((talronorProperty)m_aProperties["IP Mask"]).IsModified = !bDhcp;
					}
					if (m_aProperties["Gateway"] != null)
					{
                        ((talronorProperty)m_aProperties["Gateway"]).SetReadOnly(bDhcp);
                        ((talronorProperty)m_aProperties["Gateway"]).IsModified = !bDhcp;
					}
					OnDevicePropertiesChanged(null);
				}
				else if (property.IsBoolButton)
				{
					OnDevicePropertiesChanged(property);
				}
			}
		}

		protected void Property_ValidationError(object oSender, EventArgs oArgs)
		{
			talronorProperty property = oSender as talronorProperty;
			if (property != null)
			{
				OnPropertyValidationError(property);
			}
		}

		#endregion

        #region Device Interaction

        /// <summary>
        /// A virtual device has a null Moniker and an all-zero CLSID, and concatenation treats null
        /// as empty, which gives " [0.0.0/0]".
        /// </summary>
        public override string ToString()
        {
            return Moniker + " [" + Clsid.ToString() + "]";
        }

        /// <summary>
        /// Virtual devices get an empty description. The resource format receives, in order: "LBP"
        /// or empty, the software name, Moniker, major and minor version, Location and Comment.
        /// </summary>
        public virtual string GetDescription()
        {
            string sDescription = string.Empty;
            if (!m_bVirtual)
            {
                CLSID oClsid = Clsid;

                string sSw;
                // Software IDs 1 to 5 index s_aSoftwareNames at ID - 1, so ID 3 picks the third
                // entry. ID 0 and IDs of 6 or more give the Unknown string, so SWID_CommServer and
                // the IDs above it always show as unknown.
                if (oClsid.uSoftwareID == 0 || oClsid.uSoftwareID >= s_aSoftwareNames.Length + 1)
                    sSw = Resources.Strings["Unknown"];
                else
                    sSw = s_aSoftwareNames[oClsid.uSoftwareID - 1];

                string sFormat = Resources.Strings["PanelDescription"];
                sDescription = string.Format(sFormat,
                    oClsid.uHardwareRevision == talronorDevice.HWRV_LBP ? "LBP" : "",
                    sSw,
                    Moniker,
                    Version >> 8,
                    Version & 0xFF,
                    Location,
                    Comment);
            }
            return sDescription;
        }

        /// <summary>
        /// A missing MAC is never valid. A hardware ID with its top bit set accepts any MAC, so
        /// 0x81 passes without the value check that 0x01 gets.
        /// </summary>
        public bool HasValidMacAddress
        {
            get
            {
                byte[] mac = MacAddress;

                if (mac == null)
                    return false;
                if ((Clsid.uHardwareID & 0x80) != 0)
                    return true;
                if (!talronorValueHolder_MacAddress.IsValidMacAddress(mac))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Sends every property marked modified in one set-properties frame that ends with a zero
        /// byte; nothing is sent when no MAC is known. With NoBroadcast the envelope carries the
        /// no-broadcast flag and goes to IPAddress; otherwise the two-argument SendCommand is used.
        /// </summary>
        public void Configure()
        {
            byte[] aMacAddress = MacAddress;
            if (aMacAddress != null)
            {
                using (MemoryStream oPayload = new MemoryStream())
                {
                    // Strings written through this writer use the encoding for the code page given
                    // by talronorValueHolder_TextC0.kCp1252_ANSI_LATIN_1.
                    using (BinaryWriter writer = new BinaryWriter(oPayload, Encoding.GetEncoding(talronorValueHolder_TextC0.kCp1252_ANSI_LATIN_1)))
                    {
                        foreach (talronorProperty p in m_aProperties)
                        {
                            if (p.IsModified)
                                p.Write(writer);
                        }

                        // Write terminator.
                        writer.Write((byte)0);
                        // Closing flushes the writer into the stream; MemoryStream.ToArray still
                        // works after the stream is closed.
                        writer.Close();

                        byte uTransactionID = m_oDiscovery.NewTransactionID();
                        byte[] oFrame = oPayload.ToArray();
                        if (m_bNoBroadcast)
                        {
                            byte[] aEnvelope = m_oDiscovery.EnvelopeRequest(
                                uTransactionID,
                                talronorDevicesDiscovery.DISCOVER_SetProperties,
                                aMacAddress,
                                oFrame, (ushort)oFrame.Length, talronorDevicesDiscovery.DISCOVER_FlagNoBroadcast);
                            m_oDiscovery.SendCommand(uTransactionID, aEnvelope, false, this.IPAddress);
                        }
                        else
                        {
                            byte[] aEnvelope = m_oDiscovery.EnvelopeRequest(
                                uTransactionID,
                                talronorDevicesDiscovery.DISCOVER_SetProperties,
                                aMacAddress,
                                oFrame, (ushort)oFrame.Length);
                            m_oDiscovery.SendCommand(uTransactionID, aEnvelope);
                        }
                        // Marked pending only after the send call returns; ReadConfiguration
                        // clears it again.
                        UpdatePending = true;

                        OnDeviceConfigured(this);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the device known by the current MacAddress to take aMacAddress, which goes out as
        /// the six-byte payload. Nothing is sent while the current address is all ones. Unlike
        /// Configure and Reset, this command always uses the plain SendCommand, whatever
        /// NoBroadcast says.
        /// </summary>
        public void Configure_Mac(byte[] aMacAddress)
        {
            byte[] pMac = MacAddress;
            if (pMac != null)
            {
                if (pMac[0] == 255 && pMac[1] == 255 && pMac[2] == 255 && pMac[3] == 255 && pMac[4] == 255 && pMac[5] == 255)
                    return;

                UpdatePending = true;
                byte uTransactionID = m_oDiscovery.NewTransactionID();
                
                byte[] aEnvelope = m_oDiscovery.EnvelopeRequest(
                    uTransactionID,
                    talronorDevicesDiscovery.DISCOVER_SetMac,
                    pMac,
                    aMacAddress, (ushort)6);
                m_oDiscovery.SendCommand(uTransactionID, aEnvelope);

                OnDeviceConfigured(this);
            }
        }

        /// <summary>
        /// Sends a reset request addressed by MAC, routed like Configure: when NoBroadcast is set
        /// it goes to IPAddress.
        /// </summary>
        public void Reset()
        {
            byte[] pMac = MacAddress;

            if (pMac != null)
            {
                UpdatePending = true;
                byte uTransactionID = m_oDiscovery.NewTransactionID();

                byte[] aEnvelope = m_oDiscovery.EnvelopeRequest(
                    uTransactionID,
                    talronorDevicesDiscovery.DISCOVER_ResetDevice,
                    pMac);

                if (m_bNoBroadcast)
                    m_oDiscovery.SendCommand(uTransactionID, aEnvelope, false, this.IPAddress);
                else
                    m_oDiscovery.SendCommand(uTransactionID, aEnvelope);
                OnDeviceConfigured(this);
            }
        }

        /// <summary>
        /// Sends a detect request by MAC. It does not set UpdatePending and always uses the plain
        /// SendCommand.
        /// </summary>
        public void Detect()
        {
            byte[] pMac = MacAddress;

            if (pMac != null)
            {
                byte uTransactionID = m_oDiscovery.NewTransactionID();

				// Detect command requires a MAC address
                byte[] aEnvelope = m_oDiscovery.EnvelopeRequest(
                    uTransactionID,
                    talronorDevicesDiscovery.DISCOVER_Detect,
                    pMac);

                m_oDiscovery.SendCommand(uTransactionID, aEnvelope);
            }
        }

        protected virtual void OnDevicePropertiesChanged(talronorProperty property)
        {
            if (DevicePropertiesChanged != null)
                DevicePropertiesChanged(this, property);
        }

        protected virtual void OnDeviceConfigured(talronorDevice oDevice)
        {
            if (DeviceConfigured != null)
                DeviceConfigured(this, this);
        }

        protected virtual void OnPropertyValidationError(talronorProperty oProperty)
        {
            if (PropertyValidationError != null)
                PropertyValidationError(this, oProperty);
        }

        protected virtual void OnTraceMessageReceived(string sMessage)
        {
            if (TraceMessageReceived != null)
                TraceMessageReceived(this, sMessage);
        }

        protected virtual void OnDeviceRemotlyUpdated()
        {
            if (DeviceRemotlyUpdated != null)
                DeviceRemotlyUpdated(this);
        }

        /// <summary>
        /// Lets outside code raise DeviceRemotlyUpdated. It does the same as
        /// OnDeviceRemotlyUpdated, but overriding that method does not affect it.
        /// </summary>
        public void ExecuteDeviceRemotlyUpdated()
        {
            if (DeviceRemotlyUpdated != null)
                DeviceRemotlyUpdated(this);
        }

        #endregion

        #region Trace Support

        /// <summary>
        /// Assigned round-robin by the stream constructor; GetObjectData does not write it.
        /// </summary>
        public byte TraceColor
        {
            get { return m_uTraceColor; }
            set { m_uTraceColor = value; }
        }

        #endregion

        #region Picky Stuff

        /// <summary>
        /// Every field of the mask must match the text of the property with the same name; a
        /// missing property or null value reaches IsMatch as null. A mask with no fields matches
        /// every device.
        /// </summary>
        public bool Matches(talronorSearchMask oMask)
        {
            PropertyDescriptorCollection properties = oMask.GetProperties(null);

            foreach (talronorSearchField pField in properties)
            {
                object oValue = this[pField.Name];
                string sValue = null;

                if (oValue != null)
                    sValue = oValue.ToString();

                if (!pField.IsMatch(sValue))
                    return false;
            }
            return true;
        }

        #endregion

        #region No broadcast devices

        /// <summary>
        /// When set, Configure and Reset pass IPAddress to SendCommand, and Configure also adds
        /// DISCOVER_FlagNoBroadcast to its envelope.
        /// </summary>
        public bool NoBroadcast
        {
            get { return m_bNoBroadcast; }
            set { m_bNoBroadcast = value; }
        }

        #endregion

		#region ISerializable

		/// <summary>
		/// Versions below 3 return at once and leave m_aProperties null. Properties are added
		/// directly rather than through AddProperty, so no handlers are attached and no
		/// PropertyChanged is raised. The discovery link, flags, protocol version and m_bVirtual
		/// are not restored.
		/// </summary>
		protected talronorDevice(SerializationInfo info, StreamingContext context)
		{
			// This constructor is invoked to deserialize a Device, serialized with the GetObjectData method. 

			byte uVersion = info.GetByte("Version");
			if (uVersion < 3)
				return;

            m_aProperties = new PropertyDescriptorCollection(null);
            int iPropertyCount = info.GetInt32("PropertyCount");
			for (int i = 0; i < iPropertyCount; i++)
			{
                m_aProperties.Add((talronorProperty)info.GetValue("Property" + i, typeof(talronorProperty)));
			}
		}

        /// <summary>
        /// Writes version 3, then each property under "Property" plus its position (Property0,
        /// Property1 and so on), and last PropertyCount, which the constructor above uses to read
        /// them back.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter=true)]
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// This method is invoked to serialize this object. 

			int i = 0;

			byte uVersion = 3;
			info.AddValue("Version", uVersion);

            foreach (talronorProperty p in m_aProperties)
			{
                info.AddValue("Property" + i, p);
			    i++;
			}
            info.AddValue("PropertyCount", i);
		}

		#endregion ISerializable

        #region ICustomTypeDescriptor

        /// <summary>
        /// Returns the live collection, not a copy, so callers see later additions and removals.
        /// </summary>
        public PropertyDescriptorCollection GetProperties() { return m_aProperties; }

        TypeConverter ICustomTypeDescriptor.GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        string ICustomTypeDescriptor.GetComponentName()
        {
            return null;
        }

        /// <summary>
        /// Property descriptors receive this device as the component they act on.
        /// </summary>
        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        /// <summary>
        /// The attribute filter is ignored and the full collection is returned.
        /// </summary>
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            return m_aProperties;
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            return m_aProperties;
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        string ICustomTypeDescriptor.GetClassName()
        {
            return System.ComponentModel.TypeDescriptor.GetClassName(this, true);
        }
        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) 
        {
            if (PropertyChanged != null) 
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Fields

        /// <summary>
        /// The device's dynamic properties: the indexer looks them up by display name and
        /// FindProperty by field ID.
        /// </summary>
        protected PropertyDescriptorCollection m_aProperties;
        protected byte m_uProtocolVersion;
        /// <summary>
        /// True for devices built from the registry; the typed accessors then return placeholders.
        /// </summary>
        protected bool m_bVirtual;
        [NonSerialized]
        protected talronorDevicesDiscovery m_oDiscovery;
        [NonSerialized]
        protected bool m_bUpdatePending;
        [NonSerialized]
        protected bool m_bNeedsTypeInfo;
        [NonSerialized]
        protected bool m_bNoBroadcast;
        [NonSerialized]
        private byte m_uTraceColor;

        /// <summary>
        /// Software names in software ID order: entry i belongs to ID i + 1.
        /// </summary>
        [NonSerialized]
        protected static readonly string[] s_aSoftwareNames = new string[] {
												Resources.Strings["Software_VmPanel"],
												Resources.Strings["Software_RouterControl"],
												Resources.Strings["Software_MpkProxy"],
												Resources.Strings["Software_GpioBox"],
												Resources.Strings["Software_UmdProxy"],
											};

        /// <summary>
        /// Shared by all devices; constructors change it under s_oTraceColorSync, since each
        /// m_oSyncRoot guards one instance only.
        /// </summary>
        static byte s_uLastTraceColor = 0;
        static readonly object s_oTraceColorSync = new object();
        #endregion

        #region Constants

        public const byte HWID_Panel = 0x01;
        /// <summary>
        /// GetDescription prints LBP when the hardware revision equals this value.
        /// </summary>
        public const byte HWRV_LBP = 0x01;

        /// <summary>
        /// Only IDs 1 through 5 have names in s_aSoftwareNames.
        /// </summary>
        public const byte SWID_VmPanel = 0x01;
        public const byte SWID_StandalonePanel = 0x02;
        public const byte SWID_MpkProxy = 0x03;
        public const byte SWID_GPIOBox = 0x04;
        public const byte SWID_UMDProxy = 0x05;
        public const byte SWID_CommServer = 0x06;
        public const byte SWID_MuPu = 0x07;
        public const byte SWID_FrequencyGenerator = 0x08;
        public const byte SWID_DeviceEmulator = 0x09;

        #endregion

    }
}
