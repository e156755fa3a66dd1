using System;
using System.Linq;
using System.Net.Sockets;

namespace TalveVo
{
    public partial class BluetoothHelper
    {
        #region Types

        /// <summary>
        /// Device types handled by that DLL
        /// </summary>
        public enum DeviceType
        {
            /// <summary>
            /// Scale
            /// </summary>
            [StringValue("Balance")]
            Balance = 0,
            /// <summary>
            /// Barcode reading device
            /// </summary>
            [StringValue("Douchette")]
            Douchette = 1,
            /// <summary>
            /// Unknown type of device
            /// </summary>
            [StringValue("Inconnu")]
            Unknown = 2
        }

        /// <summary>
        /// Type representing a device that might be managed via Bluetooth
        /// </summary>
        public class Device
        {
            #region Const & fields

            private string m_name;
            private string m_macAddress;
            private NetworkStream m_dualStream;
            private string m_pinCode;
            private bool m_isConnected;

            private DeviceType m_type;

            #endregion

            #region Accessors

            /// <summary>
            /// Name of the device
            /// </summary>
            public string Name
            {
                get { return this.m_name; }
                set { this.m_name = value; }
            }

            /// <summary>
            /// MacAdress of the device
            /// </summary>
            public string MacAddress
            {                
                get { return this.m_macAddress; }
                set { this.m_macAddress = value; }
            }

            /// <summary>
            /// Stream associated with a device
            /// </summary>
            public NetworkStream DualStream
            {
                get { return this.m_dualStream; }
                set { this.m_dualStream = value; }
            }

            /// <summary>
            /// PinCode associated with a device
            /// </summary>
            public string PinCode
            {
                get { return this.m_pinCode; }
                set { this.m_pinCode = value; }
            }

            /// <summary>
            /// Indicates if the device is connected
            /// </summary>
            public bool IsConnected
            {
                get { return this.m_isConnected; }
                set { this.m_isConnected = value; }
            }

            /// <summary>
            /// Define the type of device
            /// </summary>
            public DeviceType Type
            {
                get { return this.m_type; }
                set { this.m_type = value; }
            }

            #endregion

            #region Constructors
            /// <summary>
            /// Constructor sets the name, the mac address and the pin code of the device to empty strings
            /// </summary>
            public Device()
            {
                this.m_name = string.Empty;
                this.m_macAddress = string.Empty;
                this.m_pinCode = string.Empty;
                this.m_isConnected = false;
                this.m_dualStream = null;
                this.m_type = DeviceType.Unknown;
            }

            /// <summary>
            /// Constructor to initialise the device state
            /// </summary>
            /// <param name="p_name">Name of the Bluetooth device</param>
            /// <param name="p_macAddress">MacAddress of the Bluetooth device</param>
            public Device(string p_name, string p_macAddress)
            {
                this.m_name = p_name;
                this.m_macAddress = p_macAddress;
                this.m_pinCode = string.Empty;
                this.m_isConnected = false;
                this.m_dualStream = null;
                this.m_type = DeviceType.Unknown;
            }

            /// <summary>
            /// Constructor to initialise the device state
            /// </summary>
            /// <param name="p_name">Name of the Bluetooth device</param>
            /// <param name="p_macAddress">MacAddress of the Bluetooth device</param>
            /// <param name="p_pinCode">PinCode of the Bluetooth device</param>
            public Device(string p_name, string p_macAddress, string p_pinCode)
            {
                this.m_name = p_name;
                this.m_macAddress = p_macAddress;
                this.m_pinCode = p_pinCode;
                this.m_isConnected = false;
                this.m_dualStream = null;
                this.m_type = DeviceType.Unknown;
            }
            #endregion

            #region Methods

            /// <summary>
            /// Overriden ToString method that returns the device data
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                return this.m_name + " " + this.m_macAddress;
            }
            #endregion
        }
        #endregion

        #region Devices
        /******************* BALANCE *******************/
        /// <summary>
        /// Scale device
        /// </summary>
        public class BalanceDevice : Device
        {
            #region Properties

            /// <summary>
            /// Number of samples used for the scale stabilisation
            /// </summary>
            public int NbStabilisation
            {
                get;
                set;
            }

            #endregion
            #region Constructors

            /// <summary>
            /// Creates a scale from a connected device
            /// </summary>
            /// <param name="p_Device">Device to copy</param>
            public BalanceDevice(Device p_Device)
            {
                this.DualStream = p_Device.DualStream;
                this.IsConnected = p_Device.IsConnected;
                this.MacAddress = p_Device.MacAddress;
                this.Name = p_Device.Name;
                this.PinCode = p_Device.PinCode;
                this.Type = p_Device.Type;
            }

            #endregion
        }
        #endregion
    }
}
