/*
 * Finds nearby Bluetooth devices, keeps them in a shared static table keyed by each device's
 * ToString text (name, a space, then MAC address), and opens serial-port connections to entries
 * from that table. BrowseNetwork has to run first, because it refills the table and Connect and
 * Deconnect throw for any device whose key is not in it. Connect writes the stream and connection
 * state onto the table entry, then publishes it as the scale or the scanner according to the
 * requested type. Before discovery or connecting, a powered-off radio is switched to connectable.
 */
using System;
using System.Net.Sockets;
using InTheHand.Net.Sockets;
using OpenNETCF.Net.Bluetooth;

namespace TalveVo
{
    public partial class BluetoothHelper
    {
        #region Properties

        /// <summary>
        /// Keys come from Device.ToString, so Hashtable.Add throws ArgumentException if discovery
        /// reports the same name and address twice.
        /// </summary>
        private static System.Collections.Hashtable m_Devices = new System.Collections.Hashtable();
        /// <summary>
        /// Set only by Connect; Deconnect updates the table entry and leaves this reference in
        /// place.
        /// </summary>
        private static Device m_Douchette = null;
        /// <summary>
        /// Holds a separate BalanceDevice copied from the table entry, so later changes Deconnect
        /// makes to that entry do not reach this object.
        /// </summary>
        private static BalanceDevice m_Balance = null;

        /// <summary>
        /// Hashtable of the detected devices
        /// </summary>
        public static System.Collections.Hashtable Devices
        {
            get { return BluetoothHelper.m_Devices; }
            set { BluetoothHelper.m_Devices = value; }
        }

        /// <summary>
        /// Douchette
        /// </summary>
        public static Device Douchette
        {
            get { return BluetoothHelper.m_Douchette; }
            set { BluetoothHelper.m_Douchette = value; }
        }

        /// <summary>
        /// Balance
        /// </summary>
        public static BalanceDevice Balance
        {
            get { return BluetoothHelper.m_Balance; }
            set { BluetoothHelper.m_Balance = value; }
        }

        #endregion

        #region Methods

        public static System.Collections.Hashtable BrowseNetwork()
        {
            // Clearing first drops every earlier entry, including connected ones, so Connect and
            // Deconnect accept only devices found in this pass.
            m_Devices.Clear();

            if (OpenNETCF.Net.Bluetooth.BluetoothClient.RadioMode == RadioMode.PowerOff)
            {
                OpenNETCF.Net.Bluetooth.BluetoothClient.RadioMode = OpenNETCF.Net.Bluetooth.RadioMode.Connectable;    //A chaque recherche de peripherique reactive le BT (il coupera rapidement)
                // Gives the radio one second after being switched on before it is used.
                System.Threading.Thread.Sleep(1000);
            }

            InTheHand.Net.Sockets.BluetoothClient cli = new InTheHand.Net.Sockets.BluetoothClient();

            // Blocks until discovery completes; the client is only needed for the search and is
            // closed straight after.
            InTheHand.Net.Sockets.BluetoothDeviceInfo[] devinfos = cli.DiscoverDevices();
            cli.Close();

            byte[] macAddress = new byte[6];
            
            Device foundDevice;
            
            foreach (InTheHand.Net.Sockets.BluetoothDeviceInfo devinfo in devinfos)
            {
                foundDevice = new Device();
                
                // Devices reported without a name are skipped and never enter the table.
                if (devinfo.DeviceName != null)
                {
                    //nom du peripherique
                    foundDevice.Name = devinfo.DeviceName;
                    
                    //adresse mac peripherique
                    macAddress = devinfo.DeviceAddress.ToByteArray();
                    
                    // Walks the address bytes from the last index down to the first, writing two
                    // lowercase hex digits per byte with colons between them; for example bytes
                    // {0x56,0x34,0x12,0xEF,0xCD,0xAB} give "ab:cd:ef:12:34:56". The new Device
                    // starts with an empty MacAddress, so the appends build from nothing.
                    for (int ii = 6; ii > 0; ii--)
                    {
                        // DecToHex drops leading zeros, so padding makes 5 become "05" and 0
                        // become "00".
                        foundDevice.MacAddress += DecToHex(macAddress[ii - 1].ToString()).PadLeft(2,'0');
                        
                        if (ii != 1)
                        {
                            foundDevice.MacAddress += ":";
                        }
                    }
                    //ajout a la llist des peripheriques presents
                    m_Devices.Add(foundDevice.ToString(), foundDevice);
                }
            }
            return m_Devices;
        }

        /// <summary>
        /// Connecting a Bluetooth device
        /// </summary>
        public static bool Connect(Device p_Device)
        {
            // Lookup is by name and address text, so the caller may pass a different object as
            // long as those two values match a browsed entry.
            if (!m_Devices.ContainsKey(p_Device.ToString()))
            {
                throw new Exception("Le périphérique spécifié n'est pas dans la liste des périphériques connus.");
            }

            if (OpenNETCF.Net.Bluetooth.BluetoothClient.RadioMode == RadioMode.PowerOff)
            {
                OpenNETCF.Net.Bluetooth.BluetoothClient.RadioMode = OpenNETCF.Net.Bluetooth.RadioMode.Connectable;    //A chaque recherche de peripherique reactive le BT (il coupera rapidement)
                System.Threading.Thread.Sleep(1000);
            }

            //Connection
            InTheHand.Net.Sockets.BluetoothClient connectClient = new InTheHand.Net.Sockets.BluetoothClient();
            // The PIN is registered for the address before connecting so pairing can use it; Parse
            // reads the colon-separated string built by BrowseNetwork.
            connectClient.SetPin(InTheHand.Net.BluetoothAddress.Parse(p_Device.MacAddress), p_Device.PinCode);
            connectClient.Connect(InTheHand.Net.BluetoothAddress.Parse(p_Device.MacAddress), InTheHand.Net.Bluetooth.BluetoothService.SerialPort);

            // Polls Connected in a busy loop for up to 5000 ms; if it never becomes true the
            // method returns false.
            int iTickCount = Environment.TickCount;

            do
            {
            }
            while (connectClient.Connected == false && (Environment.TickCount - iTickCount < 5000));

            //sauvegarde des parametres de connection
            if (connectClient.Connected == true)
            {
                (m_Devices[p_Device.ToString()] as Device).Type = p_Device.Type;
                (m_Devices[p_Device.ToString()] as Device).IsConnected = true;
                (m_Devices[p_Device.ToString()] as Device).DualStream = connectClient.GetStream();

                (m_Devices[p_Device.ToString()] as Device).PinCode = p_Device.PinCode;

                // The scale gets a new BalanceDevice built from the table entry, and the scanner
                // stores the entry itself, so both hold its stream.
                switch (p_Device.Type)
                {
                    case DeviceType.Balance :
                        // The scale gets its own object, but it holds the same stream as the table
                        // entry.
                        m_Balance = new BalanceDevice(m_Devices[p_Device.ToString()] as Device);
                        break;

                    case DeviceType.Douchette :
                        // The scanner reference is the table entry itself, so Deconnect's changes
                        // are visible through it.
                        m_Douchette = m_Devices[p_Device.ToString()] as Device;
                        break;
                    
                    // An Unknown device stays connected in the table but is published as neither
                    // scale nor scanner.
                    case DeviceType.Unknown :
                        break;
                    
                    default :
                        break;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Disconnecting a Bluetooth device
        /// </summary>
        public static void Deconnect(Device p_Device)
        {
            if (!m_Devices.ContainsKey(p_Device.ToString()))
            {
                throw new Exception("Le périphérique spécifié n'est pas dans la liste des périphériques connus.");
            }

            // Disconnecting a device that is not marked connected throws instead of doing nothing.
            if ((m_Devices[p_Device.ToString()] as Device).IsConnected)
            {
                (m_Devices[p_Device.ToString()] as Device).DualStream.Close();
                (m_Devices[p_Device.ToString()] as Device).DualStream = null;
                (m_Devices[p_Device.ToString()] as Device).IsConnected = false;
            }
            else
            {
                throw new Exception("Le périphérique n'est pas connecté. Déconnexion impossible.");
            }
        }

        /// <summary>
        /// Dec to hexa converting
        /// </summary>
        public static string DecToHex(string strVar)
        {
            // Converts a decimal string to lowercase hex by repeated division by 16, putting each
            // remainder in front: "171" gives remainder 11 ("b"), then 10 ("a"), so "ab".
            // Convert.ToInt64 throws on text that is not a number.
            long lngBase10 = 0;
            string stTemp = "";
            long lngText = 0;
            lngBase10 = System.Convert.ToInt64(strVar);

            // Zero or negative input skips the loop, so the empty result falls through to "0"
            // below.
            while (lngBase10 > 0)
            {
                lngText = lngBase10 % 16;

                switch (lngText.ToString())
                {
                    case "10":
                        stTemp = "a" + stTemp;
                        break;
                    case "11":
                        stTemp = "b" + stTemp;
                        break;
                    case "12":
                        stTemp = "c" + stTemp;
                        break;
                    case "13":
                        stTemp = "d" + stTemp;
                        break;
                    case "14":
                        stTemp = "e" + stTemp;
                        break;
                    case "15":
                        stTemp = "f" + stTemp;
                        break;
                    default:
                        stTemp = lngText + stTemp;
                        break;
                }
                lngBase10 = lngBase10 / 16;
            }

            if (stTemp == "")
                return "0";
            else
                return stTemp;
        }

        #endregion
    }
}
