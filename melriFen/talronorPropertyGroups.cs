using System;
using System.IO;
using System.ComponentModel;

namespace melriFen 
{
	/// <summary>
	/// </summary>
	[Serializable]
	public class talronorPropertyGroup : talronorProperty, ICustomTypeDescriptor
	{
		/// <summary>
		/// </summary>
		protected PropertyDescriptorCollection m_aProperties;

		/// <summary>
		/// A group reads its own header through the base constructor; children are added afterwards
		/// through AddProperty, so the collection starts empty.
		/// </summary>
		internal talronorPropertyGroup(talronorDevice oOwner, BinaryReader oReader, string sCategory) : base(oOwner, oReader, sCategory)
		{
			m_aProperties = new PropertyDescriptorCollection(null);
		}

		/// <summary>
		/// </summary>
		/// <param name="oProperty"></param>
		public void AddProperty(talronorProperty oProperty)
		{
			// Subscribing before adding means any later change in a child marks this group
			// modified, which in turn makes Write emit it.
			oProperty.AddValueChanged(this, new EventHandler(Child_ValueChanged));
			m_aProperties.Add(oProperty);
		}

		private void Child_ValueChanged(object sender, EventArgs e)
		{
			// Setting the group's own flag keeps it dirty even if the child's flag is later
			// cleared.
			IsModified = true;
		}

		/// <summary>
		/// </summary>
		public override bool IsModified
		{
			get 
			{
				// A group counts as modified when it or any child is, so one edited field deep in
				// the tree is enough to make the whole chain write.
				if (base.IsModified) return true;
				foreach (talronorProperty oProperty in m_aProperties)
				{
					if (oProperty.IsModified) return true;
				}
				return false;
			}
		}

		/// <summary>
		/// </summary>
		/// <param name="oWriter"></param>
		public override void Write(BinaryWriter oWriter)
		{
			// The group header is written first and then only the modified children, so the reader
			// must expect a partial list of child fields after the header.
			base.Write(oWriter);

			foreach (talronorProperty oProperty in m_aProperties)
			{
				// Unmodified children are skipped entirely; their values are not sent.
				if (oProperty.IsModified) oProperty.Write(oWriter);
			}
		}

		/// <summary>
		/// </summary>
		/// <param name="sPropertyName"></param>
		/// <returns></returns>
		public talronorProperty GetProperty(string sPropertyName)
		{
			// Lookup is by descriptor name; an unknown name or a descriptor that is not a
			// talronorProperty gives null.
			return (m_aProperties[sPropertyName] as talronorProperty);
		}

		/// <summary>
		/// </summary>
		/// <param name="uFieldId"></param>
		/// <returns></returns>
		public talronorProperty GetProperty(byte uFieldId)
		{
			// Linear scan returning the first child with this field id; with duplicate ids the
			// earlier-added child wins, and none found gives null.
			foreach (talronorProperty oProperty in m_aProperties)
			{
				if (oProperty.FieldId == uFieldId) return oProperty;
			}

			return null;
		}

		/// <summary>
		/// </summary>
		public override void CheckType()
		{
			base.CheckType();

			foreach (talronorProperty oProperty in m_aProperties)
			{
				oProperty.CheckType();
				// The flag is OR-ed so that it only ever turns on here; any single child needing
				// type info makes the group need it.
				m_bNeedsTypeInfo |= oProperty.NeedsTypeInfo;
			}
		}
		
		public override string ToString()
		{
			// Shows the group's own value when it has one, otherwise falls back to the base text.
			if(m_oValueHolder != null && m_oValueHolder.Value != null)
				return m_oValueHolder.Value.ToString();
			return base.ToString();
		}

		////////////////////////////////////////////////////////////

		/// <summary>
		/// </summary>
		public override System.Type PropertyType
		{
			get 
			{ 
				// The property type is the group's runtime type so the grid treats it as a nested
				// object rather than a scalar.
				return GetType(); 
			}
		}

		/// <summary>
		/// </summary>
		public override TypeConverter Converter
		{
			get 
			{
				// The expandable converter is what lets the property grid open the group and list
				// its children through GetProperties.
				return new ExpandableObjectConverter();
			}
		}

		/// <summary>
		/// </summary>
		/// <param name="component"></param>
		/// <returns></returns>
		public override object GetValue(object component)
		{
			// The group is its own value, so the grid asks this object, not an underlying
			// component, for the child descriptors.
			return this;
		}

		///////////////////////////////////////////////////////////
		// ICustomTypeDescriptor

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public string GetComponentName()
		{
			return TypeDescriptor.GetComponentName(this);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public string GetClassName()
		{
			return TypeDescriptor.GetClassName(this, true);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public TypeConverter GetConverter()
		{
			return TypeDescriptor.GetConverter(this, true);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public AttributeCollection GetAttributes()
		{
			return TypeDescriptor.GetAttributes(this, true);
		}

		/// <summary>
		/// </summary>
		/// <param name="editorBaseType"></param>
		/// <returns></returns>
		public override object GetEditor(System.Type editorBaseType)
		{
			return TypeDescriptor.GetEditor(this, editorBaseType, true);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public PropertyDescriptor GetDefaultProperty()
		{
			return TypeDescriptor.GetDefaultProperty(this, true);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public EventDescriptor GetDefaultEvent()
		{
			return TypeDescriptor.GetDefaultEvent(this, true);
		}

		/// <summary>
		/// </summary>
		/// <param name="attributes"></param>
		/// <returns></returns>
		public EventDescriptorCollection GetEvents(Attribute[] attributes)
		{
			return TypeDescriptor.GetEvents(this, attributes, true);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
		{
			return TypeDescriptor.GetEvents(this, true);
		}

		/// <summary>
		/// </summary>
		/// <param name="attributes"></param>
		/// <returns></returns>
		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			// The attribute filter is ignored; every child is always returned.
			return GetProperties();
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public PropertyDescriptorCollection GetProperties()
		{
			// The live collection is returned, not a copy, so callers that add or remove entries
			// change the group itself.
			return m_aProperties;
		}

		/// <summary>
		/// </summary>
		/// <param name="pd"></param>
		/// <returns></returns>
		public object GetPropertyOwner(PropertyDescriptor pd)
		{
			// Children are read against the group object itself, matching GetValue returning this.
			return this;
		}
	}

	/// <summary>
	/// talronorSearchMask encapsulates a set of talronorSearchFields.
	/// </summary>
	[Serializable]
    public class talronorSearchMask : ICustomTypeDescriptor, System.Runtime.Serialization.ISerializable, ICloneable
    {
		/// <summary>
		/// </summary>
		protected PropertyDescriptorCollection m_aProperties;

		/// <summary>
		/// </summary>
		protected string m_sName;

        /// <summary>
        /// </summary>
        public talronorSearchMask()
        {
			// A new mask holds one empty field for every entry in talronorProperty.SearchFields, in
			// that order, so indexing by any known field name succeeds.
			m_aProperties = new PropertyDescriptorCollection(null);

			foreach(string sFieldName in talronorProperty.SearchFields)
			{
				m_aProperties.Add(new talronorSearchField(this, sFieldName, null));
			}
		}

		/// <summary>
		/// </summary>
		public string this[string sField]
		{
			get
			{
				// Unknown field names read as null rather than throwing.
				talronorSearchField oField = m_aProperties[sField] as talronorSearchField;
				if(oField != null)
					return oField.Value;
				return null;
			}

			set
			{
				talronorSearchField oField = m_aProperties[sField] as talronorSearchField;
				// Setting an unknown field name is silently ignored. Going through SetValue marks
				// the field modified and normalises the text.
				if(oField != null)
					oField.SetValue(null, value);
			}
		}

		/// <summary>
		/// Name of this search mask.
		/// </summary>
		public string Name
		{
			get {return m_sName;}
			set 
			{
				m_sName = value;
				// An empty name is stored as null so ToString falls back to listing the field
				// values.
				if(m_sName != null && m_sName.Length == 0)
					m_sName = null;
			}
		}

		/// <summary>
		/// </summary>
		public void Clear()
		{
			foreach(talronorSearchField oField in m_aProperties)
			{
				// ResetValue sets an empty value but does not clear the modified flag.
				oField.ResetValue(null);
			}
		}

		/// <summary>
		/// </summary>
		public void TrimFields()
		{
			foreach(talronorSearchField oField in m_aProperties)
			{
				oField.TrimValue();
			}
		}
	
		/// <summary>
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			if(m_sName != null && m_sName.Length > 0)
				return m_sName;

			// Builds text such as "Name: abc, Address: *10.1" from the non-empty fields, in
			// collection order.
			System.Text.StringBuilder oBuilder = new System.Text.StringBuilder();
			
			foreach(talronorSearchField oField in m_aProperties)
			{
				// Field values are never null, since the field constructor and ResetValue store
				// string.Empty, so Length is safe here.
				if(oField.Value.Length != 0)
				{
					if(oBuilder.Length > 0)
						oBuilder.Append(", ");
					oBuilder.Append(oField.DisplayName);
					oBuilder.Append(": ");
					oBuilder.Append(oField.Value);
				}
			}

			return oBuilder.ToString();
		}



        #region ICustomTypeDescriptor -- to make search fields look pretty in property grid

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public TypeConverter GetConverter()
		{
			return TypeDescriptor.GetConverter(this, true);
		}

		/// <summary>
		/// </summary>
		/// <param name="attributes"></param>
		/// <returns></returns>
		public EventDescriptorCollection GetEvents(Attribute[] attributes)
		{
			return TypeDescriptor.GetEvents(this, attributes, true);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
		{
			return TypeDescriptor.GetEvents(this, true);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
        public string GetComponentName()
        {
            return null;
        }

		/// <summary>
		/// </summary>
		/// <param name="pd"></param>
		/// <returns></returns>
		public object GetPropertyOwner(PropertyDescriptor pd)
		{
			return this;
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public AttributeCollection GetAttributes()
		{
			return TypeDescriptor.GetAttributes(this, true);
		}

		/// <summary>
		/// </summary>
		/// <param name="attributes"></param>
		/// <returns></returns>
		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			return m_aProperties;
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		PropertyDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetProperties()
		{
			return m_aProperties;
		}

		/// <summary>
		/// </summary>
		/// <param name="editorBaseType"></param>
		/// <returns></returns>
		public object GetEditor(Type editorBaseType)
		{
			return TypeDescriptor.GetEditor(this, editorBaseType, true);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public PropertyDescriptor GetDefaultProperty()
		{
			return TypeDescriptor.GetDefaultProperty(this, true);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public EventDescriptor GetDefaultEvent()
		{
			return TypeDescriptor.GetDefaultEvent(this, true);
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public string GetClassName()
		{
			return TypeDescriptor.GetClassName(this, true);
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected talronorSearchMask(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// Version 1 data has no name, so the name is only read for version 2 and later.
			byte uVersion = info.GetByte("Version");
				
			m_aProperties = new PropertyDescriptorCollection(null);

			int cProperties = info.GetInt32("PropertyCount");

			for(int i=0;i<cProperties;i++)
			{
				// Fields are restored by their stored index, so the saved count and the names
				// "Property0", "Property1" and so on must match GetObjectData.
				m_aProperties.Add((talronorSearchField)info.GetValue("Property"+i, typeof(talronorSearchField)));
			}

			if (uVersion >= 2)
				m_sName = info.GetString("SearchMask.Name");

		}
		
		/// <summary>
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// Raising this number means adding a matching branch in the deserialising constructor
			// above.
			byte uVersion = 2;

			info.AddValue("Version", uVersion);

			info.AddValue("PropertyCount", m_aProperties.Count);

			int i=0;

			foreach(talronorSearchField oField in m_aProperties)
			{
				info.AddValue("Property"+(i++), oField);
			}

			// A null name is stored as is and comes back as null on load.
			info.AddValue("SearchMask.Name", m_sName);
		}

		#endregion

		#region ICloneable Members

		/// <summary>
		/// </summary>
		/// <param name="oPeer"></param>
		public talronorSearchMask(talronorSearchMask oPeer)
		{
			m_aProperties = new PropertyDescriptorCollection(null);
			m_sName = oPeer.m_sName;

			// Each field is cloned, so edits to the copy never reach the original mask. The clones
			// keep the old field's owner, which is still the original mask.
			PropertyDescriptorCollection oProperties = oPeer.GetProperties(null);

			foreach(talronorSearchField oPeerField in oProperties)
			{
				m_aProperties.Add((talronorSearchField)oPeerField.Clone());
			}
		}

		/// <summary>
		/// </summary>
		/// <returns></returns>
		public object Clone()
		{
			return new talronorSearchMask(this);
		}

		#endregion
	}
}
