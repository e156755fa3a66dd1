/*
 * Checks BluetoothHelper's static API. Each test first rewrites the devices-in-range file through
 * DevicesInRange, which also browses again. Each test then asserts on the Devices table, the
 * connection state, the Balance and Douchette slots, the French error messages, and the DecToHex
 * and GetStringValue utilities.
 */
using System;
using Xunit;
using static TalveVo.BluetoothHelper;

namespace TalveVo.Tests
{
    public class BluetoothHelperTests
    {
        [Fact]
        public void BrowseNetworkKeysNamedDevicesByNameAndLowercaseMac()
        {
            // The second line has an empty name, so that device reports none and is left out. Only
            // TEO appears, keyed as name, space and MAC, with the MAC in lowercase although the
            // file writes it in uppercase.
            DevicesInRange.Set(DevicesInRange.Scale, "|00:0A:0B:0C:0D:0E|scanner");

            Assert.Equal(new[] { "TEO 00:07:80:1a:2b:3c" }, Devices.Keys);
            Assert.Equal("00:07:80:1a:2b:3c", ((Device)Devices["TEO 00:07:80:1a:2b:3c"]).MacAddress);
        }

        [Fact]
        public void ConnectThenDeconnect()
        {
            Device scale = DevicesInRange.Connect(DevicesInRange.Scale, DeviceType.Balance);
            Assert.True(scale.IsConnected);
            // The stream is taken before Deconnect so the test can show that disconnecting
            // disposes it: a later write must throw ObjectDisposedException.
            System.Net.Sockets.NetworkStream stream = scale.DualStream;

            Deconnect(scale);
            Assert.False(scale.IsConnected);
            Assert.Throws<ObjectDisposedException>(() => stream.Write(new byte[] { 0x02 }, 0, 1));
        }

        [Fact]
        public void ConnectWithTheCallersOwnDeviceHandsBalanceAndDouchetteTheStream()
        {
            DevicesInRange.Set(DevicesInRange.Scale, DevicesInRange.Scanner);

            // The PIN "1234" still connects, because pairing in this setup accepts any PIN.
            Assert.True(Connect(new Device("TEO", "00:07:80:1a:2b:3c", "1234") { Type = DeviceType.Balance }));
            Assert.True(Connect(new Device("HWK 4820i", "00:10:20:3d:4e:5f", "0000") { Type = DeviceType.Douchette }));

            Assert.True(Balance.IsConnected);
            // 12.345 is the Scale line's first value, read as the platform 1 weight with no zero
            // or tare applied.
            Assert.Equal("12.345", TeoHelper.emettrePoidsSimple(Balance, 1));
            Assert.Equal("3760123456789", HWK_4820iHelper.lireCodeBarre(Douchette, 2));
        }

        [Fact]
        public void ConnectAndDeconnectRefuseWhatTheyCannotDo()
        {
            DevicesInRange.Set(DevicesInRange.Scale);

            // Assert.Throws matches the exact type, so Connect must throw a plain Exception when
            // the MAC is not in the table.
            Exception unknown = Assert.Throws<Exception>(() => Connect(new Device("Other", "00:01:02:03:04:05")));
            Assert.Equal("Le périphérique spécifié n'est pas dans la liste des périphériques connus.", unknown.Message);

            Exception notConnected = Assert.Throws<Exception>(() => Deconnect(new Device("TEO", "00:07:80:1a:2b:3c")));
            Assert.Equal("Le périphérique n'est pas connecté. Déconnexion impossible.", notConnected.Message);
        }

        [Fact]
        public void DecToHexWritesLowercaseDigitsMostSignificantFirst()
        {
            // 26 = 1×16 + 10, which gives "1a".
            Assert.Equal("1a", DecToHex("26"));
            Assert.Equal("0", DecToHex("0"));
        }

        [Fact]
        public void GetStringValueReadsTheDeviceTypeAttribute()
        {
            Assert.Equal("Inconnu", DeviceType.Unknown.GetStringValue());
        }
    }
}
