// Stand-in for the TALRONOR network devices, which are hardware that cannot be had here.
// It answers the discovery protocol over loopback only: each device listens on its own
// loopback address (127.0.0.2, 127.0.0.3, ...), keeps its properties as state, encodes every
// reply from that state and applies what it is sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
	/// <summary>
	/// One property record of a device: a field id, a value type, flags, a name (sent only for
	/// custom ids) and a value; a group holds its child records.
	/// </summary>
	public sealed class Field
	{
		public const byte TypeByte = 1, TypeWord = 2, TypeDword = 3, TypeString = 4, TypeIPAddress = 5, TypeMacAddress = 6, TypeBool = 7, TypeEnum = 8;
		public const byte FlagReadOnly = 0x01, FlagLiteral = 0x08, FlagButton = 0x10, FlagGroup = 0x20, FlagChild = 0x40;

		public readonly byte Id, Type, Flags;
		public readonly string Name;
		public object Value;
		public readonly List<Field> Children = new List<Field>();

		public Field(byte id, byte type, byte flags, string name, object value, params Field[] children)
		{
			Id = id; Type = type; Flags = flags; Name = name; Value = value;
			Children.AddRange(children);
		}

		public Field Copy()
		{
			byte[] bytes = Value as byte[];
			return new Field(Id, Type, Flags, Name, bytes != null ? bytes.Clone() : Value, Children.Select(c => c.Copy()).ToArray());
		}

		public void Write(BinaryWriter writer)
		{
			var body = new MemoryStream();
			var bodyWriter = new BinaryWriter(body, Protocol.Cp1252);
			// Custom ids (0x80 set) carry their name, except the category id 0xFF.
			if ((Id & 0x80) != 0 && Id != 0xFF)
				bodyWriter.Write(Name);
			switch (Type)
			{
				case TypeByte: case TypeEnum: bodyWriter.Write((byte)Value); break;
				case TypeWord: bodyWriter.Write((ushort)Value); break;
				case TypeDword: bodyWriter.Write((uint)Value); break;
				case TypeString: bodyWriter.Write((string)Value); break;
				case TypeIPAddress: bodyWriter.Write(((IPAddress)Value).GetAddressBytes()); break;
				case TypeMacAddress: bodyWriter.Write((byte[])Value); break;
				case TypeBool: bodyWriter.Write((bool)Value); break;
			}
			bodyWriter.Flush();
			writer.Write(Id);
			writer.Write(Type);
			writer.Write((byte)(4 + body.Length));
			writer.Write(Flags);
			writer.Write(body.ToArray());
			foreach (Field child in Children)
				child.Write(writer);
		}

		/// <summary>
		/// Reads a value of this field's type from the value part of a record.
		/// </summary>
		public object ReadValue(BinaryReader reader)
		{
			switch (Type)
			{
				case TypeByte: case TypeEnum: return reader.ReadByte();
				case TypeWord: return reader.ReadUInt16();
				case TypeDword: return reader.ReadUInt32();
				case TypeString: return reader.ReadString();
				// Little-endian, so the four bytes keep their order; fewer end the stream.
				case TypeIPAddress: return new IPAddress(reader.ReadUInt32());
				case TypeMacAddress: return reader.ReadBytes(6);
				default: return reader.ReadBoolean();
			}
		}
	}

	/// <summary>
	/// A device: its loopback address, its records and the type records it gives for its enums.
	/// </summary>
	public sealed class Device
	{
		public const byte FieldMac = 7;

		public readonly IPAddress Address;
		public readonly List<Field> TypeInfo;
		private readonly List<Field> _startFields;
		private List<Field> _fields;

		public Device(IPAddress address, IEnumerable<Field> fields, IEnumerable<Field> typeInfo)
		{
			Address = address;
			_startFields = fields.ToList();
			TypeInfo = typeInfo.ToList();
			Reset();
		}

		public byte[] Mac
		{
			get { lock (this) return (byte[])_fields.First(f => f.Id == FieldMac).Value; }
			set { lock (this) _fields.First(f => f.Id == FieldMac).Value = value; }
		}

		/// <summary>
		/// The value of a record or group child by its name, null for an unknown name.
		/// </summary>
		public object this[string name]
		{
			get
			{
				lock (this)
				{
					Field field = _fields.Concat(_fields.SelectMany(f => f.Children)).FirstOrDefault(f => f.Name == name);
					return field == null ? null : field.Value;
				}
			}
		}

		public void Reset()
		{
			lock (this) _fields = _startFields.Select(f => f.Copy()).ToList();
		}

		public byte[] Description()
		{
			lock (this) return Records(_fields);
		}

		/// <summary>
		/// The device's Mac Address record, then the given records: the form of type info and of
		/// an update.
		/// </summary>
		public byte[] MacAndRecords(IEnumerable<Field> fields)
		{
			lock (this) return Records(new[] { _fields.First(f => f.Id == FieldMac) }.Concat(fields));
		}

		/// <summary>
		/// Applies SetProperties records (written without custom names): child records belong to
		/// the group before them, read-only and unknown fields and values too short for their type
		/// are left alone. Returns the names of the known fields it was sent, applied or not.
		/// </summary>
		public List<string> Apply(byte[] payload)
		{
			var received = new List<string>();
			lock (this)
			{
				Field group = null;
				int pos = 0;
				while (pos + 4 <= payload.Length && payload[pos] != 0)
				{
					byte id = payload[pos], flags = payload[pos + 3];
					int length = payload[pos + 2];
					List<Field> candidates = (flags & Field.FlagChild) != 0 ? (group != null ? group.Children : new List<Field>()) : _fields;
					Field field = candidates.FirstOrDefault(f => f.Id == id);
					if ((flags & Field.FlagChild) == 0)
						group = (flags & Field.FlagGroup) != 0 ? field : null;
					if (field != null)
					{
						received.Add(field.Name);
						if ((field.Flags & Field.FlagReadOnly) == 0)
						{
							try
							{
								field.Value = field.ReadValue(new BinaryReader(new MemoryStream(payload, pos + 4, length - 4), Protocol.Cp1252));
							}
							catch (EndOfStreamException)
							{
								// A value shorter than its type: the field keeps its value.
							}
						}
					}
					pos += length;
				}
			}
			return received;
		}

		/// <summary>
		/// The records, then the terminator.
		/// </summary>
		public static byte[] Records(IEnumerable<Field> fields)
		{
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream, Protocol.Cp1252);
			foreach (Field field in fields)
				field.Write(writer);
			writer.Write((byte)0);
			writer.Flush();
			return stream.ToArray();
		}
	}

	public static class Protocol
	{
		public const int PortRequests = 50233;
		public const int PortReplies = 50232;
		public const byte ProtocolVersion = 0x11;
		public const byte Detect = 0x01, SetMac = 0x06, SetProperties = 0x07, RequestTypeInfo = 0x08, Reset = 0x09;
		public const ushort FlagDescription = 0x01, FlagTypeInfo = 0x02;
		public static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);

		public static byte Checksum(byte[] data, int count)
		{
			byte sum = 0;
			for (int i = 0; i < count; i++)
				sum += data[i];
			return sum;
		}

		public static byte[] Reply(byte transactionId, ushort flags, byte[] records)
		{
			int length = 9 + records.Length + 1;
			var packet = new byte[length];
			packet[0] = 0xBC;
			packet[1] = 0xEC;
			packet[2] = transactionId;
			packet[3] = (byte)(transactionId ^ 0x43);
			packet[4] = (byte)length;
			packet[5] = (byte)(length >> 8);
			packet[6] = ProtocolVersion;
			packet[7] = (byte)flags;
			packet[8] = (byte)(flags >> 8);
			records.CopyTo(packet, 9);
			packet[length - 1] = Checksum(packet, length - 1);
			return packet;
		}
	}

	/// <summary>
	/// Answers requests for its devices: a broadcast reaches every device whose MAC the request
	/// names (FF-FF-FF-FF-FF-FF names all), a unicast to a device's address that device alone.
	/// Datagrams with a wrong signature, length or checksum, or from outside loopback, are dropped.
	/// </summary>
	public sealed class DeviceStandIn : IDisposable
	{
		public readonly List<Device> Devices;
		private readonly List<Socket> _sockets = new List<Socket>();
		private volatile bool _disposed;

		public DeviceStandIn() : this(DefaultDevices())
		{
		}

		public DeviceStandIn(IEnumerable<Device> devices)
		{
			Devices = devices.ToList();
			Listen(IPAddress.Any, null);
			foreach (Device device in Devices)
				Listen(device.Address, device);
		}

		private void Listen(IPAddress address, Device only)
		{
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			socket.Bind(new IPEndPoint(address, Protocol.PortRequests));
			_sockets.Add(socket);
			new Thread(() => Receive(socket, only)) { IsBackground = true }.Start();
		}

		private void Receive(Socket socket, Device only)
		{
			var buffer = new byte[2048];
			while (!_disposed)
			{
				EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
				int size;
				try
				{
					size = socket.ReceiveFrom(buffer, ref remote);
				}
				catch (Exception)
				{
					continue;
				}
				var sender = (IPEndPoint)remote;
				if (IPAddress.IsLoopback(sender.Address))
					Handle(buffer, size, sender.Address, only);
			}
		}

		private void Handle(byte[] data, int size, IPAddress sender, Device only)
		{
			if (size < 21 || data[0] != 0xAC || data[1] != 0xDC || data[3] != (byte)(data[2] ^ 0x23)
				|| (data[4] | data[5] << 8) != size || Protocol.Checksum(data, size - 1) != data[size - 1])
				return;

			byte transactionId = data[2], message = data[7];
			byte[] mac = data.Skip(8).Take(6).ToArray();
			byte[] payload = data.Skip(20).Take(data[18] | data[19] << 8).ToArray();
			var replyTo = new IPEndPoint(sender, Protocol.PortReplies);

			foreach (Device device in only != null ? new List<Device> { only } : Devices)
			{
				if (!mac.All(b => b == 0xFF) && !mac.SequenceEqual(device.Mac))
					continue;

				switch (message)
				{
					case Protocol.Detect:
						break;
					case Protocol.RequestTypeInfo:
						Send(device, replyTo, Protocol.Reply(transactionId, Protocol.FlagTypeInfo, device.MacAndRecords(device.TypeInfo)));
						continue;
					case Protocol.SetProperties:
						// Reports the records it was sent as a trace message, in an update (flags 0).
						var trace = new Field(0xFE, Field.TypeString, 0, "Trace", "Received: " + string.Join(", ", device.Apply(payload)));
						Send(device, replyTo, Protocol.Reply(transactionId, 0, device.MacAndRecords(new[] { trace })));
						break;
					case Protocol.SetMac:
						device.Mac = payload.Take(6).ToArray();
						break;
					case Protocol.Reset:
						device.Reset();
						break;
					default:
						continue;
				}
				Send(device, replyTo, Protocol.Reply(transactionId, Protocol.FlagDescription, device.Description()));
			}
		}

		private void Send(Device device, IPEndPoint to, byte[] packet)
		{
			// Sent from the device's own socket, so the reply comes from the device's address.
			Socket socket = _sockets[Devices.IndexOf(device) + 1];
			try
			{
				socket.SendTo(packet, to);
			}
			catch (Exception)
			{
				// A closed socket or an unreachable requester: the reply is lost, as on a network.
			}
		}

		public void Dispose()
		{
			_disposed = true;
			foreach (Socket socket in _sockets)
				socket.Close();
		}

		/// <summary>
		/// A studio panel at 127.0.0.2 with every kind of record, and a GPIO box at 127.0.0.3
		/// whose MAC lies outside 00-13-16.
		/// </summary>
		public static List<Device> DefaultDevices()
		{
			const byte RO = Field.FlagReadOnly;
			var panel = new Device(IPAddress.Parse("127.0.0.2"), new[]
			{
				new Field(0xFF, Field.TypeByte, 0, null, (byte)1),
				new Field(0x01, Field.TypeByte, RO, "Hardware ID", (byte)1),
				new Field(0x02, Field.TypeByte, RO, "Hardware Revision", (byte)1),
				new Field(0x03, Field.TypeByte, RO, "Software ID", (byte)1),
				new Field(0x04, Field.TypeWord, RO, "Controls", (ushort)0),
				new Field(0x05, Field.TypeString, 0, "Moniker", "Studio Panel"),
				new Field(0x06, Field.TypeWord, RO, "Software Version", (ushort)0x0105),
				new Field(0x0A, Field.TypeByte, 0, "ID", (byte)2),
				new Field(0x0C, Field.TypeString, 0, "Location", "Rack 1"),
				new Field(0x0D, Field.TypeString, 0, "Comment", "Main"),
				new Field(0xFF, Field.TypeString, 0, null, "Network"),
				new Field(0x07, Field.TypeMacAddress, RO, "Mac Address", new byte[] { 0x00, 0x13, 0x16, 0x00, 0x00, 0x02 }),
				new Field(0x08, Field.TypeIPAddress, 0, "IP Address", IPAddress.Parse("127.0.0.2")),
				new Field(0x09, Field.TypeIPAddress, 0, "IP Mask", IPAddress.Parse("255.0.0.0")),
				new Field(0x12, Field.TypeIPAddress, 0, "Gateway", IPAddress.Parse("127.0.0.1")),
				new Field(0x0E, Field.TypeString, 0, "Network Name", "panel-a"),
				new Field(0x0F, Field.TypeBool, 0, "Dhcp Address", false),
				new Field(0xFF, Field.TypeByte, 0, null, (byte)4),
				new Field(0x90, Field.TypeEnum, 0, "Mode", (byte)1),
				new Field(0x91, Field.TypeEnum, 0, "Backup Mode", (byte)0),
				new Field(0x92, Field.TypeBool, Field.FlagButton, "Identify", false),
				new Field(0x93, Field.TypeString, 0, "Web Page", "http://127.0.0.2/"),
				new Field(0x94, Field.TypeString, Field.FlagGroup, "Server", "Primary",
					new Field(0x95, Field.TypeIPAddress, Field.FlagChild, "Server Address", IPAddress.Parse("127.0.0.1")),
					new Field(0x96, Field.TypeWord, Field.FlagChild, "Server Port", (ushort)5000)),
				new Field(0xFE, Field.TypeString, 0, "Trace", "Studio Panel ready"),
			}, new[]
			{
				// Mode's members follow its header; Backup Mode copies the type of field 0x90.
				new Field(0x90, Field.TypeByte, 0, "Mode", (byte)0),
				new Field(0x80, Field.TypeByte, Field.FlagLiteral, "Off", (byte)0),
				new Field(0x80, Field.TypeByte, Field.FlagLiteral, "On", (byte)1),
				new Field(0x80, Field.TypeByte, Field.FlagLiteral, "Auto", (byte)2),
				new Field(0x91, Field.TypeByte, 0, "Backup Mode", (byte)0x90),
			});
			var gpioBox = new Device(IPAddress.Parse("127.0.0.3"), new[]
			{
				new Field(0xFF, Field.TypeByte, 0, null, (byte)1),
				new Field(0x01, Field.TypeByte, RO, "Hardware ID", (byte)1),
				new Field(0x02, Field.TypeByte, RO, "Hardware Revision", (byte)0),
				new Field(0x03, Field.TypeByte, RO, "Software ID", (byte)4),
				new Field(0x04, Field.TypeWord, RO, "Controls", (ushort)8),
				new Field(0x05, Field.TypeString, 0, "Moniker", "GPIO Box"),
				new Field(0x06, Field.TypeWord, RO, "Software Version", (ushort)0x0200),
				new Field(0x0A, Field.TypeByte, 0, "ID", (byte)3),
				new Field(0x0C, Field.TypeString, 0, "Location", "Rack 2"),
				new Field(0x0D, Field.TypeString, 0, "Comment", ""),
				new Field(0xFF, Field.TypeByte, 0, null, (byte)2),
				new Field(0x07, Field.TypeMacAddress, RO, "Mac Address", new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x03 }),
				new Field(0x08, Field.TypeIPAddress, 0, "IP Address", IPAddress.Parse("127.0.0.3")),
				new Field(0x09, Field.TypeIPAddress, 0, "IP Mask", IPAddress.Parse("255.0.0.0")),
				new Field(0x12, Field.TypeIPAddress, 0, "Gateway", IPAddress.Parse("127.0.0.1")),
				new Field(0x0E, Field.TypeString, 0, "Network Name", "gpio-b"),
				new Field(0x0F, Field.TypeBool, 0, "Dhcp Address", false),
			}, new Field[0]);
			return new List<Device> { panel, gpioBox };
		}

		public static void Main()
		{
			using (var standIn = new DeviceStandIn())
			{
				foreach (Device device in standIn.Devices)
					Console.WriteLine("{0} {1} at {2}", device["Moniker"], BitConverter.ToString(device.Mac), device.Address);
				Console.WriteLine("Answering on port {0} over loopback; Ctrl+C stops.", Protocol.PortRequests);
				var stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
				stop.WaitOne();
			}
		}
	}
}
