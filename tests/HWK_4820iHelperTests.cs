/*
 * Drives lireCodeBarre on a scanner that sends the codes of its devices-file line in order and
 * then stays silent. Each call therefore takes the next code, and a call with no code left times
 * out.
 */
using System;
using System.Diagnostics;
using Xunit;
using static TalveVo.BluetoothHelper;

namespace TalveVo.Tests
{
    public class HWK_4820iHelperTests
    {
        [Fact]
        public void ReadsABarcodeThenAQrCodeThenTimesOut()
        {
            DevicesInRange.Connect(DevicesInRange.Scanner, DeviceType.Douchette);

            Assert.Equal("3760123456789", HWK_4820iHelper.lireCodeBarre(Douchette, 2));
            Assert.Equal("https://example.com/lot/42", HWK_4820iHelper.lireCodeBarre(Douchette, 1));

            Stopwatch watch = Stopwatch.StartNew();
            // With nothing left to read, the call returns null after about one to three seconds.
            Assert.Null(HWK_4820iHelper.lireCodeBarre(Douchette, 2));
            Assert.InRange(watch.ElapsedMilliseconds, 900, 3000);
        }

        [Fact]
        public void ErrorPaths()
        {
            DevicesInRange.Connect("HWK 4820i|00:10:20:3D:4E:5F|scanner|abc|", DeviceType.Douchette);
            // "abc" read with argument 2 gives null, and the empty second code read with argument
            // 1 gives "".
            Assert.Null(HWK_4820iHelper.lireCodeBarre(Douchette, 2));
            Assert.Equal("", HWK_4820iHelper.lireCodeBarre(Douchette, 1));

            // A default Device is not connected, so the call throws before it reads anything.
            Assert.Equal("Appareil non connecté", Assert.Throws<Exception>(() => HWK_4820iHelper.lireCodeBarre(new Device(), 1)).Message);
        }
    }
}
