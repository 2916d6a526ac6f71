/*
 * Holds a device's identity: hardware ID, hardware revision, software ID and a 16-bit controls
 * value. It formats them as text and serializes them through ISerializable. GetObjectData writes a
 * version byte and then the four fields by name, and the protected constructor reads them back
 * under the same names.
 */
using System;
using Microsoft.Win32;
using System.Runtime.Serialization;

namespace melriFen
{
    partial class talronorDevice
    {
        [Serializable()]
        public class CLSID: ISerializable
        {
            public byte uHardwareID;
            public byte uHardwareRevision;
            public byte uSoftwareID;
            public ushort uControls;

            public CLSID()
            {
            }

            public override string ToString()
            {
                // Gives hardware.revision.controls/software, with the controls value before the
                // software ID, so hardware 1, revision 2, controls 300 and software 5 give
                // "1.2.300/5".
                return string.Format("{0}.{1}.{2}/{3}", this.uHardwareID, this.uHardwareRevision, this.uControls, this.uSoftwareID);
            }

            #region ISerializable
            protected CLSID(SerializationInfo info, StreamingContext context)
            {
                // This constructor is invoked to deserialize a CLSID, serialized with the GetObjectData method. 
                info.GetByte("Version");

                // The version byte read above is not compared with anything, so every stored
                // version is read with this same four-field layout.
                this.uHardwareID = info.GetByte("HardwareID");
                this.uHardwareRevision = info.GetByte("HardwareRevision");
                this.uSoftwareID = info.GetByte("SoftwareID");
                this.uControls = info.GetUInt16("Controls");
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                // This method is invoked to serialize this object. 
                byte uVersion = 1;
                info.AddValue("Version", uVersion);

                info.AddValue("HardwareID", this.uHardwareID);
                info.AddValue("HardwareRevision", this.uHardwareRevision);
                info.AddValue("SoftwareID", this.uSoftwareID);
                info.AddValue("Controls", this.uControls);
            }
            #endregion ISerializable
        }
    }
}
