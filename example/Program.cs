/*
 * Runs one session end to end: it browses for Bluetooth devices and prints each one, then looks up
 * the scale "TEO" and the scanner "HWK 4820i" by name in the Devices table that the browse fills.
 * It connects them, reads barcodes and weights through the helpers, and disconnects. The helpers
 * are handed the static Balance and Douchette, which Connect fills according to the Type of the
 * Device it is given.
 */
using System;
using System.Linq;
using TalveVo;
using static TalveVo.BluetoothHelper;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            foreach (Device found in BrowseNetwork().Values)
            {
                Console.WriteLine("Found: " + found);
            }

            // First throws if the browse found no device with this exact name, so the program
            // stops before any connection is made.
            Device scale = Devices.Values.Cast<Device>().First(device => device.Name == "TEO");
            Device scanner = Devices.Values.Cast<Device>().First(device => device.Name == "HWK 4820i");
            // Connect receives a new Device that carries the browsed name and MAC plus "0000". The
            // Type set here decides whether it ends up as Balance or Douchette.
            Connect(new Device(scale.Name, scale.MacAddress, "0000") { Type = DeviceType.Balance });
            Connect(new Device(scanner.Name, scanner.MacAddress, "0000") { Type = DeviceType.Douchette });

            TeoHelper.initialiserTeo(Balance);
            // The second argument picks what is read: 2 is labelled barcode and 1 QR code.
            Console.WriteLine("Barcode: " + HWK_4820iHelper.lireCodeBarre(Douchette, 2));
            Console.WriteLine("QR code: " + HWK_4820iHelper.lireCodeBarre(Douchette, 1));
            Console.WriteLine("Platform 1: " + TeoHelper.emettrePoidsSimple(Balance, TeoHelper.PLT1));
            // envoyerTare returns the weight taken as tare, so the next reading on platform 1
            // should be 0.000.
            Console.WriteLine("Tare platform 1: " + TeoHelper.envoyerTare(Balance, TeoHelper.PLT1));
            Console.WriteLine("Platform 1 after tare: " + TeoHelper.emettrePoidsSimple(Balance, TeoHelper.PLT1));
            // This asks for a stabilised weighing on platform 2 over 3 measures, and the call has
            // no result. lirePeseeStab fetches the answer later.
            TeoHelper.demandePeseeStab(Balance, TeoHelper.PLT2, 100, 3);
            Console.WriteLine("Stabilised, platform 2: " + TeoHelper.lirePeseeStab(Balance));
            Console.WriteLine("Platform information: " + TeoHelper.infoPlateau1(Balance));

            Deconnect(scale);
            Deconnect(scanner);
            Console.WriteLine("Connected after Deconnect: " + scale.IsConnected + " " + scanner.IsConnected);
        }
    }
}
