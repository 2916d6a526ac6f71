/*
 * Checks how talronorProperty reads a property record, turns the raw value into what a property
 * grid shows and edits, and writes the record back. Read parses bytes with no owner in category
 * "General", and Write serializes them with the same code page. Most tests pair the two to show
 * that a value survives a round trip, or how an edit changes the bytes. A flag in the record's
 * fourth byte picks hex text or colour display.
 */
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using melriFen;
using Xunit;

namespace briveRio.Tests
{
    public class ValueTests
    {
        /// <summary>
        /// Builds a property from a single record, with null as the owning device.
        /// </summary>
        static talronorProperty Read(params byte[] record)
        {
            return talronorProperty.FromReader(null, new BinaryReader(new MemoryStream(record), DeviceStandIn.Protocol.Cp1252), "General");
        }

        static byte[] Write(talronorProperty property)
        {
            var stream = new MemoryStream();
            property.Write(new BinaryWriter(stream, DeviceStandIn.Protocol.Cp1252));
            return stream.ToArray();
        }

        [Theory]
        [InlineData(new byte[] { 0x0B, 1, 5, 0, 0x2A })]
        [InlineData(new byte[] { 0x0B, 2, 6, 0, 0x34, 0x12 })]
        [InlineData(new byte[] { 0x0B, 3, 8, 0, 1, 2, 3, 4 })]
        [InlineData(new byte[] { 0x0B, 4, 7, 0, 2, (byte)'o', (byte)'k' })]
        [InlineData(new byte[] { 0x0B, 5, 8, 0, 127, 0, 0, 9 })]
        [InlineData(new byte[] { 0x0B, 6, 10, 0, 0x00, 0x13, 0x16, 1, 2, 3 })]
        [InlineData(new byte[] { 0x0B, 7, 5, 0, 1 })]
        [InlineData(new byte[] { 0x0B, 8, 5, 0, 2 })]
        public void RecordOfEachTypeIsWrittenBackAsItWasRead(byte[] record)
        {
            // Each inline record uses a different type byte from 1 to 8, and each must come back
            // byte for byte.
            Assert.Equal(record, Write(Read(record)));
        }

        [Fact]
        public void HexFieldsAreShownAndSetAsText()
        {
            // Flag 0x02 makes these show as hex text. The word's bytes 0x34, 0x12 are
            // little-endian, so it shows "1234".
            talronorProperty hexByte = Read(0x0A, 1, 5, 0x02, 0x2A), hexWord = Read(0x0B, 2, 6, 0x02, 0x34, 0x12);
            Assert.Equal(typeof(string), hexByte.PropertyType);
            Assert.Equal("2A", hexByte.GetValue(null));
            Assert.Equal("1234", hexWord.GetValue(null));

            // Hex text is parsed in either case, so "ff" gives 0xFF.
            hexByte.SetValue(null, "ff");
            hexWord.SetValue(null, "BEEF");
            Assert.Equal((byte)0xFF, hexByte.NativeValue);
            Assert.Equal((ushort)0xBEEF, hexWord.NativeValue);

            // A clone is shown and set as text too.
            talronorProperty byteCopy = (talronorProperty)hexByte.Clone(), wordCopy = (talronorProperty)hexWord.Clone();
            Assert.Equal(typeof(string), byteCopy.PropertyType);
            Assert.Equal(typeof(string), wordCopy.PropertyType);
            byteCopy.SetValue(null, "0A");
            wordCopy.SetValue(null, "0A0B");
            Assert.Equal((byte)0x0A, byteCopy.NativeValue);
            Assert.Equal((ushort)0x0A0B, wordCopy.NativeValue);
        }

        [Fact]
        public void ColourDwordIsShownAndSetAsAColour()
        {
            // Flag 0x80 marks a colour. The dword bytes 00 00 FF FF read little-endian as
            // 0xFFFF0000, which is alpha 255 and red 255, so the colour is opaque red.
            talronorProperty colour = Read(0x0B, 3, 8, 0x80, 0x00, 0x00, 0xFF, 0xFF);
            Assert.Equal(typeof(Color), colour.PropertyType);
            Assert.Equal(Color.FromArgb(255, 255, 0, 0).ToArgb(), ((Color)colour.GetValue(null)).ToArgb());

            colour.SetValue(null, Color.Blue);
            // Setting a Color stores its ARGB value as the dword.
            Assert.Equal((uint)Color.Blue.ToArgb(), colour.NativeValue);
        }

        [Fact]
        public void MacAddressIsParsedFromText()
        {
            // Hex groups are accepted in either case. Only six groups that start with 00-13-16
            // parse; any other prefix or group count gives null.
            Assert.Equal(new byte[] { 0x00, 0x13, 0x16, 0x0A, 0x0B, 0x0C }, talronorValueHolder_MacAddress.ParseMacAddress("00-13-16-0a-0B-0C"));
            Assert.Null(talronorValueHolder_MacAddress.ParseMacAddress("00-14-16-0A-0B-0C"));
            Assert.Null(talronorValueHolder_MacAddress.ParseMacAddress("00-13-16-0A-0B"));
            Assert.Null(talronorValueHolder_MacAddress.ParseMacAddress("00-13-16-0A-0B-0C-0D"));
            Assert.Equal(new byte[] { 0x00, 0x13, 0x16, 0xFF, 0xFF, 0xFF }, talronorValueHolder_MacAddress.ParseMacAddress("00-13-16-FF-FF-FF"));
            // The parser's number errors come as StringParseException, which the MAC parse catches.
            Assert.Equal(42, new StringParser(" 42").ReadInteger(true));
            Assert.Throws<StringParseException>(() => new StringParser("x").ReadInteger(false));
            // 99999999999 is too large for an int, so ReadInteger throws instead of wrapping.
            Assert.Throws<StringParseException>(() => new StringParser("99999999999").ReadInteger(false));

            talronorProperty mac = Read(0x07, 6, 10, 0, 0x00, 0x13, 0x16, 1, 2, 3);
            mac.SetValue(null, "00-13-16-00-00-09");
            // A MAC set as text reads back in the same upper-case, dash-separated form.
            Assert.Equal("00-13-16-00-00-09", mac.GetValue(null));
        }

        [Fact]
        public void InvalidIPAddressRaisesValidationError()
        {
            talronorProperty address = Read(0x08, 5, 8, 0, 127, 0, 0, 9);
            // The four value bytes are shown as dotted decimal text.
            Assert.Equal("127.0.0.9", address.NativeValue);
            int errors = 0;
            address.ValidationError += (sender, e) => errors++;

            address.SetValue(null, "127.0.0.10");
            Assert.Equal(0, errors);
            // Unparsable text raises ValidationError once, where the valid address before it
            // raised none.
            address.SetValue(null, "no address");
            Assert.Equal(1, errors);

            // An octet out of range writes no byte of the value, not the octets before it.
            address.NativeValue = "10.0.0.300";
            Assert.Equal(new byte[] { 0x08, 5, 4, 0 }, Write(address));
        }

        [Fact]
        public void EnumPropertyMadeFromAValueIsWrittenWithIt()
        {
            // A property made from a byte value reports byte as its type. It writes the same
            // record as type byte 8 in the round-trip theory.
            var mode = new talronorProperty(null, 0x0B, TALRONOR.TypeId.Enum, (byte)2);
            Assert.Equal(typeof(byte), mode.PropertyType);
            Assert.Equal(new byte[] { 0x0B, 8, 5, 0, 2 }, Write(mode));
        }

        [Fact]
        public void StringsLoseControlCharactersAndLinksGetALinkButton()
        {
            talronorProperty text = Read(0x0D, 4, 13, 0, 8, (byte)'a', 0x01, (byte)'b', (byte)'\t', (byte)'c', (byte)' ', (byte)'\r', (byte)'\n');
            // The 0x01 byte is dropped and the tab kept, and the trailing space, CR and LF are
            // trimmed, leaving "ab\tc".
            Assert.Equal("ab\tc", text.NativeValue);
            Assert.IsNotType<LinkButtonEditor>(text.GetEditor(typeof(UITypeEditor)));

            talronorProperty link = Read(0x0D, 4, 13, 0, 8, (byte)'h', (byte)'t', (byte)'t', (byte)'p', (byte)':', (byte)'/', (byte)'/', (byte)'x');
            Assert.IsType<LinkButtonEditor>(link.GetEditor(typeof(UITypeEditor)));
            Assert.Equal("http://x", link.GetValue(null).ToString());
        }
    }
}
