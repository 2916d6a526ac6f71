using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace melriFen
{
	[Serializable()]
	public class TypeEmitter : ISerializable
	{
		/// <summary>
		/// The namespace in which all talronor types will be emitted.
		/// </summary>
		public const string NAMESPACE_Emitted = "talronorEmitted";

		/// <summary>
		/// Our dynamic assembly
		/// </summary>
		protected static AssemblyBuilder s_emAssembly;

		/// <summary>
		/// Our dynamic module
		/// </summary>
		protected static ModuleBuilder s_emModule;

		/// <summary>
		/// Our singleton type emitter instance.
		/// </summary>
		protected static TypeEmitter s_oInstance;

		/// <summary>
		/// A hashtable storing all of our defined enums.
		/// </summary>
		protected Hashtable m_dicEnums = new Hashtable();

		/// <summary>
		/// Construct a new TypeEmitter.  This class should never be instanced
		/// outside of its own code.
		/// </summary>
		protected TypeEmitter()
		{

		}

		/// <summary>
		/// Define our static dynamic assembly and module and create our singleton instance.
		/// </summary>
		static TypeEmitter()
		{
			// The instance is created before the assembly and module exist, which is fine only
			// because the instance constructor touches neither.
			s_oInstance = new TypeEmitter();

			AppDomain oAppDomain = AppDomain.CurrentDomain;
			AssemblyName asm = new AssemblyName();
			asm.Name = NAMESPACE_Emitted;
			// RunAndSave lets the emitted enums be used in this process and also written out later
			// by SaveToAssembly.
			s_emAssembly = oAppDomain.DefineDynamicAssembly( asm, AssemblyBuilderAccess.RunAndSave );
			// The file name given here is the module's name inside the saved assembly; the final
			// true emits symbol information.
			s_emModule = s_emAssembly.DefineDynamicModule( "talronorEmittedModule", "talronorEmitted.dll", true);
		}

		/// <summary>
		/// Return our singleton instance.
		/// </summary>
		public static TypeEmitter Instance
		{
			get { return s_oInstance; }
		}

		/// <summary>
		/// Create and return a new enum builder.
		/// </summary>
		/// <param name="sName">Enum's name</param>
		/// <returns>A new enum builder</returns>
		protected static EnumBuilder GetEnumBuilder(string sName)
		{
			// Every emitted enum is byte-based and public under the talronorEmitted namespace, so
			// "Foo" becomes "talronorEmitted.Foo". Defining the same full name twice in one module
			// fails.
			return s_emModule.DefineEnum( NAMESPACE_Emitted + "." + sName, TypeAttributes.Public, typeof(byte) );
		}

		/// <summary>
		/// Emit a new enum type.
		/// </summary>
		/// <param name="sName">The name of the enumeration</param>
		/// <param name="aNames">The labels for the different values</param>
		/// <param name="aValues">The literal constants</param>
		/// <returns></returns>
		public Type EmitEnum( string sName, string[] aNames, byte[] aValues )
		{
			EnumBuilder emEnum = GetEnumBuilder(sName);
			// aValues must hold at least as many entries as aNames; a shorter array throws when
			// the index runs past its end.
			for (int i=0; i<aNames.Length; i++)
			{
				emEnum.DefineLiteral( aNames[i], aValues[i] );
			}
			Type tEnum = emEnum.CreateType();
			// Hashtable.Add throws on a duplicate name, so each name can be emitted only once per
			// instance.
			m_dicEnums.Add( sName, tEnum );
			return tEnum;
		}

		/// <summary>
		/// Find an emitted enum type by name
		/// </summary>
		/// <param name="sName">The name of the enumeration to look up</param>
		/// <returns></returns>
		public Type FindEnum( string sName )
		{
			// Returns null both for an unknown name and for a type whose entry was never filled
			// in.
			if (m_dicEnums.ContainsKey(sName))
			{
				return (Type)m_dicEnums[sName];
			}
			return null;
		}

		/// <summary>
		/// Load our singleton instance from the given streams.
		/// </summary>
		/// <param name="oFormatter">The serialization formatter</param>
		/// <param name="oStream">The stream containing the serialized data.</param>
		public static void Load( IFormatter oFormatter, Stream oStream )
		{
			// The serializing constructor fills the table with EnumHolder objects rather than
			// Types, so CreateTypes must run before FindEnum is used.
			object obj = oFormatter.Deserialize(oStream);
			// Replaces the singleton, so anything still holding the old instance sees the old
			// table.
			s_oInstance = (TypeEmitter)obj;
			s_oInstance.CreateTypes();
		}


		/// <summary>
		/// Save our singleton instance to the given streams.
		/// </summary>
		/// <param name="oFormatter">The serialization formatter</param>
		/// <param name="oStream">The stream to save the serialized data.</param>
		public static void Save( IFormatter oFormatter, Stream oStream )
		{
			oFormatter.Serialize( oStream, s_oInstance );
		}

		/// <summary>
		/// After an instance of the emitter has been loaded from a serialized stream, use
		/// this method to bind it to the current dynamic assembly.
		/// </summary>
		public void CreateTypes()
		{
			Hashtable dicEnums = new Hashtable();
			foreach (string sName in m_dicEnums.Keys)
			{
				// A type already built in this module under the same name is reused, because
				// defining it a second time would fail.
				Type tEnum = s_emModule.GetType(NAMESPACE_Emitted + "." + sName);
				if (tEnum == null)
				{
					EnumBuilder emEnum = GetEnumBuilder(sName);
					EnumHolder oValues = (EnumHolder)m_dicEnums[sName];
					tEnum = oValues.ToType(emEnum);
				}
				dicEnums.Add( sName, tEnum );
			}
			// Swaps in the new table only after every entry is resolved; an exception partway
			// through leaves the old table in place.
			m_dicEnums = dicEnums;
		}

		/// <summary>
		/// Copy an existing enum type
		/// </summary>
		/// <param name="tEnum">The type to copy</param>
		/// <param name="sNewName">The name of the new type</param>
		/// <returns></returns>
		public Type CopyEnum( Type tEnum, string sNewName )
		{
			// GetFields also returns the enum's value__ instance field, which the IsLiteral test
			// below skips.
			FieldInfo[] afiLiterals = tEnum.GetFields();

			if (sNewName == null)
			{
				sNewName = tEnum.Name;
			}

			EnumBuilder emEnum = GetEnumBuilder(sNewName);

			foreach (FieldInfo fi in afiLiterals)
			{
				if (fi.IsLiteral)
				{
					// The unboxing cast to byte throws unless the source enum's underlying type is
					// byte.
					emEnum.DefineLiteral( fi.Name, (byte)fi.GetValue(null) );
				}
			}

			Type tNewEnum = emEnum.CreateType();

			// Throws if sNewName is already in the table, even when the module has no type of that
			// name.
			m_dicEnums.Add( sNewName, tNewEnum );

			return tNewEnum;
		}

		/// <summary>
		/// Copy an existing enum under its own name.
		/// </summary>
		/// <param name="tEnum">The enum to copy</param>
		public void CopyEnum( Type tEnum )
		{
			CopyEnum( tEnum, null );
		}

		/// <summary>
		/// Load the COFF structure from the given COFF.
		/// </summary>
		/// <param name="sPath"></param>
		/// <returns></returns>
		protected byte[] LoadCoff( string sPath )
		{
			byte[] auCoff;

			if (File.Exists(sPath))
			{
				FileStream oStream = null;
				try
				{
					oStream = new FileStream(sPath,FileMode.Open,FileAccess.Read);
					// The whole file goes into one buffer, so a file larger than int.MaxValue
					// bytes cannot be read.
					auCoff = new byte[oStream.Length];
					oStream.Read( auCoff, 0, (int)oStream.Length );
					return auCoff;
				}
				catch (IOException)
				{
					//	Failed to load the file
				}
				finally
				{
					if (oStream != null)
					{
						oStream.Close();
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Load the specified assembly and extract all emitted types.  The named
		/// assembly must contain types which can be emitted.
		/// </summary>
		/// <param name="sPath"></param>
		public void LoadFromAssembly( string sPath )
		{
			byte[] auCoff = LoadCoff( sPath );

			if (auCoff != null)
			{
				// Loading from a byte array keeps the file itself unlocked after it has been read.
				Assembly assembly = Assembly.Load( auCoff );
				foreach (Type type in assembly.GetTypes())
				{
					if (type.IsEnum)
					{
						// Enums already present by name are skipped, so an existing definition
						// wins over one in the file.
						if (!m_dicEnums.ContainsKey(type.Name))
						{
							CopyEnum(type);
						}
					}
				}
			}
		}

		/// <summary>
		/// Ability to create and save an assembly containing all emitted
		/// types.  This has not been heavily tested, and may not work.
		/// </summary>
		/// <param name="sPath"></param>
		public static void SaveToAssembly( string sPath )
		{
			// Only works because the assembly was defined with RunAndSave; the path is handed to
			// AssemblyBuilder.Save unchanged.
			s_emAssembly.Save( sPath );
		}

		#region ISerializable Members

		/// <summary>
		/// A serializing constructor
		/// </summary>
		/// <param name="info">Serialization info</param>
		/// <param name="context">Serialization context</param>
		protected TypeEmitter(SerializationInfo info, StreamingContext context)
		{
			byte uVersion = info.GetByte("Version");
			int cEnums = info.GetInt32("EnumCount");

			for (int i=0; i<cEnums; i++)
			{
				// Keys are numbered from zero, matching the counter GetObjectData uses.
				string sName = info.GetString("Name" + i);
				EnumHolder oValues = (EnumHolder)info.GetValue("EnumHolder" + i, typeof(EnumHolder));
				m_dicEnums.Add( sName, oValues );
			}
		}

		/// <summary>
		/// Populate a serialization info object with our data.
		/// </summary>
		/// <param name="info">Serialization info</param>
		/// <param name="context">Serialization context</param>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			int i = 0;
			EnumHolder oValues;

			//	Version 1
			byte uVersion = 1;

			info.AddValue( "Version", uVersion );

			//	Enumerations
			info.AddValue( "EnumCount", m_dicEnums.Count );

			foreach (string sName in m_dicEnums.Keys)
			{
				// The table must hold Types here; holders loaded by the serializing constructor
				// only become Types once CreateTypes has run.
				Type t = (Type)m_dicEnums[sName];
				if (t.IsEnum)
				{
					oValues = new EnumHolder(t);
					info.AddValue( "Name" + i, sName );
					info.AddValue( "EnumHolder" + i, oValues );
					i += 1;
				}
			}
		}

		#endregion

		/// <summary>
		/// A helper class which holds the names and values for an enum type
		/// </summary>
		[Serializable()]
		protected class EnumHolder : ISerializable
		{
			/// <summary>
			/// A dictionary of enum string names
			/// </summary>
			protected Hashtable m_dicValues = new Hashtable();

			public EnumHolder( Type tEnum )
			{
				// Keeps only literal fields, so the instance field value__ is left out.
				FieldInfo[] afiLiterals = tEnum.GetFields();

				foreach (FieldInfo fi in afiLiterals)
				{
					if (fi.IsLiteral)
					{
						m_dicValues.Add( fi.Name, (byte)fi.GetValue(null) );
					}
				}
			}

			public Type ToType( EnumBuilder emEnum )
			{
				foreach (string sKey in m_dicValues.Keys)
				{
					// Hashtable order is not defined, so literals may be defined in an order that
					// differs from the source enum; the values stay the same.
					emEnum.DefineLiteral( sKey, m_dicValues[sKey] );
				}

				return emEnum.CreateType();
			}

			#region ISerializable Members

			protected EnumHolder(SerializationInfo info, StreamingContext context)
			{
				byte uVersion = info.GetByte("Version");
				m_dicValues = (Hashtable)info.GetValue( "Values", typeof(Hashtable) );
			}


			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				byte uVersion = 1;
				info.AddValue( "Version", uVersion );
				info.AddValue( "Values", m_dicValues );
			}

			#endregion
		}
	}
}
