/*
 * Writes a device's properties as XML in the DeviceProperties, Device, Property and PropertyGroup
 * shape that XmlPropertyReader reads. WritePropertiesIntoFile creates a new XmlWriter for each
 * call and writes the head, the properties and the foot in that order. The two end-element calls
 * in WriteFoot close the Device and DeviceProperties elements opened in WriteHead, so the two
 * methods must stay paired. Groups are written with their name, an optional value and their
 * writable children. A standalone property is written only when it is writable.
 */
using System;
using System.ComponentModel;
using System.Xml;
using System.IO;
using melriFen;

namespace briveRio.Utils
{
    public class XmlPropertyWriter
    {
        private XmlWriter _writer;
        private XmlWriterSettings _writerSettings;
    
        public XmlPropertyWriter()
        {
            _writerSettings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "    "
            };
        }

        /// <summary>
        /// The file is overwritten. The writer is closed even on a failure, which may leave the
        /// file incomplete.
        /// </summary>
        public void WritePropertiesIntoFile(talronorDevice device, string filename)
        {
            if (device != null)
            {
                InitWriter(filename);
                try
                {
                    _writer.WriteStartDocument();
                    WriteHead(device.MacAddressString);
                    WriteProperties(ref device);
                    WriteFoot();
                }
                finally
                {
                    _writer.Close();
                }
            }
            else
            {
                // A null device throws before any file is created or touched.
                throw new ArgumentNullException();
            }
        }

        private void InitWriter(string filename)
        {
            _writer = XmlWriter.Create(filename, _writerSettings);
        }

        private void WriteHead(string mac)
        {
            _writer.WriteStartElement("DeviceProperties");
            _writer.WriteStartElement("Device");
            _writer.WriteAttributeString("mac", mac);
        }

        private void WriteFoot()
        {
            _writer.WriteEndElement();
            _writer.WriteEndElement();
            _writer.WriteEndDocument();
        }

        private void WriteProperties(ref talronorDevice device)
        {
            foreach (talronorProperty property in device.GetProperties())
            {
                if (property.IsGroup)
                {

                    _writer.WriteStartElement("PropertyGroup");
                    _writer.WriteAttributeString("name", property.Name);
                   
                    // The value attribute is left out when its text is empty, which matches the
                    // reader applying a group value only when the attribute is non-empty.
                    if (!String.IsNullOrEmpty(property.NativeValue.ToString()))
                    {
                        _writer.WriteAttributeString("value", property.NativeValue.ToString());
                    }

                    PropertyDescriptorCollection subproperties = property.GetChildProperties(property);
                    foreach (talronorProperty subproperty in subproperties)
                    {
                        if (!subproperty.IsReadOnly)
                        {
                            // Children with a null value produce no element through WriteProperty,
                            // so reading the file back leaves them unchanged.
                            WriteProperty(subproperty.Name, subproperty.NativeValue);
                        }
                    }
                    _writer.WriteEndElement();
                }
                else
                {
                    // The reader does not check IsReadOnly for standalone properties, so skipping
                    // them here keeps read-only values out of the file.
                    if (!property.IsReadOnly)
                    {
                        WriteProperty(property.Name, property.NativeValue);
                    }
                }
            }
        }

        private void WriteProperty(string propertyName, object value)
        {
            if (value != null)
            {
                _writer.WriteStartElement("Property");
                _writer.WriteAttributeString("name", propertyName);
                // WriteValue formats with XML schema rules that do not depend on culture; for
                // example, true becomes "true" and 1.5 becomes "1.5", which the reader's
                // invariant-culture conversion accepts.
                _writer.WriteValue(value);
                _writer.WriteEndElement();
            }
        }
    }
}
