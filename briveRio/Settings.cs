/*
 * Holds the user settings as one shared instance that Read replaces from an XML file and Write
 * saves back, both through DataContractSerializer and the class's own ISerializable hooks.
 * GetObjectData and the serialization constructor must use the same keys, and some keys differ
 * from the field names, so renaming a key makes older files fail to load. Read and Write swallow
 * any error, so a missing or unreadable file leaves the defaults in place. Call Read before code
 * keeps a reference to Instance, because Read swaps in a new object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Windows;
using briveRio.Dialogs;
using melriFen;

namespace briveRio
{
	/// <summary>
	/// Persistent user settings of the application
	/// </summary>
	[Serializable]
	public sealed class Settings : ISerializable, IDeserializationCallback
	{
		/// <summary>
		/// DataContractSerializer needs these field types declared to read and write the
		/// ISerializable values. Each search field points back to its mask, so the serializers
		/// preserve object references.
		/// </summary>
		private static readonly Type[] s_knownTypes =
		{
			typeof(List<talronorSearchMask>),
			typeof(talronorSearchField),
			typeof(List<string>),
			typeof(List<int>),
			typeof(Point),
			typeof(WindowState),
			typeof(HostData)
		};

		/// <summary>
		/// Browsable(false) hides each field from a property grid; the initializers are the
		/// defaults used when no file loads.
		/// </summary>
		[Browsable(false)]
		public WindowState WindowState;

		[Browsable(false)]
		public bool EnableHostSelection;

		[Browsable(false)]
		public double WindowWidth = 800d;

		[Browsable(false)]
		public double WindowHeight = 480d;

		[Browsable(false)]
		public Point WindowPosition = new Point(100d, 100d);

		[Browsable(false)]
		public List<talronorSearchMask> Filters = new List<talronorSearchMask>();

		[Browsable(false)]
		public List<string> PropertyColumns = new List<string>();

		[Browsable(false)]
		public List<int> ColumnWidths = new List<int>();

		[Browsable(false)]
		public List<string> PokedAddresses = new List<string>();

		[Browsable(false)]
		public double SplitPosition = 200d;

		[Browsable(false)]
		public int MaxFilters = 8;

		[Browsable(false)]
		public bool VerboseNetworkErrors = true;

		[Browsable(false)]
		public string DevicePropertiesPath = string.Empty;

		[Browsable(false)]
		public HostData SelectedHost = new HostData(string.Empty, string.Empty);

		private static Settings s_instance = new Settings();


		private Settings()
		{
		}


		/// <summary>
		/// Field initializers run here too, but every key is then read; a missing key throws, Read
		/// swallows that, and the previous instance stays.
		/// </summary>
		private Settings(SerializationInfo info, StreamingContext context)
		{
			WindowWidth = info.GetDouble("MainWindowWidth");
			WindowHeight = info.GetDouble("MainWindowHeight");
			WindowPosition = (Point)info.GetValue("MainWindowPosition", typeof(Point));
			WindowState = (WindowState)info.GetValue("MainWindowState", typeof(WindowState));
			Filters = (List<talronorSearchMask>)info.GetValue("Filters", typeof(List<talronorSearchMask>));
			MaxFilters = info.GetInt32("MaxFilters");
			DevicePropertiesPath = info.GetString("DevicePropertiesPath");
			EnableHostSelection = info.GetBoolean("EnableHostSelection");
			SelectedHost = (HostData)info.GetValue("SelectedHost", typeof(HostData));
			SplitPosition = info.GetDouble("SplitPosition");
			// Stored under the key CustomColumns, not the field name.
			PropertyColumns = (List<string>)info.GetValue("CustomColumns", typeof(IList<string>));
			ColumnWidths = (List<int>)info.GetValue("ColumnWidths", typeof(IList<int>));
			PokedAddresses = (List<string>)info.GetValue("PokedAddresses", typeof(IList<string>));
			VerboseNetworkErrors = info.GetBoolean("VerboseNetworkErrors");
		}


		public static Settings Instance
		{
			// Returns whichever object the last successful Read installed, or the defaults.
			get { return s_instance; }
		}


		public static string FileName
		{
			get
			{
				// UserAppDataPath ends in the product version folder; dropping that last segment
				// keeps one settings file across versions.
				string path = System.Windows.Forms.Application.UserAppDataPath;
				path = path.Substring(0, path.LastIndexOf("\\"));
				return path + "\\briveRio.vsmconfig";
			}
		}


		public void AddPokedAddress(string address)
		{
			// Contains compares strings exactly, so two spellings of one address are both kept.
			if (!PokedAddresses.Contains(address))
			{
				PokedAddresses.Add(address);
			}
		}


		public static void Read()
		{
			try
			{
				using (var stream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
				{
					// The arguments are the known types, no item limit, extension data kept, and
					// object references preserved so that search fields can share their mask.
					var serializer = new DataContractSerializer(typeof(Settings), s_knownTypes, int.MaxValue, false, true, null);
					s_instance = (Settings)serializer.ReadObject(stream);
				}
			}
			catch (Exception)
			{
			}
		}


		public static void Write()
		{
			try
			{
				// FileMode.Create replaces any existing file.
				using (var stream = new FileStream(FileName, FileMode.Create, FileAccess.ReadWrite))
				{
					var serializer = new DataContractSerializer(typeof(Settings), s_knownTypes, int.MaxValue, false, true, null);
					serializer.WriteObject(stream, s_instance);
				}
			}
			catch (Exception)
			{
			}
		}


		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("MainWindowWidth", WindowWidth);
			info.AddValue("MainWindowHeight", WindowHeight);
			info.AddValue("MainWindowPosition", WindowPosition);
			info.AddValue("MainWindowState", WindowState);
			info.AddValue("SplitPosition", SplitPosition);
			info.AddValue("Filters", Filters);
			info.AddValue("MaxFilters", MaxFilters);
			info.AddValue("CustomColumns", PropertyColumns);
			info.AddValue("ColumnWidths", ColumnWidths);
			info.AddValue("PokedAddresses", PokedAddresses);
			info.AddValue("VerboseNetworkErrors", VerboseNetworkErrors);
			info.AddValue("DevicePropertiesPath", DevicePropertiesPath);
			info.AddValue("EnableHostSelection", EnableHostSelection);
			info.AddValue("SelectedHost", SelectedHost);
		}


		public void OnDeserialization(object sender)
		{
			// Rewrites each parseable address in IPAddress's canonical form, so
			// FE80:0000:0000:0000:0000:0000:0000:0001 becomes fe80::1; entries that don't parse
			// stay as they are.
			for (int i = 0; i < PokedAddresses.Count; i++)
			{
				IPAddress address;
				if (IPAddress.TryParse(PokedAddresses[i], out address))
				{
					PokedAddresses[i] = address.ToString();
				}
			}
		}
	}
}
