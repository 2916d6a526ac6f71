/*
 * Checks device filtering by search masks. A talronorSearchMask holds one talronorSearchField per
 * property name, and each field normalizes its text in SetValue and decides a match in IsMatch. A
 * device matches only when its properties satisfy the whole mask. The tests cover devices read
 * from description bytes, the field syntax, and a mask's text and copies.
 */
using System.Collections.Generic;
using melriFen;
using Xunit;

namespace briveRio.Tests
{
    public class FilterTests
    {
        /// <summary>
        /// Builds a lone Moniker field on a fresh mask, so SetValue normalization and IsMatch can
        /// be tested without any device.
        /// </summary>
        static talronorSearchField Field(string value)
        {
            var field = new talronorSearchField(new talronorSearchMask(), "Moniker", null);
            field.SetValue(null, value);
            return field;
        }

        [Fact]
        public void MaskFiltersDevicesReadFromTheWireAsTheWindowFiltersItsList()
        {
            var devices = DeviceStandIn.DeviceStandIn.DefaultDevices();
            talronorDevice panel = StandInHarness.Read(devices[0]), box = StandInHarness.Read(devices[1]);
            var mask = new talronorSearchMask();
            // Spaces and case are dropped, so " *PANEL " works as a part match on "panel".
            mask["Moniker"] = " *PANEL ";
            mask["Detection State"] = "online";

            Assert.True(panel.Matches(mask));
            Assert.False(box.Matches(mask));
            // The "!" prefix flips the result, so the same panel now fails.
            mask["Detection State"] = "!online";
            Assert.False(panel.Matches(mask));
        }

        [Fact]
        public void SearchFieldSyntaxNegatesMatchesPartsAndIgnoresCase()
        {
            // Spaces are removed anywhere in the text and letters are lowered, which gives
            // "!*foo".
            Assert.Equal("!*foo", Field(" ! * Foo ").Value);
            Assert.True(Field("*foo").IsMatch("xFOOy"));
            Assert.False(Field("!*foo").IsMatch("xfooy"));
            Assert.True(Field("!*foo").IsMatch("bar"));
            Assert.True(Field("Foo").IsMatch("FOO"));
            // Without "*" the whole value must match, so "food" fails.
            Assert.False(Field("foo").IsMatch("food"));
            // A device without the field matches only a negated mask; an empty mask matches all.
            Assert.False(Field("foo").IsMatch(null));
            Assert.True(Field("!foo").IsMatch(null));
            Assert.True(Field("").IsMatch(null));
        }

        [Fact]
        public void MaskTextComesFromItsNameOrFilledFieldsAndACopyIsIndependent()
        {
            var mask = new talronorSearchMask();
            mask["Moniker"] = "*pan";
            mask["Location"] = "Rack 1";
            // Filled fields join as "Name: value" separated by ", ", with values lowered as
            // stored, so "Rack 1" shows as "rack 1".
            Assert.Equal("Moniker: *pan, Location: rack 1", mask.ToString());
            mask.Name = "Panels";
            Assert.Equal("Panels", mask.ToString());
            Assert.Equal("Panels", mask.Clone().ToString());
            mask.Name = "";
            Assert.Null(mask.Name);

            // The copy constructor gives a mask whose fields change apart from the source, as the
            // unchanged "*pan" below shows.
            var copy = new talronorSearchMask(mask);
            copy["Moniker"] = "other";
            copy.Clear();
            Assert.Equal("", copy.ToString());
            Assert.Equal("*pan", mask["Moniker"]);
        }
    }
}
