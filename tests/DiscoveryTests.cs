using System;
using System.Drawing.Design;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DeviceStandIn;
using melriFen;
using Xunit;

namespace briveRio.Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void StartDiscoveryFindsEveryStandInDeviceWithItsValues()
        {
            using (var harness = new StandInHarness())
            {
                var devices = harness.DiscoverAll();
                talronorDevice panel = devices["Studio Panel"], box = devices["GPIO Box"];

                Assert.Equal(IPAddress.Parse("127.0.0.2"), panel.IPAddress);
                Assert.Equal("00-13-16-00-00-02", panel.MacAddressString);
                // The class id text is built from the record values. For the panel, Hardware ID 1,
                // Revision 1 and Controls 0 give "1.1.0", and Software ID 1 follows the slash. For
                // the box, 1, 0 and 8 give "1.0.8", and ID 4 follows the slash.
                Assert.Equal("1.1.0/1", panel.Clsid.ToString());
                Assert.Equal(0x0105, panel.Version);
                Assert.Equal("Online", panel["Detection State"]);
                Assert.Equal("Device", panel.GetProperty("Moniker").Category);
                Assert.Equal("Network", panel.GetProperty("IP Address").Category);
                var server = (talronorPropertyGroup)panel.GetProperty("Server");
                // An IP child surfaces as text, while the word child keeps its ushort value.
                Assert.Equal("127.0.0.1", server.GetProperty("Server Address").NativeValue);
                Assert.Equal((ushort)5000, server.GetProperty("Server Port").NativeValue);
                // The 0xFE trace record does not become a property.
                Assert.Null(panel.GetProperty("Trace"));
                Assert.Equal(IPAddress.Parse("127.0.0.3"), box.IPAddress);
                Assert.Equal("1.0.8/4", box.Clsid.ToString());
                Assert.True(panel.HasValidMacAddress);
                // The panel's MAC starts 00-13-16 and counts as valid; the box's MAC,
                // 02-00-00-00-00-03, does not.
                Assert.False(box.HasValidMacAddress);
                Assert.Empty(harness.Errors);
            }
        }

        [Fact]
        public void PokeFindsOneDeviceAndTypeInfoGivesItsEnums()
        {
            using (var harness = new StandInHarness(startStandIn: false))
            {
                harness.Discovery.StartDiscovery();
                harness.StandIn = new DeviceStandIn.DeviceStandIn();
                harness.Discovery.PokeAddress(IPAddress.Parse("127.0.0.2"));
                talronorDevice panel = harness.Next();
                Assert.Equal("Studio Panel", panel.Moniker);

                // A type-info reply updates the known device in place, so the Updated queue yields
                // the same instance.
                harness.Discovery.RequestTypeInfo(panel.IPAddress);
                talronorDevice updated;
                Assert.True(harness.Updated.TryTake(out updated, 5000));
                Assert.Same(panel, updated);

                Type mode = panel.GetProperty("Mode").PropertyType, backup = panel.GetProperty("Backup Mode").PropertyType;
                Assert.True(mode.IsEnum);
                Assert.Equal(new[] { "Off", "On", "Auto" }, Enum.GetNames(mode));
                // Backup Mode's type record holds 0x90, the field id of Mode. It gets an enum type
                // of its own, named after field 0x91, with Mode's member names.
                Assert.EndsWith("_91_Backup_Mode", backup.Name);
                Assert.Equal(Enum.GetNames(mode), Enum.GetNames(backup));
                Assert.False(panel.NeedsTypeInfo);
                Assert.False(harness.Discovered.TryTake(out updated, 300), "a device that was not poked answered");
            }
        }

        [Fact]
        public void ConfigureSendsOnlyModifiedWritableRecordsAndTheDeviceComesBackChanged()
        {
            using (var harness = new StandInHarness())
            {
                talronorDevice panel = harness.DiscoverAll()["Studio Panel"];
                string trace = null;
                var traced = new ManualResetEvent(false);
                panel.TraceMessageReceived += (sender, message) => { trace = message; traced.Set(); };
                var server = (talronorPropertyGroup)panel.GetProperty("Server");

                panel.Location = "Rack 9";
                server.GetProperty("Server Port").NativeValue = (ushort)8080;
                panel.GetProperty("Software Version").NativeValue = (ushort)0x0999;
                panel.Configure();

                Assert.True(traced.WaitOne(5000));
                Assert.Equal("Received: Location, Server, Server Port", trace);
                Assert.Same(panel, harness.Next());
                Assert.Equal("Rack 9", panel.Location);
                Assert.Equal((ushort)8080, ((talronorPropertyGroup)panel.GetProperty("Server")).GetProperty("Server Port").NativeValue);
                Assert.Equal(0x0105, panel.Version);
                Assert.Equal("Rack 9", harness.StandIn.Devices[0]["Location"]);
            }
        }

        [Fact]
        public void ConfigureWithAnInvalidIPAddressAppliesTheOtherRecordsAndTheDeviceStillAnswers()
        {
            using (var harness = new StandInHarness())
            {
                talronorDevice panel = harness.DiscoverAll()["Studio Panel"];

                // As the property grid does: the rejected text stays, marked modified, and is sent.
                panel.GetProperty("IP Address").SetValue(panel, "");
                panel.Location = "Rack 7";
                panel.Configure();

                Assert.Same(panel, harness.Next());
                Assert.Equal("Rack 7", panel.Location);
                Assert.Equal(IPAddress.Parse("127.0.0.2"), harness.StandIn.Devices[0]["IP Address"]);
                harness.Discovery.PokeAddress(IPAddress.Parse("127.0.0.2"));
                Assert.Same(panel, harness.Next());
            }
        }

        [Fact]
        public void BoolButtonEditorSendsItsFieldToTheDevice()
        {
            using (var harness = new StandInHarness())
            {
                talronorDevice panel = harness.DiscoverAll()["Studio Panel"];
                // As SingleDeviceSelectedControl does: a changed bool button configures at once.
                panel.DevicePropertiesChanged += (sender, property) => { if (property != null && property.IsBoolButton) panel.Configure(); };
                talronorProperty identify = panel.GetProperty("Identify");

                var editor = Assert.IsType<BoolButtonEditor>(identify.GetEditor(typeof(UITypeEditor)));
                Assert.Equal(UITypeEditorEditStyle.Modal, editor.GetEditStyle(null));
                // EditValue sets the property to true, and the handler above then configures the
                // device.
                editor.EditValue(null, null, identify.GetValue(null));

                Assert.Same(panel, harness.Next());
                Assert.Equal(true, harness.StandIn.Devices[0]["Identify"]);
            }
        }

        [Fact]
        public void ConfigureMacBringsTheDeviceBackUnderTheNewMac()
        {
            using (var harness = new StandInHarness())
            {
                talronorDevice box = harness.DiscoverAll()["GPIO Box"];

                box.Configure_Mac(new byte[] { 0x00, 0x13, 0x16, 0x00, 0x00, 0x33 });

                talronorDevice moved = harness.Next();
                Assert.NotSame(box, moved);
                Assert.Equal("GPIO Box", moved.Moniker);
                Assert.Equal("00-13-16-00-00-33", moved.MacAddressString);
                Assert.True(moved.HasValidMacAddress);
            }
        }

        [Fact]
        public void ResetRestoresStartingValuesAndDetectFindsTheSameDevice()
        {
            using (var harness = new StandInHarness())
            {
                talronorDevice panel = harness.DiscoverAll()["Studio Panel"];
                panel.Location = "Elsewhere";
                panel.Configure();
                harness.Next();
                Assert.Equal("Elsewhere", panel.Location);

                panel.Reset();
                Assert.Same(panel, harness.Next());
                Assert.Equal("Rack 1", panel.Location);

                panel.Detect();
                Assert.Same(panel, harness.Next());
            }
        }

        [Fact]
        public void SuspendedDiscoveryHoldsNewDevicesUntilResumed()
        {
            using (var harness = new StandInHarness())
            {
                harness.Discovery.SuspendDeviceDiscovered();
                harness.Discovery.StartDiscovery();
                // Polls for up to 50 × 100 ms, about five seconds, until both devices are held
                // back.
                for (int i = 0; i < 50 && harness.Discovery.QueuedDevices.Count < 2; i++)
                    Thread.Sleep(100);

                Assert.Equal(2, harness.Discovery.QueuedDevices.Count);
                Assert.Empty(harness.Discovered);

                harness.Discovery.ResumeDeviceDiscovered();
                // This is checked right after resuming with no wait, so resuming hands both queued
                // devices over before it returns.
                Assert.Equal(2, harness.Discovered.Count);
                Assert.Empty(harness.Discovery.QueuedDevices);
            }
        }

        [Fact]
        public void RepliesWithWrongChecksumOrLengthAreIgnored()
        {
            using (var harness = new StandInHarness())
            {
                harness.DiscoverAll();
                byte[] good = Protocol.Reply(7, Protocol.FlagDescription, harness.StandIn.Devices[0].Description());
                byte[] badChecksum = (byte[])good.Clone();
                badChecksum[badChecksum.Length - 1]++;
                byte[] badLength = (byte[])good.Clone();
                // Only the length field is wrong here, because the checksum is recomputed over the
                // changed bytes.
                badLength[4]++;
                badLength[badLength.Length - 1] = Protocol.Checksum(badLength, badLength.Length - 1);

                using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    var rx = new IPEndPoint(IPAddress.Loopback, talronorDevicesDiscovery.PORT_RX);
                    socket.Send(badChecksum, badChecksum.Length, rx);
                    socket.Send(badLength, badLength.Length, rx);
                    socket.Send(good, good.Length, rx);
                }

                Assert.Equal("Studio Panel", harness.Next().Moniker);
                talronorDevice more;
                // Neither bad reply produces a device or an error; only the good one gets through.
                Assert.False(harness.Discovered.TryTake(out more, 300));
                Assert.Empty(harness.Errors);
            }
        }

        [Fact]
        public void RepliesTooShortForTheirHeaderAreReportedAndReadingGoesOn()
        {
            using (var harness = new StandInHarness())
            {
                harness.DiscoverAll();
                byte[] good = Protocol.Reply(7, Protocol.FlagDescription, harness.StandIn.Devices[0].Description());

                using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    var rx = new IPEndPoint(IPAddress.Loopback, talronorDevicesDiscovery.PORT_RX);
                    // More than the reads queued on the socket, so each must queue the next.
                    for (int i = 0; i < 6; i++)
                        socket.Send(new byte[] { 0xBC }, 1, rx);
                    socket.Send(good, good.Length, rx);
                }

                Assert.Equal("Studio Panel", harness.Next().Moniker);
                // The short datagrams land in Errors, yet the good reply sent after them is still
                // read.
                Assert.NotEmpty(harness.Errors);
            }
        }
    }
}
