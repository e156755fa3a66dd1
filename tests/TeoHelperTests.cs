/*
 * Exercises TeoHelper on the two-platform scale. Each test connects a fresh Scale line, so every
 * test starts at 12.345 kg on platform 1 and -0.250 kg on platform 2, with no zero or tare. The
 * tests cover simple, stabilised, interrupted and continuous weighing, tare and zero, and the
 * serial-number and verification-date reply. They also cover the error messages and a device that
 * never answers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static TalveVo.BluetoothHelper;

namespace TalveVo.Tests
{
    public class TeoHelperTests
    {
        private static Device ConnectScale()
        {
            DevicesInRange.Connect(DevicesInRange.Scale, DeviceType.Balance);
            // This returns the static Balance rather than the table entry, because the helpers are
            // tested through the slot that Connect fills.
            return Balance;
        }

        [Fact]
        public void InitialiserTeoThenWeighEachPlatform()
        {
            Device teo = ConnectScale();
            TeoHelper.initialiserTeo(teo);

            Assert.Equal("12.345", TeoHelper.emettrePoidsSimple(teo, TeoHelper.PLT1));
            Assert.Equal("-0.250", TeoHelper.emettrePoidsSimple(teo, TeoHelper.PLT2));
        }

        [Fact]
        public void TareAndZeroBringTheWeightToZero()
        {
            Device teo = ConnectScale();

            // The tare taken is weight minus zero: 12.345 − 0 = 12.345. The net weight then
            // becomes 12.345 − 0 − 12.345 = 0.000.
            Assert.Equal("12.345", TeoHelper.envoyerTare(teo, 1));
            Assert.Equal("0.000", TeoHelper.emettrePoidsSimple(teo, 1));

            // Zero takes platform 2's current -0.250 as its zero and clears its tare, so the net
            // weight reads 0.000.
            TeoHelper.effectuerZero(teo, 2);
            Assert.Equal("0.000", TeoHelper.emettrePoidsSimple(teo, 2));
        }

        [Fact]
        public void PlatformInformation()
        {
            Device teo = ConnectScale();

            // The info reply is the serial number followed by the verification date, A12345 +
            // 240115. The next two calls return each part on its own.
            Assert.Equal("A12345240115", TeoHelper.infoPlateau1(teo));
            Assert.Equal("A12345", TeoHelper.numSeriePlateau1(teo));
            Assert.Equal("240115", TeoHelper.dateVerifPlateau1(teo));
        }

        [Fact]
        public void StabilisedWeighingReturnsTheSignedNetWeight()
        {
            Device teo = ConnectScale();

            TeoHelper.demandePeseeStab(teo, 2, 100, 3);
            // The stabilised result keeps its sign, so platform 2 reads -0.250.
            Assert.Equal("-0.250", TeoHelper.lirePeseeStab(teo));
        }

        [Fact]
        public void InterruptedStabilisedWeighingReturnsNull()
        {
            Device teo = ConnectScale();

            TeoHelper.demandePeseeStab(teo, 1, 100, 5);
            TeoHelper.interromprePeseeStab(teo);
            // isInterrupted is a static flag that the test sets itself. lirePeseeStab must then
            // return null and reset the flag to false.
            TeoHelper.isInterrupted = true;

            Assert.Null(TeoHelper.lirePeseeStab(teo));
            Assert.False(TeoHelper.isInterrupted);
        }

        [Fact]
        public void ContinuousWeighingUntilStopped()
        {
            Device teo = ConnectScale();

            TeoHelper.peseeSimpleContinue(teo);
            Assert.Equal("12.345", TeoHelper.lirePeseeSimpleEnCours(teo));

            TeoHelper.arretPeseeSimpleContinue(teo);
            // The pause lets continuous frames that were already sent arrive, so Vide_Buf_Recep_BT
            // can drain them. Without it, the final read could still get a weight instead of null.
            Thread.Sleep(200);
            TeoHelper.Vide_Buf_Recep_BT(teo);
            Assert.Null(TeoHelper.lirePeseeSimpleEnCours(teo));
        }

        [Fact]
        public async Task ErrorPaths()
        {
            Device teo = ConnectScale();

            Assert.Equal("Numéro Plateau erroné", Assert.Throws<Exception>(() => TeoHelper.emettrePoidsSimple(teo, 3)).Message);
            // 11 measures is above the limit of 10, so the request is refused before anything is
            // sent.
            Assert.Equal("Le matériel ne support pas la pesée stabilisée au delà de 10 mesures",
                Assert.Throws<Exception>(() => TeoHelper.demandePeseeStab(teo, 1, 100, 11)).Message);
            Assert.Equal("Impossible d'envoyer le tare : appareil non connecté",
                Assert.Throws<Exception>(() => TeoHelper.envoyerTare(new Device(), 1)).Message);

            // A scanner line with no codes never answers the order-mode request. demandeOrdre must
            // give up with an exception, and the 5-second WhenAny turns a hang into a failed test
            // instead of a blocked run.
            Device mute = DevicesInRange.Connect("Mute|00:0A:0B:0C:0D:0E|scanner", DeviceType.Unknown);
            Task<Exception> ordre = Task.Run(() => Record.Exception(() => TeoHelper.demandeOrdre(mute)));
            Assert.Same(ordre, await Task.WhenAny(ordre, Task.Delay(5000)));
            Assert.Equal("Aucune réponse positive reçu du Téo concernant la demande de passage en mode ordre", (await ordre).Message);
        }
    }
}
