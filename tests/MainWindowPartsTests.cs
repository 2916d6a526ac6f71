/*
 * Exercises pieces the main window builds on: XML export and import of a device's configuration,
 * the sorted DeviceObservableCollection with its MAC replacement table, and the Device wrapper's
 * reaction to configuration read from the wire. Devices come from DeviceStandIn's default
 * descriptions read through StandInHarness.Read. Make rewrites a few fields so each test controls
 * ordering and MACs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using briveRio.Utils;
using DeviceStandIn;
using melriFen;
using Xunit;

namespace briveRio.Tests
{
    public class MainWindowPartsTests
    {
        static talronorDevice Panel() { return StandInHarness.Read(DeviceStandIn.DeviceStandIn.DefaultDevices()[0]); }

        /// <summary>
        /// Starts from the second default description and overwrites moniker, address, location and
        /// the last MAC byte, so the devices it makes differ only where a test needs them to.
        /// </summary>
        static Device Make(string moniker, string ipAddress, string location, byte macLast)
        {
            talronorDevice data = StandInHarness.Read(DeviceStandIn.DeviceStandIn.DefaultDevices()[1]);
            data["Moniker"] = moniker;
            data["IP Address"] = ipAddress;
            data["Location"] = location;
            data["Mac Address"] = new byte[] { 0x00, 0x13, 0x16, 0x00, 0x00, macLast };
            return new Device(data);
        }

        [Fact]
        public void ExportThenImportRestoresTheConfigurationAndRefusesAnotherMac()
        {
            talronorDevice panel = Panel();
            var server = (talronorPropertyGroup)panel.GetProperty("Server");
            string file = Path.GetTempFileName();
            try
            {
                // The export is taken before the two changes below, so the import has to undo
                // them.
                new XmlPropertyWriter().WritePropertiesIntoFile(panel, file);
                panel.Location = "Moved";
                server.GetProperty("Server Port").NativeValue = (ushort)1;

                new XmlPropertyReader().ReadProperties(panel, file);
                Assert.Equal("Rack 1", panel.Location);
                Assert.Equal((ushort)5000, server.GetProperty("Server Port").NativeValue);

                talronorDevice box = StandInHarness.Read(DeviceStandIn.DeviceStandIn.DefaultDevices()[1]);
                // The file's MAC differs from the second device's MAC, so the import is refused.
                // The unchanged "Rack 2" shows the refusal comes before any property is applied.
                Exception refused = Assert.Throws<Exception>(() => new XmlPropertyReader().ReadProperties(box, file));
                Assert.Contains("Mac", refused.Message);
                Assert.Equal("Rack 2", box.Location);
            }
            finally
            {
                // Runs even when an assertion fails, so no temp file is left behind.
                File.Delete(file);
            }
        }

        [Fact]
        public void DeviceListStaysSortedAndSortsByAddressTypeAndProperty()
        {
            Device alpha = Make("Alpha", "10.0.0.9", "9", 1), beta = Make("Beta", "10.0.0.10", "10", 2), gamma = Make("Gamma", "9.0.0.1", "100", 3);
            var list = new DeviceObservableCollection();
            list.SortedAdd(beta);
            list.SortedAdd(gamma);
            list.SortedAdd(alpha);
            // SortedAdd keeps one order whatever the order of the adds; here that order is alpha,
            // beta, gamma.
            Assert.Equal(new[] { alpha, beta, gamma }, list);

            list.SortByIPAddress(true);
            Assert.Equal(new[] { gamma, alpha, beta }, list);
            // All three are built from the same description, so the asserted order rests on how
            // the sort settles equal types.
            list.SortByDeviceType(false);
            Assert.Equal(new[] { gamma, beta, alpha }, list);
            // Numbers compare as numbers: 9 < 10 < 100, where text would give "10", "100", "9".
            list.SortByProperty("Location", true);
            Assert.Equal(new[] { alpha, beta, gamma }, list);
        }

        [Fact]
        public void AddingTheDeviceWithANewMacDropsTheOldOne()
        {
            Device old = Make("Box", "10.0.0.1", "", 0x40), moved = Make("Box", "10.0.0.1", "", 0x41);
            var list = new DeviceObservableCollection();
            list.SortedAdd(old);

            // Registers the moved device's MAC as the replacement for the old one, so the next
            // SortedAdd of the moved device removes the old entry instead of listing both.
            DeviceObservableCollection.AddNewMac(moved.MacAddressString, old.MacAddressString);
            list.SortedAdd(moved);
            Assert.Equal(new[] { moved }, list);

            DeviceObservableCollection.AddNewMac("00-13-16-00-00-42", moved.MacAddressString);
            // A new MAC may be registered only once; naming 00-13-16-00-00-42 again, even for a
            // different old MAC, throws.
            Assert.Throws<ArgumentException>(() => DeviceObservableCollection.AddNewMac("00-13-16-00-00-42", old.MacAddressString));
        }

        [Fact]
        public void ChangeOfAPropertyNotBoundDirectlyNeedsManualUpdate()
        {
            talronorDevice data = Panel();
            var device = new Device(data);
            var names = new List<string>();
            device.NeedsManualUpdate += (sender, e) => names.Add(e.PropertyName);

            // Location is bound directly and reaches device.Location. Network Name is not, and is
            // reported through NeedsManualUpdate instead.
            data.ReadConfiguration(StandInHarness.Records(
                new Field(0x0E, Field.TypeString, 0, "Network Name", "panel-z"),
                new Field(0x0C, Field.TypeString, 0, "Location", "Rack 5")));

            Assert.Contains("Network Name", names);
            Assert.DoesNotContain("Location", names);
            Assert.Equal("Rack 5", device.Location);
        }

        [Fact]
        public void ConfiguredDeviceStaysUpdatePendingUntilItsNextChange()
        {
            // A discovery that was never started sends nothing.
            talronorDevice data = StandInHarness.Read(DeviceStandIn.DeviceStandIn.DefaultDevices()[0], new talronorDevicesDiscovery());
            var device = new Device(data);

            // A second Configure leaves UpdatePending set; only configuration read afterwards
            // clears it.
            data.Configure();
            data.Configure();
            Assert.True(device.UpdatePending);

            data.ReadConfiguration(StandInHarness.Records(new Field(0x0C, Field.TypeString, 0, "Location", "Rack 5")));
            Assert.False(device.UpdatePending);
        }
    }
}
