using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using DeviceStandIn;
using melriFen;
using Xunit;

// The tests open the discovery ports, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace briveRio.Tests
{
    /// <summary>
    /// The stand-in devices and a discovery on 127.0.0.1 wired as MainWindow wires it.
    /// </summary>
    sealed class StandInHarness : IDisposable
    {
        public DeviceStandIn.DeviceStandIn StandIn;
        public readonly talronorDevicesDiscovery Discovery = new talronorDevicesDiscovery { CurrentAddress = IPAddress.Loopback };
        public readonly BlockingCollection<talronorDevice> Discovered = new BlockingCollection<talronorDevice>();
        public readonly BlockingCollection<talronorDevice> Updated = new BlockingCollection<talronorDevice>();
        public readonly List<string> Errors = new List<string>();

        public StandInHarness(bool startStandIn = true)
        {
            Discovery.DeviceDiscovered += (sender, device) => Discovered.Add(device);
            Discovery.DeviceUpdated += (sender, device) => Updated.Add(device);
            Discovery.CommunicationError += (sender, error) => Errors.Add(error);
            Discovery.Error += (sender, args) => Errors.Add(args.Message);
            if (startStandIn)
                StandIn = new DeviceStandIn.DeviceStandIn();
        }

        public talronorDevice Next()
        {
            talronorDevice device;
            Assert.True(Discovered.TryTake(out device, 5000), "no device came");
            return device;
        }

        /// <summary>
        /// Starts discovery and returns every stand-in device by its moniker.
        /// </summary>
        public Dictionary<string, talronorDevice> DiscoverAll()
        {
            Discovery.StartDiscovery();
            var devices = new Dictionary<string, talronorDevice>();
            while (devices.Count < StandIn.Devices.Count)
            {
                talronorDevice device = Next();
                devices[device.Moniker] = device;
            }
            return devices;
        }

        /// <summary>
        /// A talronorDevice read from a stand-in device's description, as discovery reads it.
        /// </summary>
        public static talronorDevice Read(DeviceStandIn.Device device, talronorDevicesDiscovery discovery = null)
        {
            return new talronorDevice(discovery, new BinaryReader(new MemoryStream(device.Description()), Protocol.Cp1252), Protocol.ProtocolVersion);
        }

        /// <summary>
        /// Property records followed by the terminator.
        /// </summary>
        public static BinaryReader Records(params Field[] fields)
        {
            return new BinaryReader(new MemoryStream(DeviceStandIn.Device.Records(fields)), Protocol.Cp1252);
        }

        public void Dispose()
        {
            Discovery.Dispose();
            if (StandIn != null)
                StandIn.Dispose();
        }
    }
}
