using System;
using System.ComponentModel;

namespace melriFen
{
	/// <summary>
	/// This is substantially less capable than a talronorValueHolder. 
	/// All search fields are strings. However, it does support
	/// a rich syntax, with wildcards and exclusion.
	/// </summary>
	[Serializable()]
	public class talronorSearchField : PropertyDescriptor, System.Runtime.Serialization.ISerializable, ICloneable, System.Runtime.Serialization.IDeserializationCallback
	{
		/// <summary>
		/// </summary>
		protected object m_oOwner;

		/// <summary>
		/// </summary>
		protected string m_sName;

		/// <summary>
		/// </summary>
		protected string m_sValue;

		/// <summary>
		/// </summary>
		/// <param name="oOwner"></param>
		/// <param name="sName"></param>
		/// <param name="sValue"></param>
		public talronorSearchField(object oOwner, string sName, string sValue)
			:base(typeof(talronorSearchField).Name, null)
		{
			m_oOwner = oOwner;
			m_sName = sName;
			m_sValue = sValue == null ? string.Empty : sValue;
		}

		/// <summary>
		/// </summary>
		public object Owner
		{
			get {return m_oOwner;}
		}

		/// <summary>
		/// </summary>
		public string Value
		{
			get {return m_sValue;}
		}

		/// <summary>
		/// </summary>
		public void TrimValue()
		{
			// The value is lower-cased here and IsMatch lower-cases its input, so matching ignores
			// case.
			m_sValue = m_sValue.ToLower().Trim();

			if (m_sValue.Length>0)
			{
				// '!' to negate your search
				// '*' to do a substring search

				string sTemp = m_sValue;
				// Rebuilt as optional '!' then optional '*' then the text; for example " ! * Foo "
				// becomes "!*foo". A '!' after the '*' is kept as literal text.
				m_sValue = "";

				if(sTemp[0] == '!')
				{ 
					m_sValue += '!';
					sTemp = sTemp.Substring(1,sTemp.Length-1).Trim();
				}

				// The length check matters because a lone "!" leaves an empty remainder.
				if(sTemp.Length > 0 && sTemp[0] == '*')
				{
					m_sValue += '*';
					sTemp = sTemp.Substring(1,sTemp.Length-1).Trim();
				}

				m_sValue += sTemp;
			}

		}

		/// <summary>
		/// </summary>
		/// <param name="sString"></param>
		/// <returns></returns>
		public bool IsMatch(string sString)
		{
			bool bMatch = false;
			bool bNOT = false;

			string sMask = m_sValue;

			// An empty mask matches everything, including null.
			if (m_sValue.Length==0) return true;

			if (sMask[0] == '!')
			{
				sMask = sMask.Substring(1,sMask.Length-1);
				bNOT = true;
			}

			// A missing value matches only negated masks; "!abc" matches null, "abc" does not.
			if (sString == null) return bNOT;

			sString = sString.ToLower();

			if (sMask.Length > 0 && sMask[0]=='*')
			{
				bMatch = sString.IndexOf(sMask.Substring(1,sMask.Length-1))>=0;
			}
			else
			{
				// Without '*' the whole lower-cased string must equal the mask exactly.
				bMatch = sString == sMask;
			}
			
			// XOR applies the negation, so "!abc" is true for every value except "abc".
			return bMatch ^ bNOT;
		}

		#region PropertyDescriptor Members
        /// <summary>
        /// </summary>
		public override string Name
		{
			get {return m_sName;}
		}

		/// <summary>
		/// </summary>
		public override string Category
		{
			get{return null;}
		}

		/// <summary>
		/// </summary>
		public override string DisplayName
		{
			get
			{
				// Names missing from the well-known table are shown unchanged.
				string sDisplayName = talronorProperty.WellKnownFieldNames[m_sName];
				if(sDisplayName == null)
					return m_sName;
				return sDisplayName;
			}
		}

		/// <summary>
		/// </summary>
		public override Type ComponentType
		{
			// Uses the owner's type; a field built with a null owner would fail here.
			get { return m_oOwner.GetType();}
		}

		/// <summary>
		/// </summary>
		public override bool IsReadOnly
		{
			get {return false;}
		}

		/// <summary>
		/// </summary>
		public override Type PropertyType
		{
			get {return typeof(string);}
		}

		/// <summary>
		/// </summary>
		/// <param name="component"></param>
		/// <returns></returns>
		public override bool CanResetValue(object component)
		{
			return true;
		}

		/// <summary>
		/// </summary>
		/// <param name="component"></param>
		/// <returns></returns>
		public override object GetValue(object component)
		{
			return m_sValue;
		}

		/// <summary>
		/// </summary>
		/// <param name="component"></param>
		public override void ResetValue(object component)
		{
			m_sValue = string.Empty;
		}

		/// <summary>
		/// </summary>
		/// <param name="component"></param>
		/// <param name="value"></param>
		public override void SetValue(object component, object value)
		{
			m_bModified = true;
			// TrimValue runs after every set, so stored values are always in normalised form, e.g.
			// "!*foo". A null value would fail inside TrimValue.
			m_sValue = (string)value;
            TrimValue();
		}

		/// <summary>
		/// </summary>
		/// <param name="component"></param>
		/// <returns></returns>
		public override bool ShouldSerializeValue(object component)
		{
			return m_bModified;
		}

		/// <summary>
		/// </summary>
		[NonSerialized]
		protected bool m_bModified;

		/// <summary>
		/// </summary>
		public override bool IsBrowsable
		{
			get {return true;}
		}

		/// <summary>
		/// </summary>
		public override string Description
		{
			get 
			{
				return Resources.Strings["Description_SearchField"];
			}
		}

		/// <summary>
		/// </summary>
		public override AttributeCollection Attributes
		{
			get 
			{
				return new AttributeCollection(null);
			}
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected talronorSearchField(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			:base(typeof(talronorSearchField).Name, null)
		{
			byte uVersion = info.GetByte("Version");

			m_sName = info.GetString("Name");
			m_sValue = info.GetString("Value");
			m_oOwner = info.GetValue("Owner", typeof(object));
			// Version 2 stored the wildcard and negation as separate flags. They are folded back
			// into the prefix, '*' first and then '!', giving the "!*" order TrimValue expects.
			// Version 3 keeps them inside Value.
			if(uVersion == 2)
			{
				if(info.GetBoolean("SubString")) 
				{
					m_sValue = "*"+m_sValue;
				}
				
				if(info.GetBoolean("Not"))
				{
					m_sValue = "!"+m_sValue;
				}
			}
		}
		
		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// Only version 3 is written, so the SubString and Not entries are read but never
			// produced.
			byte uVersion = 3;

			info.AddValue("Version", uVersion);

			info.AddValue("Name", m_sName);
			info.AddValue("Value", m_sValue);
			info.AddValue("Owner", m_oOwner);
		}

		#endregion

		#region ICloneable Members

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public object Clone()
		{
			return new talronorSearchField(m_oOwner, m_sName, m_sValue);
		}

		#endregion

		#region IDeserializationCallback Members

		/// <summary>
		/// </summary>
		/// <param name="sender"></param>
		public void OnDeserialization(object sender)
		{
			// Normalises values after load, since older data may hold mixed case or spacing.
			TrimValue();
		}

		#endregion
	}
}
