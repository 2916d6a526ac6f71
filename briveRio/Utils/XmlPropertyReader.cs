/*
 * Loads an XML file shaped as DeviceProperties, then Device with a mac attribute, then Property or
 * PropertyGroup elements, and applies its values to a talronorDevice. ReadProperties checks each
 * Device's mac against the device and sends plain Property elements and PropertyGroup elements to
 * separate setters. Both setters end in SetConvertedPropertyValue, which turns the text into the
 * property's type through its TypeConverter. Unknown property names are skipped. Load errors, a
 * mac mismatch and failed conversions surface as exceptions.
 */
using System;
using System.ComponentModel;
using System.Xml;
using System.Windows;

using melriFen;

namespace briveRio.Utils
{
    public class XmlPropertyReader
    {
        private XmlDocument _document;

        public XmlPropertyReader()
        {
            _document = new XmlDocument();
        }

        public void ReadProperties(talronorDevice device, string filename)
        {
            try
            {
                _document.Load(filename);
            }
            catch (Exception)
            {
                // The underlying load error is replaced by a message that names only the file.
                throw new Exception(String.Format("Can't load file \"{0}\"", filename));
            }
            // The indexer returns null when the root element is not named DeviceProperties, so
            // such a file fails here with a NullReferenceException.
            XmlNodeList nodeDevices = _document["DeviceProperties"].GetElementsByTagName("Device");
            foreach (XmlElement nodeDevice in nodeDevices)
            {
                string mac = nodeDevice.GetAttribute("mac");

                // Every Device element must carry this device's MAC, and string.Equals compares
                // ordinally, so "AA:BB" and "aa:bb" do not match.
                if (!device.MacAddressString.Equals(mac))
                {
                    throw new Exception("Mac in configuration file is not equal with device Mac.");
                }


                XmlNodeList childNodes = nodeDevice.ChildNodes;
                foreach (XmlElement nodeChild in childNodes)
                {
                    if (nodeChild.Name.Equals("Property"))
                    {
                        // GetProperty looks the name up on the device; a null result is ignored
                        // inside SetNoneGroupProperties.
                        SetNoneGroupProperties(nodeChild.InnerText, device.GetProperty(nodeChild.Attributes["name"].Value));
                    }
                    else if (nodeChild.Name.Equals("PropertyGroup"))
                    {
                        string nameProperty = nodeChild.GetAttribute("name");

                        talronorProperty property = device.GetProperty(nameProperty);

                        // A group name the device doesn't know yields a null property, which is
                        // skipped like an unknown Property name.
                        if (property != null)
                            SetGroupProperties(nodeChild, property);
                    }
                }
            }
        }

        private void SetNoneGroupProperties(string nodeContent, talronorProperty property)
        {
            if (property != null)
            {
                SetConvertedPropertyValue(property, nodeContent);
            }
        }

        /// <summary>
        /// Applies the group's own value attribute first, then its writable children, each taking
        /// the text of the first sub-element whose name attribute matches.
        /// </summary>
        private void SetGroupProperties(XmlElement super, talronorProperty property)
        {
            XmlNodeList subNodes = super.ChildNodes;
            if (subNodes != null)
            {
                if (!property.IsReadOnly && !String.IsNullOrEmpty(super.GetAttribute("value")))
                {
                    SetConvertedPropertyValue(property, super.GetAttribute("value"));
                }
                // Children without a matching sub-element keep their current value, and
                // sub-elements naming no child are ignored.
                PropertyDescriptorCollection properties = property.GetChildProperties(property);
                if (properties != null)
                {
                    foreach (talronorProperty subpoperty in properties)
                    {
                        if (!subpoperty.IsReadOnly)
                        {
                            foreach (XmlElement subChild in subNodes)
                            {
                                string nameProperty = subChild.GetAttribute("name");
                                if (nameProperty.Equals(subpoperty.Name))
                                {
                                    SetConvertedPropertyValue(subpoperty, subChild.InnerText);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "1.5" reads the same on any locale. A property
        /// whose converter cannot read strings is left unchanged without an error, while a failed
        /// conversion or set is rethrown with the value and property name.
        /// </summary>
        private void SetConvertedPropertyValue(talronorProperty property, string stringValue)
        {
            TypeConverter converter = property.Converter;
            if (converter != null && converter.CanConvertFrom(typeof(String)))
            {
                try
                {
                    Object convertedValue = converter.ConvertFromInvariantString(stringValue);
                    property.SetValue(null, convertedValue);
                }
                catch (Exception)
                {
                    throw new Exception(String.Format("Can't set value \"{0}\" to property \"{1}\".",
                        stringValue, property.Name));
                }

            }
        }
    }
}
