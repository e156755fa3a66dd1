// Stand-in for OpenNETCF's Bluetooth radio control (Windows CE), a device that no registry
// serves: only the radio mode that BluetoothHelper reads and sets.
namespace OpenNETCF.Net.Bluetooth
{
    public enum RadioMode
    {
        PowerOff,
        Connectable
    }

    public static class BluetoothClient
    {
        /// <summary>
        /// Starts switched off, like a radio; a new mode is kept.
        /// </summary>
        public static RadioMode RadioMode { get; set; } = RadioMode.PowerOff;
    }
}
