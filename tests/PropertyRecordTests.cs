/*
 * Checks that a custom record with id 0x81, which carries its own name, is read into a
 * talronorProperty with that name and value, and that writing it back drops the name and keeps the
 * value.
 */
using System.IO;
using System.Text;
using melriFen;
using Xunit;

namespace briveRio.Tests
{
    public class PropertyRecordTests
    {
        [Fact]
        public void CustomStringRecordIsReadAndWrittenBackWithoutItsName()
        {
            // Custom field 0x81 "Label", type String, flags 0, value "abc".
            byte[] record = { 0x81, 0x04, 0x0B, 0x00, 0x05, (byte)'L', (byte)'a', (byte)'b', (byte)'e', (byte)'l', 0x03, (byte)'a', (byte)'b', (byte)'c' };
            // Reads with no owning device under the category "General", using the 1252 code page
            // for the name and text bytes.
            var property = talronorProperty.FromReader(null, new BinaryReader(new MemoryStream(record), Encoding.GetEncoding(1252)), "General");

            Assert.Equal("Label", property.Name);
            Assert.Equal("abc", property.NativeValue);

            var stream = new MemoryStream();
            property.Write(new BinaryWriter(stream, Encoding.GetEncoding(1252)));
            Assert.Equal(new byte[] { 0x81, 0x04, 0x08, 0x00, 0x03, (byte)'a', (byte)'b', (byte)'c' }, stream.ToArray());
        }
    }
}
