using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace melriFen
{
	/// <summary>
	/// Summary description for talronorDevicesDiscovery.
	/// </summary>
	public class talronorDevicesDiscovery : IDisposable
	{
		public delegate void DeviceDiscoveredHandler( object oSender, talronorDevice oDevice );			// Notify the Discovery Manager that a new device was found
		public delegate void DiscoveryErrorHandler( object oSender, string sError );				// Notify the Discovery Manager that there was a communication error

		public class ErrorArgs : EventArgs
		{
			public string Message { get; private set; }
			public Exception Exception { get; private set; }

			public ErrorArgs(string message, Exception exception)
			{
				this.Message = message;
				this.Exception = exception;
			}
		}

		public const int PORT_RX = 50232;
		public const int PORT_TX = 50233;

		public const byte DISCOVER_Xor1 = 0x23;
		public const byte DISCOVER_Xor2 = 0x43;

		public const byte DISCOVER_ProtocolVersion = 0x13;				// Discovery Protocol 1.3

		public const byte DISCOVER_Detect = 0x01;						// Detect the devices on the network.
		public const byte DISCOVER_SetDhcpIP = 0x02;					// Configure a device to use DHCP to obtain an IP address.
		public const byte DISCOVER_SetStaticIP = 0x03;					// Configure a device to have a static IP address.
		public const byte DISCOVER_SetUserStrings = 0x04;				// Configure the user Strings for a virtual device.
		public const byte DISCOVER_ConfigureSoftware = 0x05;			// Format the received datagram as a software download datagram and then pass it to the software update handler.
		public const byte DISCOVER_SetMac = 0x06;						// Set the MAC address for a virtual device.
		public const byte DISCOVER_SetProperties = 0x07;				// Configure virtual device properties.
		public const byte DISCOVER_RequestTypeInfo = 0x08;				// Request information about the device type.
		public const byte DISCOVER_ResetDevice = 0x09;					// Reset the device and base from flash.

		public const ushort DISCOVER_FlagNoBroadcast = 0x01;			// This datagram should not be forwarded to other devices.
		public const ushort DISCOVER_FlagNewResponsePort = 0x02;		// The device should send its replies to port XX on the local host.

		public const ushort DISCOVER_PackageComplete = 0x01;			// Transmit the name and determine if we have all properties.
		public const ushort DISCOVER_PackageTypeInfo = 0x02;			// Determine if we have all type info.

		protected Socket _socketTx;
		protected Socket _socketRx;
		
		private class ReceiveState
		{
			public talronorDevicesDiscovery	Parent;								// The discovery object receiving the message.
			public Socket				Socket;								// The socket that created the message.
			public IPEndPoint			RemoteHost;							// The remote host sending the information.
			public byte[]				RxBuffer = new byte[2048];			// The space allocated for the incoming message.
		} 

		public static Random _random = new Random();															// Random number generator

		public static readonly byte[] _broadcastMac = {0xff, 0xff, 0xff, 0xff, 0xff, 0xff};

		protected bool _receiving;																		// Indicates if currently receiving messages
		protected ArrayList _devices = new ArrayList();													// List of discovered devices.
		protected ArrayList _queuedDevices = new ArrayList();											// List of devices discovered while we're suspended
		protected bool _needsTypeInfo;																	// Flags that one or more devices still needs type Info
		protected bool _isPokingVirtualDevices;															// Indicates whether Poking Virtual Devices because of no real-device response 

		public event DeviceDiscoveredHandler DeviceDiscovered;											// Raised whenever a new Device is discovered
		public event DeviceDiscoveredHandler DeviceUpdated;												// Raised whenever a Device is updated
		public event DiscoveryErrorHandler CommunicationError;											// Raised whenever there is a Communication error
		public event EventHandler<ErrorArgs> Error;

		protected virtual void OnError(ErrorArgs args)
		{
			if (this.Error != null)
				this.Error(this, args);
		}

		public ArrayList Devices
		{
			get { return ArrayList.ReadOnly(ArrayList.Synchronized(_devices)); }
		}

		public ArrayList QueuedDevices
		{
			get { return ArrayList.ReadOnly(ArrayList.Synchronized(_queuedDevices)); }
		}

		public bool Receiving
		{
			get { return _receiving; }
			set { _receiving = value; }		// Backdoor for Service Manager
		}

		public talronorDevicesDiscovery()
		{
			CurrentAddress = IPAddress.Any;
		}

		private bool _suspendDeviceDiscovered;
		private IPAddress _currentAddress;

		public IPAddress CurrentAddress
		{
			get { return _currentAddress; }
			set
			{
				// Null is stored as IPAddress.Any, so the property is never null.
				if (null == value)
				{
					_currentAddress = IPAddress.Any;
					return;
				}

				_currentAddress = value;
			}
		}

		public void RequestTypeInfo(IPAddress address)	// so you can use this device's typeinfo
		{
			byte tId = NewTransactionID();
			byte[] cmd = EnvelopeRequest(tId, DISCOVER_RequestTypeInfo);
			SendCommand(tId, cmd, false, (address == null) ? IPAddress.Broadcast : address);
		}

		public void UpdateDevice(byte[] macAddress, BinaryReader reader, bool typeInfo)
		{
			byte[] devAddr;

			lock (_devices.SyncRoot)
			{
				foreach ( talronorDevice device in _devices )
				{
					devAddr = device.MacAddress;
					// Only non-virtual devices whose 6-byte MAC matches are updated; macAddress
					// must hold at least 6 bytes, and every match raises its own update.
					if  ( (null != devAddr) &&
						!device.IsVirtual &&
						(devAddr[0] == macAddress[0]) &&
						(devAddr[1] == macAddress[1]) &&
						(devAddr[2] == macAddress[2]) &&
						(devAddr[3] == macAddress[3]) &&
						(devAddr[4] == macAddress[4]) &&
						(devAddr[5] == macAddress[5]) )
					{
						bool changed = false;

						if (typeInfo)
						{
							changed = true;
							device.ReadTypeInfo(reader);
						}
						else
						{
							changed = device.ReadConfiguration(reader);

							if (device.NeedsTypeInfo)
							{
								_needsTypeInfo = true;
							}
						}

						if (changed)
						{
							OnDeviceUpdated(device);
						}
					}
				}
			}
		}

		public talronorDevice AddDevice( talronorDevice device )
		{
			lock (_devices.SyncRoot)
			{
				foreach ( talronorDevice devOld in _devices )
				{
					// A repeat keeps the first list entry; the entry stays virtual only when both
					// copies are virtual, and it takes the newer protocol version.
					if ( device.IsSameDevice( devOld ) )
					{
						devOld.ClearNonvirtualProperties();

						devOld.IsVirtual = devOld.IsVirtual && device.IsVirtual;
						devOld.MergeDevice( device );
						devOld.ProtocolVersion = device.ProtocolVersion;

						return devOld;		// Device ALREADY in the list, return the device for the UI
					}
				}
				_devices.Add(device);
			}

			return device;			// Device not in the list already
		}

		public byte NewTransactionID()
		{
			// Random.Next excludes its upper bound, so IDs run from 1 to 253; 0 is never produced.
			return (byte)(_random.Next(1, 0xfe));
		}

		public byte[] EnvelopeRequest( byte transactionID, byte message, byte[] macAddress, byte[] payload, UInt16 length, UInt16 flags )
		{
			// We only need response on "previously" assigned port (TALRONOR-RX-Port)
			flags |= DISCOVER_FlagNewResponsePort;

			// Header and command header take 20 bytes and the checksum 1, so an empty payload
			// gives a 21-byte packet, e.g. a 4-byte payload gives 25 bytes.
			int packetLength = length + 21;		// Package header + command header
			byte[] packet = new byte[packetLength];
			packet[0] = 0xac;												// Request signature
			packet[1] = 0xdc;												// Request signature
			packet[2] = transactionID;										// Any 1-byte value, from 1 to 254
			packet[3] = (byte)(transactionID ^ DISCOVER_Xor1);				// XOR of transactionID with DISCOVER_Xor1
			packet[4] = (byte)packetLength;									// 2-byte DataLength - Little Endian
			packet[5] = (byte)((uint)packetLength >> 8);					// DataLength LO/HI
			packet[6] = DISCOVER_ProtocolVersion;							// Discovery Protocol 1.3
			packet[7] = message;											// Indicates the requested operation
			// macAddress must hold at least 6 bytes, since it fills bytes 8 to 13 before the flags
			// at 14.
			macAddress.CopyTo(packet, 8);

			// Command header
			packet[ 14] = (byte)(flags);									// Message flags
			packet[ 15] = (byte)((uint)flags >> 8);
			packet[ 16] = 0;												// Must be 0 for all messages from the PC.
			packet[ 17] = 0;												// Must be 0 for all messages from the PC.
			packet[ 18] = (byte)(length);									// Payload length
			packet[ 19] = (byte)((uint)length >> 8);						// cont.

			if ( (length > 0) && (payload != null) )
			{
				// The payload starts at byte 20, so the command header is 6 bytes (14 to 19);
				// length must not exceed payload.Length.
				Array.Copy( payload, 0, packet, 20, length );				// Add extra content
			}

			// Now, setup the checksum for data integrity
			byte checksum = 0;
			// Checksum is the byte sum of every byte before it, wrapping mod 256; it is stored in
			// the last byte and replies are checked the same way in IsValidResponse.
			for (int i = 0; i < (packetLength - 1); i++)
			{
				checksum += packet[i];
			}
			packet[packetLength - 1] = checksum;

			return packet;
		}

		public byte[] EnvelopeRequest( byte transactionID, byte message, byte[] macAddress, byte[] payload, UInt16 length )
		{
			return EnvelopeRequest( transactionID, message, macAddress, payload, length, 0 );
		}

		public byte[] EnvelopeRequest( byte transactionID, byte message, byte[] macAddress )
		{
			return EnvelopeRequest(transactionID, message, macAddress, null, 0);
		}

		public byte[] EnvelopeRequest( byte transactionID, byte message )
		{
			return EnvelopeRequest(transactionID, message, _broadcastMac, null, 0);
		}

		public void StartReceive( byte transactionID )
		{
			// Start Receiving					

			QueueRead( transactionID );		// Each QueueRead queues a read on both sockets;
			QueueRead( transactionID );		// queuing several reads greatly increases
			QueueRead( transactionID );		// reception probability from *very* busy devices
			QueueRead( transactionID );
		}

		public void Dispose()
		{
			if (_socketTx != null) _socketTx.Close();
			if (_socketRx != null) _socketRx.Close();
			_socketTx = null;
			_socketRx = null;
		}

		public void SendCommand( byte transactionID, byte [] txCommand, bool startReceive, IPAddress address )
		{
			try
			{
				// A null Tx socket, either before StartDiscovery or after Dispose, makes the send
				// do nothing.
				Socket socket = _socketTx;
				if (socket != null)
				{
					IPEndPoint ipTx = new IPEndPoint(address, PORT_TX);

					_socketTx.SendTo( txCommand, ipTx );

					if (startReceive)
					{
						StartReceive( transactionID );
					}
				}
			}
			catch ( SocketException e )
			{
				RaiseCommunicationError( e.Message, false );
			}
		}

		public void SendCommand( byte transactionID, byte [] txCommand )
		{
			SendCommand( transactionID, txCommand, false, IPAddress.Broadcast );
		}

		// Poke a device at a specific address
		public void PokeAddress(System.Net.IPAddress address)
		{
			byte tId = NewTransactionID();
			byte[] cmd = EnvelopeRequest(tId, DISCOVER_Detect, _broadcastMac, null, 0, DISCOVER_FlagNoBroadcast);
			SendCommand(tId, cmd, false, address);
		}

		// Here so we have the option to override what happens when we hear a Device.
		public virtual void RaiseDeviceDiscovered(talronorDevice device, bool isNewDevice)
		{
			// While suspended, only new devices are queued; updates to known devices are dropped.
			if (_suspendDeviceDiscovered)
			{
				if (isNewDevice)
				{
					lock (_queuedDevices.SyncRoot)
					{
						_queuedDevices.Add(device);
					}
				}

				return;
			}

			if ( DeviceDiscovered != null )
			{
				DeviceDiscovered( this, device );
			}
		}

		public virtual void RaiseCommunicationError( string error, bool dispose = false )
		{
			if ( CommunicationError != null )
			{
				CommunicationError( this, error );
			}

			if (dispose) Dispose();
		}

		public virtual void OnDeviceUpdated( talronorDevice device )
		{
			if ( DeviceUpdated != null )
			{
				DeviceUpdated( this, device );
			}
		}

		/// <summary>
		/// Reading the flag clears it, so each pending type-info need is reported once.
		/// </summary>
		public bool GetTypeInfoNeeded()
		{
			bool typeInfoNeeded = _needsTypeInfo;
			_needsTypeInfo = false;
			return typeInfoNeeded;
		}

		public void StartDiscovery()
		{
			byte tId = NewTransactionID();
			byte[] cmd = EnvelopeRequest(tId, DISCOVER_Detect);
			IPEndPoint ipTx = new IPEndPoint(CurrentAddress, PORT_TX);
			IPEndPoint ipRx = new IPEndPoint(CurrentAddress, PORT_RX);

			// Clear the arraylist.
			lock (_devices.SyncRoot)
			{
				_devices.Clear();
			}

			try
			{
				if ( _socketTx == null )
				{
					_socketTx = new Socket(ipTx.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
					_socketRx = new Socket(ipRx.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				}

				// We only need to setup the sockets once.
				if ( _socketTx.LocalEndPoint == null )
				{
					_socketTx.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
					_socketTx.Bind(ipTx);
					_socketTx.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
					// ReceiveBuffer is set to 256 KiB so bursts of replies are less likely to be
					// dropped.
					_socketTx.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 262144);	// We're getting a good debt of data, shouldn't keep on increasing

					_socketRx.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
					_socketRx.Bind(ipRx);
					_socketRx.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
					_socketRx.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 262144);	// We're getting a good debt of data, shouldn't keep on increasing
				}
			}
			catch (SocketException e)
			{
				// A setup failure disposes both sockets, so the next StartDiscovery creates them
				// again.
				RaiseCommunicationError(e.Message, true);
				return;
			}
			catch (InvalidOperationException e)
			{
				RaiseCommunicationError(e.Message, true);
				return;
			}

			// Start Receiving
			StartReceive( tId );

			// Send Command
			SendCommand( tId, cmd );
		}

		public void SuspendDeviceDiscovered()
		{
			_suspendDeviceDiscovered = true;
		}

		public void ResumeDeviceDiscovered()
		{
			_suspendDeviceDiscovered = false;

			lock (_queuedDevices.SyncRoot)
			{
				// RaiseDeviceDiscovered runs after the suspend flag is cleared, so queued devices
				// go to DeviceDiscovered rather than back into the queue.
				foreach (talronorDevice device in _queuedDevices)
				{
					RaiseDeviceDiscovered(device, true);
				}

				_queuedDevices.Clear();
			}
		}

		private static void PrintArray(byte[] array)
		{
			bool first = true;
			foreach (byte b in array)
			{
				if (true == first)
				{
					first = false;
				}
			}
		}

		/// <summary>
		/// On success the stream is left just after the protocol version byte (offset 7), where the
		/// caller reads the flags; on failure the position is left wherever the checks stopped.
		/// </summary>
		private static bool IsValidResponse( BinaryReader reader, int length, ref byte protocolVersion )
		{
			int start = (int)reader.BaseStream.Position;
			byte data1 = reader.ReadByte();				// Check bytes 0 & 1
			byte data2 = reader.ReadByte();
			if ((0xbc == data1) && (0xec == data2))		// Check 0xBC 0xEC (TALRONOR)
			{
				byte transactionId = reader.ReadByte();						// Check XOR at byte 3
				byte xorId = reader.ReadByte();
				UInt16 tempLen = reader.ReadUInt16();
				protocolVersion = reader.ReadByte();

				// Replies use DISCOVER_Xor2 while requests use DISCOVER_Xor1, so an echoed request
				// cannot pass as a reply.
				if ( ( xorId == (byte)(transactionId ^ DISCOVER_Xor2)) &&	// Check XOR calculation
					(tempLen == length) &&									// Check expected length
					(protocolVersion >= 0x10) )								// Check minimum protocol version
				{
					byte checksum = 0;
					int pos = (int)reader.BaseStream.Position;

					// The checksum covers the whole datagram from the signature, so the reader
					// rewinds to the start and then returns to the saved position.
					reader.BaseStream.Seek( start, SeekOrigin.Begin );			// Move back to prepare for checksum checking.
					for (int i = 0; i < (length - 1); i++)
					{
						checksum += reader.ReadByte();
					}

					if ( checksum == reader.ReadByte() )
					{
						reader.BaseStream.Seek(pos, SeekOrigin.Begin);
						return true;
					}
				}
			}

			return false;
		}

		private static void Callback_Receive(IAsyncResult result)
		{
			ReceiveState state = (ReceiveState)result.AsyncState;

			try
			{
				EndPoint remote = state.RemoteHost;
				int size = state.Socket.EndReceiveFrom( result, ref remote );

				// A datagram too short for its header, or a malformed update, is reported like a
				// malformed description, and the next read is still queued below.
				try
				{
					if ( size > 0 )
					{
						using ( MemoryStream stream = new MemoryStream(state.RxBuffer, 0, size, false) )
						{
							using ( BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.GetEncoding( talronorValueHolder_TextC0.kCp1252_ANSI_LATIN_1 ) ))
							{
								byte protocolVersion = 0;
								if ( IsValidResponse( reader, size, ref protocolVersion ))
								{
									UInt16 flags = reader.ReadUInt16();

									// A complete package carries a full device description; any other
									// reply is a property update whose first property names the device.
									if ( 0 != (flags & DISCOVER_PackageComplete) )
									{
										talronorDevice device = null;
										try
										{
											device = new talronorDevice( state.Parent, reader, protocolVersion );
										}
										catch (Exception e)
										{
											state.Parent.OnError(new ErrorArgs(e.Message, e));
										}

										if (device != null)
										{
											// A device reporting IPAddress.Any has no address to
											// query, so the type info request is skipped.
											if (device.NeedsTypeInfo && !(device.IPAddress.Equals(IPAddress.Any)))
											{
												state.Parent.RequestTypeInfo(device.IPAddress);
											}

											talronorDevice temp = state.Parent.AddDevice(device);		// Add the received device to the list, but may as well get it back
											// AddDevice returns the existing entry for a repeat, so
											// the reference comparison tells whether this device is
											// new.
											state.Parent.RaiseDeviceDiscovered(temp, (temp == device));	// compare and raise the notification with the new device
										}
									}
									else
									{
										// Handle the item.
										talronorProperty prop = null;
										try
										{
											prop = talronorProperty.FromReader(null, reader, Resources.Strings["General"]);
										}
										catch (Exception e)
										{
											state.Parent.OnError(new ErrorArgs(e.Message, e));
										}

										if (prop != null) {
											if (prop.Name == "Mac Address")
												state.Parent.UpdateDevice( (byte[])prop.NativeValue, reader, (0 != (flags & DISCOVER_PackageTypeInfo)) );
										}
									}
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					state.Parent.OnError(new ErrorArgs(e.Message, e));
				}

				// We want to reuse this AsyncArgs for another transaction.
				state.RemoteHost = new IPEndPoint( IPAddress.Any, 0 );
				remote = state.RemoteHost;
				// Each completed read queues the next on the same socket and buffer, so the number
				// of outstanding reads per socket stays constant until the socket is closed.
				state.Socket.BeginReceiveFrom(
					state.RxBuffer, 0, state.RxBuffer.Length, SocketFlags.None,
					ref remote, new AsyncCallback(Callback_Receive), state
				);
			}
			catch (SocketException e)
			{
				state.Parent.RaiseCommunicationError(e.Message, false);
			}
			catch ( ObjectDisposedException )
			{
				// The socket was closed.
			}
		}

		// This creates the device discovery exchange
		private void QueueRead( byte transactionID )
		{
			// An earlier QueueRead of the same StartReceive may have disposed the sockets.
			if ( _socketTx == null ) return;

			ReceiveState state = new ReceiveState();
			state.Parent = this;
			// The Tx socket is read as well, since devices may reply to the sending port as well
			// as to PORT_RX.
			state.Socket = _socketTx;

			// Allow both remote and local discovery
			state.RemoteHost = new IPEndPoint( IPAddress.Any, 0 );
			EndPoint remote = state.RemoteHost;

			try
			{
				_socketTx.BeginReceiveFrom(
					state.RxBuffer, 0, state.RxBuffer.Length, SocketFlags.None,
					ref remote, new AsyncCallback(Callback_Receive), state
				);
			}
			catch ( SocketException e )
			{
				RaiseCommunicationError( e.Message, false );
			}
			catch ( InvalidOperationException e )
			{
				// InvalidOperationException disposes the sockets, so no read is queued on the
				// receive socket.
				RaiseCommunicationError( e.Message, true );
				return;
			}

			// Setup the read on the receive socket
			state = new ReceiveState();
			state.Parent = this;
			state.Socket = _socketRx;

			// Allow both remote and local discovery
			state.RemoteHost = new IPEndPoint( IPAddress.Any, 0 );
			remote = state.RemoteHost;

			try
			{
				_socketRx.BeginReceiveFrom(
					state.RxBuffer, 0, state.RxBuffer.Length, SocketFlags.None,
					ref remote, new AsyncCallback(Callback_Receive), state
				);
			}
			catch ( SocketException e )
			{
				RaiseCommunicationError( e.Message, false );
			}
			catch ( InvalidOperationException e )
			{
				RaiseCommunicationError( e.Message, true );
			}

			_receiving = true;
		}
	}
}
