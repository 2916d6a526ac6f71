using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using melriFen;
using Microsoft.Win32;
using Xunit;

namespace briveRio.Tests
{
    public class DeviceTests
    {
        // A key of the tests' own under the current user (Mono keeps the registry in files).
        const string TestKey = @"Software\briveRio.Tests";

        [Fact]
        public void VirtualDeviceFromTheRegistryTakesInTheRealDevice()
        {
            DeviceStandIn.Device wire = DeviceStandIn.DeviceStandIn.DefaultDevices()[0];
            try
            {
                talronorDevice virtualDevice;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TestKey + @"\Panel"))
                {
                    // The address octets are zero-padded, yet the assertion below expects
                    // IPAddress 127.0.0.2.
                    key.SetValue("Port", "127.000.000.002:5000");
                    key.SetValue("Owner", "Studio A");
                    // A DWord value becomes a property read back as a uint (4u); the Binary value
                    // gets no property at all, as the GetProperty("Blob") check shows.
                    key.SetValue("Channels", 4, RegistryValueKind.DWord);
                    key.SetValue("Blob", new byte[] { 1 }, RegistryValueKind.Binary);
#pragma warning disable 612
                    // Warning 612 is the compiler's obsolete-member warning, muted only around
                    // this constructor call.
                    virtualDevice = new talronorDevice(null, key, wire.Mac);
#pragma warning restore 612
                }
                Assert.True(virtualDevice.IsVirtual);
                Assert.Equal("Offline", virtualDevice["Detection State"]);
                Assert.Equal(IPAddress.Parse("127.0.0.2"), virtualDevice.IPAddress);
                Assert.Equal("Studio A", virtualDevice["Owner"]);
                Assert.Equal(4u, virtualDevice["Channels"]);
                Assert.Null(virtualDevice.GetProperty("Blob"));

                var discovery = new talronorDevicesDiscovery();
                // AddDevice returns the instance it keeps. The device read from the wire has the
                // same MAC, so the virtual device takes it in: it turns Online and takes the wire
                // moniker, keeps its registry Owner, and stays the only device.
                Assert.Same(virtualDevice, discovery.AddDevice(virtualDevice));
                Assert.Same(virtualDevice, discovery.AddDevice(StandInHarness.Read(wire, discovery)));
                Assert.False(virtualDevice.IsVirtual);
                Assert.Equal("Online", virtualDevice["Detection State"]);
                Assert.Equal("Studio Panel", virtualDevice.Moniker);
                Assert.Equal("Studio A", virtualDevice["Owner"]);
                Assert.Single(discovery.Devices);
            }
            finally
            {
                // throwOnMissingSubKey is false, so cleanup passes even when the key was never
                // created.
                Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
            }
        }

        [Fact]
        public void RegistryKeyWithoutAUsablePortIsRefused()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TestKey + @"\Broken"))
                {
#pragma warning disable 612
                    // Without a Port value, and then with a host part that is not an address, the
                    // constructor throws ArgumentException.
                    Assert.Throws<ArgumentException>(() => new talronorDevice(null, key, new byte[6]));
                    key.SetValue("Port", "nowhere:5000");
                    Assert.Throws<ArgumentException>(() => new talronorDevice(null, key, new byte[6]));
#pragma warning restore 612
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
            }
        }

        [Fact]
        public void DeviceAndItsPropertiesSurviveABinaryFormatterRoundTrip()
        {
            // The GPIO box. The copy must be a new object that keeps its property count, moniker,
            // MAC text, the categories and the detection state.
            talronorDevice box = StandInHarness.Read(DeviceStandIn.DeviceStandIn.DefaultDevices()[1]);
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, box);
            stream.Position = 0;
            var copy = (talronorDevice)new BinaryFormatter().Deserialize(stream);

            Assert.NotSame(box, copy);
            Assert.Equal(box.GetProperties().Count, copy.GetProperties().Count);
            Assert.Equal("GPIO Box", copy.Moniker);
            Assert.Equal("02-00-00-00-00-03", copy.MacAddressString);
            Assert.Equal("Network", copy.GetProperty("IP Address").Category);
            Assert.Equal("Online", copy["Detection State"]);
        }

        [Fact]
        public void DescriptionNamesSoftwareMonikerVersionLocationAndComment()
        {
            var devices = DeviceStandIn.DeviceStandIn.DefaultDevices();
            string panel = StandInHarness.Read(devices[0]).GetDescription();
            // Panel software version 0x0105 appears as "1.05": high byte 1, then low byte 05.
            Assert.StartsWith("LBP VM Panel", panel);
            foreach (string part in new[] { "Studio Panel", "1.05", "Rack 1", "Main" })
                Assert.Contains(part, panel);

            talronorDevice box = StandInHarness.Read(devices[1]);
            // The leading text follows Software ID. The box's ID of 4 gives " GPIO Box", while 9
            // gives " Unknown", with the same leading space.
            Assert.StartsWith(" GPIO Box", box.GetDescription());
            box["Software ID"] = (byte)9;
            Assert.StartsWith(" Unknown", box.GetDescription());
        }
    }

    public class ViewFinderTests
    {
        [Fact]
        public void ViewRegisteredForADataClassIsFoundAndCreated()
        {
            var assembly = typeof(SampleView).Assembly;
            // The lookup goes from DerivedSample to its base SampleData, for which SampleView is
            // registered. With exact set to true, that same lookup returns null.
            Assert.Equal(typeof(SampleView), ViewFinder.FindViewType(typeof(DerivedSample), assembly, typeof(Component)));
            Assert.IsType<SampleView>(ViewFinder.CreateView(new SampleData(), assembly, typeof(Component)));
            // An exact match wants the registered class itself.
            Assert.Null(ViewFinder.FindViewType(typeof(DerivedSample), assembly, typeof(Component), true));
            // The argument is a Type object, so its own class is the data class, and no view is
            // registered for it.
            Assert.Null(ViewFinder.CreateView(typeof(string), assembly, typeof(Component)));
        }
    }

    public class SampleData { }
    public class DerivedSample : SampleData { }

    /// <summary>
    /// Registers SampleView as the view of SampleData within this assembly; it derives from
    /// Component, the base type the lookups ask for.
    /// </summary>
    [DataClass(typeof(SampleData))]
    public class SampleView : Component { }
}
