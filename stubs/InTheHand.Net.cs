// Stand-in for the 32feet.NET 3.x Bluetooth API (InTheHand.Net), a radio that no registry serves
// in this form. The devices in range are the lines of the file that the environment variable
// BLUETOOTH_DEVICES names: name|MAC|kind|values..., kind "scale" or "scanner".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StandIns;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly byte[] m_bytes;

        private BluetoothAddress(byte[] bytes)
        {
            m_bytes = bytes;
        }

        /// <summary>
        /// Reads "00:07:80:1A:2B:3C", most-significant byte first.
        /// </summary>
        public static BluetoothAddress Parse(string address)
        {
            return new BluetoothAddress(address.Split(':').Select(part => Convert.ToByte(part, 16)).Reverse().ToArray());
        }

        /// <summary>
        /// The six bytes, least-significant first.
        /// </summary>
        public byte[] ToByteArray()
        {
            return (byte[])m_bytes.Clone();
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(string name, BluetoothAddress address)
        {
            DeviceName = name;
            DeviceAddress = address;
        }

        public string DeviceName { get; private set; }

        public BluetoothAddress DeviceAddress { get; private set; }
    }

    public class BluetoothClient
    {
        private Socket m_socket;

        public bool Connected
        {
            get { return m_socket != null && m_socket.Connected; }
        }

        /// <summary>
        /// One device a line of the devices file; an empty name is a device that reports none.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            return DevicesInRange().Select(fields => new BluetoothDeviceInfo(fields[0] == "" ? null : fields[0], BluetoothAddress.Parse(fields[1]))).ToArray();
        }

        /// <summary>
        /// The devices file holds no PIN, so pairing takes any.
        /// </summary>
        public void SetPin(BluetoothAddress device, string pin)
        {
        }

        /// <summary>
        /// Links a loopback socket pair and runs the device's stand-in on the far end.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            string[] fields = DevicesInRange().FirstOrDefault(line => BluetoothAddress.Parse(line[1]).ToByteArray().SequenceEqual(address.ToByteArray()));
            if (fields == null)
            {
                throw new SocketException((int)SocketError.HostUnreachable);
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Socket near = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            near.Connect(listener.LocalEndpoint);
            Socket far = listener.AcceptSocket();
            listener.Stop();

            new Thread(() => RunDevice(fields[2], fields.Skip(3).ToArray(), far)) { IsBackground = true }.Start();
            m_socket = near;
        }

        public void Close()
        {
            if (m_socket != null)
            {
                m_socket.Close();
            }
        }

        public NetworkStream GetStream()
        {
            return new NetworkStream(m_socket, true);
        }

        private static IEnumerable<string[]> DevicesInRange()
        {
            string path = Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES");
            if (string.IsNullOrEmpty(path))
            {
                return new string[0][];
            }
            return File.ReadAllLines(path).Where(line => line.Trim() != "").Select(line => line.Split('|'));
        }

        private static void RunDevice(string kind, string[] values, Socket socket)
        {
            try
            {
                if (kind == "scale")
                {
                    new TeoScale(values).Run(socket);
                }
                else if (kind == "scanner")
                {
                    new Hwk4820iScanner(values).Run(socket);
                }
            }
            catch (SocketException)
            {
                // The handheld side dropped the link.
            }
        }
    }
}
