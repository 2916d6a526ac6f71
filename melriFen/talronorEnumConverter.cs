using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;

namespace melriFen
{
	/// <summary>
	/// Used to convert hash tables into enum types.
	/// </summary>
	class talronorEnumConverter : TypeConverter
	{
		private Hashtable _typeInfos;

		public talronorEnumConverter(Hashtable typeInfos)
		{
			_typeInfos = typeInfos;
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof(string))
			{
				return true;
			}
			return base.CanConvertFrom (context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(string))
			{
				return true;
			}
			return base.CanConvertTo (context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			//  If the value is a string, see if we have a valid enum value by name
			string s = value as string;
			if (s != null)
			{
				// Lookup by name is case sensitive, because the Hashtable uses the default
				// comparer.
				if (_typeInfos.ContainsKey(s))
				{
					return _typeInfos[s];
				}

				//  If the value is a string, see if we have a valid enum value by numeric representation
				byte uValue;
				if (byte.TryParse(s, out uValue))
				{
					// Any byte is accepted even when no name maps to it; "300" fails to parse and
					// falls through.
					return uValue;
				}
			}


			//  Otherwise, do the best we can and return 
			foreach (string sName in _typeInfos.Keys)
			{
				return _typeInfos[sName];	//  Return first value
			}
			return null;
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string))
			{
				if (value is byte)
				{
					foreach (string sName in _typeInfos.Keys)
					{
						// The cast throws unless every stored value is a boxed byte.
						if ((byte)_typeInfos[sName] == (byte)value)
						{
							return sName;
						}
					}
				}
				else if (value is string)
				{
					foreach (string sName in _typeInfos.Keys)
					{
						if (sName == (string)value)
						{
							return sName;
						}
					}
				}
			}
			return base.ConvertTo (context, culture, value, destinationType);
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new StandardValuesCollection(_typeInfos.Keys);
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			// Not exclusive, so the grid lets the user type a value outside the list, which
			// ConvertFrom then handles.
			return false;
		}
	}
}
