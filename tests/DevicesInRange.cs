using System;
using System.IO;
using System.Linq;
using Xunit;

// BluetoothHelper keeps its device table, Balance and Douchette in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalveVo.Tests
{
    internal static class DevicesInRange
    {
        public const string Scale = "TEO|00:07:80:1A:2B:3C|scale|12.345|-0.250|A12345|240115";
        public const string Scanner = "HWK 4820i|00:10:20:3D:4E:5F|scanner|3760123456789|https://example.com/lot/42";

        /// <summary>
        /// Writes the lines as the radio stand-in's devices file, then browses the network.
        /// </summary>
        public static void Set(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", path);
            BluetoothHelper.BrowseNetwork();
        }

        /// <summary>
        /// Makes the line the only device in range and connects its table entry as the given type.
        /// </summary>
        public static BluetoothHelper.Device Connect(string line, BluetoothHelper.DeviceType type)
        {
            Set(line);
            BluetoothHelper.Device device = BluetoothHelper.Devices.Values.Cast<BluetoothHelper.Device>().Single();
            device.Type = type;
            Assert.True(BluetoothHelper.Connect(device));
            return device;
        }
    }
}
