/*
 * Drives a Téo weighing device over a Bluetooth stream using short ASCII frames that begin with
 * STX (0x02), carry a command letter and optional fields, and end with CR (0x0D). Each command
 * method writes its frame to the device's DualStream, usually up to three times, and reads replies
 * through lireUnMessage, which returns one STX…CR frame or null on timeout. The byte at index 3 of
 * a reply is the reply code each caller checks. Vide_Buf_Recep_BT drains stale bytes so the next
 * read matches the command just sent. A stabilized weighing takes two steps: demandePeseeStab
 * switches the device to order mode through demandeOrdre and sends the request, then lirePeseeStab
 * reads the result and cancels order mode with annulationOrdre once a reply has arrived, with the
 * shared isInterrupted flag able to abandon that reading.
 */
using System;
using System.Text;
using OpenNETCF.Net;
using OpenNETCF.Net.Bluetooth;
using System.Windows.Forms;
using System.Threading;

namespace TalveVo
{
    public static class TeoHelper
    {
        public const int PLT1 = 1;
        public const int PLT2 = 2;
        public static bool EstEnModeOrdre;
        public static bool EstEnPeseeSimple;
        /// <summary>
        /// Read by lirePeseeStab while it copies a stabilized result; when found true there it is
        /// reset to false, order mode is cancelled and null is returned.
        /// </summary>
        public static bool isInterrupted = false;

        /// <summary>
        /// Cancels order mode first, then stops continuous simple weighing; the second step throws
        /// if the device is not connected.
        /// </summary>
        public static void initialiserTeo(BluetoothHelper.Device p_Device)
        {
            annulationOrdre(p_Device);
            arretPeseeSimpleContinue(p_Device);
        }

        private static char nombreMesure(int inNbMesure)
        {                      
            if ((inNbMesure < 2) || (inNbMesure > 10))
            {
                throw new Exception("nbMesure hors limites");
            }
            else
            {
                if (inNbMesure == 10) { return 'A'; } else { return (char)inNbMesure; }
            }
        }

        /// <summary>
        /// Sends the cancel frame 'k' up to three times. A reply with code 0x30 drains the receive
        /// buffer and returns, and a reply with any other code throws at once. If all three
        /// attempts get no frame within lireUnMessage's timeout, the method returns without error.
        /// </summary>
        public static void annulationOrdre(BluetoothHelper.Device p_Device)
        {
            byte[] message = new byte[] { 0x02, 0x6B, 0x0D };
            Thread.Sleep(500);
            for (int i = 0; i < 3; i++)
            {
                try { p_Device.DualStream.Write(message, 0, 3); }
                catch { throw new Exception("Erreur bluetooth"); }

                byte[] reponse = lireUnMessage(p_Device);
                if(reponse != null)
                {
                    if (reponse[3] != 0x30) { throw new Exception("L'annulation de l'ordre ne fonctionnement pas correctement."); }
                    else
                    {
                        Vide_Buf_Recep_BT(p_Device);                        
                        return;
                    }

                }
            }
        }

        /// <summary>
        /// Envoi la commande "a" au Teo et attend la reponse positive "R".
        /// Pour recevoir cette réponse il faut avoir connecté au préalable les sockets.
        /// Throw s'il n'y a pas connection aux sockets, erreur d'envoi ou reponse négative de l'appareil
        /// </summary>
        public static void demandeOrdre(BluetoothHelper.Device p_Device) 
        {
            // Drains leftover bytes first so that an older frame is not taken as the answer to
            // 'a'.
            Vide_Buf_Recep_BT(p_Device);
            byte[] message = new byte[] { 0x02, 0x61, 0x0D };
            byte[] reponse;

            // The 500 ms window starts once, before the retry loop, and is not reset per attempt.
            // Once it has elapsed, each later attempt writes the frame and makes a single read.
            // For example, if the first attempt spends 600 ms without an 'R', attempts two and
            // three each read one frame only.
            int iTickCountAvant = Environment.TickCount;

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    p_Device.DualStream.Write(message, 0, 3);
                    do
                    {
                        reponse = lireUnMessage(p_Device);

                        // Frames with another code are discarded and reading continues until the
                        // window closes.
                        if ((reponse != null) && (reponse[3] == 0x52))
                        {
                            Vide_Buf_Recep_BT(p_Device);                            
                            return;//aucune erreur envoyée par lireUnMessage
                        }
                    } while (Environment.TickCount - iTickCountAvant < 500);
                }
                catch { throw new Exception("Erreur bluetooth"); }
            }
            // Reached only after three attempts without an 'R' (0x52) reply.
            throw new Exception("Aucune réponse positive reçu du Téo concernant la demande de passage en mode ordre");
        }

        /// <summary>
        /// demande de pesée stabilisé
        /// </summary>
        public static void demandePeseeStab(BluetoothHelper.Device p_Device, int numPlt, int p_iAmplitude, int nbMesure)
        {
            // Puts the device in order mode, then sends the 11-byte 'h' frame: STX, 'h', plateau
            // digit, six amplitude characters, measure count, CR. The count is one character: 1 to
            // 9 as its digit, 10 as 'A' (0x41), and anything above 10 throws. Success is a reply
            // with code 0x53; the weight itself is read afterwards by lirePeseeStab.
            if (p_Device.IsConnected)
            {
                //Formatage
                string strAmplitude = p_iAmplitude.ToString().Trim();
                // The window starts here, before demandeOrdre, so the time spent switching to
                // order mode is taken from the 500 ms allowed for the 'S' reply.
                int iTickCountAvant = Environment.TickCount;
                // Left-pads with zeros to six characters, e.g. 250 becomes "000250". A longer
                // string is not shortened, and only its first six characters are sent.
                while (strAmplitude.Length < 6) { strAmplitude = "0" + strAmplitude; }

                demandeOrdre(p_Device);//Demande de passage au mode ordre

                byte[] message = new byte[11];
                message[0] = 0x02;              //STX
                message[1] = 0x68;              //H
                // Plateau 1 is sent as the character '1' (0x31), plateau 2 as '2' (0x32).
                if (numPlt == PLT1) { message[2] = 0x31; } //PN
                else if (numPlt == PLT2) { message[2] = 0x32; }
                else { throw new Exception("Numero plateau n'est pas correcte, ne peut être que '1' ou '2'"); }
                                                //AM * 6
                message[3] = (byte)strAmplitude[0];
                message[4] = (byte)strAmplitude[1];
                message[5] = (byte)strAmplitude[2];
                message[6] = (byte)strAmplitude[3];
                message[7] = (byte)strAmplitude[4];
                message[8] = (byte)strAmplitude[5];
                //N
                if (nbMesure < 10) { message[9] = (byte)nbMesure.ToString().ToCharArray()[0]; }
                else if (nbMesure == 10) { message[9] = 0x41; }
                else { throw new Exception("Le matériel ne support pas la pesée stabilisée au delà de 10 mesures"); }
                //CR
                message[10] = 0x0D;

                
                //Envoyer la demande de pesée stabilisée
                byte[] reponse;
                // Up to three sends. The catch turns any failure, including one raised while
                // draining the buffer, into an exception that carries the original message.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        p_Device.DualStream.Write(message, 0, 11);

                        do
                        {
                            reponse = lireUnMessage(p_Device);
                            if ((reponse != null) && (reponse[3] == 0x53))
                            {
                                Vide_Buf_Recep_BT(p_Device);
                                return;
                            }
                        } while (Environment.TickCount - iTickCountAvant < 500);
                    }
                    catch (Exception e) { throw new Exception("Echec de l'envoi du message au teo 'h'\r" + e.Message); }
                }
            }
            else { throw new Exception("Impossible de demander une pesée sur un appareil non connecté"); }

            // Reached when three attempts pass without an 'S' reply.
            throw new Exception("Echec de l'envoi de la demande de pesée stabilisée");
        }

        /// <summary>
        /// Sends 'i' once and reads no reply, so any answer stays in the receive buffer until the
        /// next drain.
        /// </summary>
        public static void interromprePeseeStab(BluetoothHelper.Device p_Device)
        {
            int messageLength = 3;
            byte[] message = new byte[messageLength];
            message[0] = 0x02;              //STX
            message[1] = 0x69;               //i
            message[2] = 0x0D;              //CR

            try { p_Device.DualStream.Write(message, 0, messageLength); }
            catch { throw new Exception("Erreur bluetooth"); }            
        }

        /// <summary>
        /// Reads and discards bytes one at a time while the stream reports data available. If bytes
        /// keep arriving for 3000 ms or more it throws, since the buffer never empties; otherwise
        /// it returns 0.
        /// </summary>
        public static int Vide_Buf_Recep_BT(BluetoothHelper.Device p_Device)
        {
            int iTickCountAvant = Environment.TickCount;
            int iTickCountApres = iTickCountAvant;
            byte[] btx = new byte[1];

            while (p_Device.DualStream.DataAvailable == true)
            {
                p_Device.DualStream.Read(btx, 0, 1);               
                iTickCountApres = Environment.TickCount;

                if (iTickCountApres - iTickCountAvant >= 3000)
                {
                    throw new Exception("Impossible de vider le buffer !!\n\nVérifier l'état du TEO !");                    
                }
            }            

            return 0;
        }

        /// <summary>
        /// Starts continuous simple weighing with 'b'; a reply with code 0x30 counts as accepted.
        /// Any other reply, or none, leads to another send, up to three, after which it throws.
        /// Send errors throw immediately.
        /// </summary>
        public static void peseeSimpleContinue(BluetoothHelper.Device p_Device)
        {
            if (p_Device.IsConnected)
            {
                int messageLength = 3;
                byte[] message = new byte[messageLength];
                message[0] = 0x02;              //STX
                message[1] = 0x62;              //b
                message[2] = 0x0D;              //CR

                byte[] reponse;

                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        p_Device.DualStream.Write(message, 0, messageLength);

                        reponse = lireUnMessage(p_Device);

                        if ((reponse != null) && (reponse[3] == 0x30)) { return; }//Recu la configuration de la pesée correctement
                    }
                    catch { throw new Exception("Echec envoi 'b'"); }
                }
            }
            else { throw new Exception("Impossible de peser sur un appareil non connecté"); }

            throw new Exception("Echec envoi 'b'");
        }

        /// <summary>
        /// Sends 'e' three times without reading any reply, so the stop is not confirmed by the
        /// device.
        /// </summary>
        public static void arretPeseeSimpleContinue(BluetoothHelper.Device p_Device)
        {
            if (p_Device.IsConnected)
            {
                int messageLength = 3;
                byte[] message = new byte[messageLength];
                message[0] = 0x02;              //STX
                message[1] = 0x65;              //e
                message[2] = 0x0D;              //CR

                for (int i = 0; i < 3; i++)
                {
                    try { p_Device.DualStream.Write(message, 0, messageLength); }
                    catch { throw new Exception("Echec envoi 'e'"); }
                }
            }
            else { throw new Exception("Impossible d'arrêter la pesée : appareil non connecté"); }
        }

        /// <summary>
        /// Tare command: 't' for plateau 1 and 'j' for plateau 2, expecting reply code 0x45. The
        /// returned text runs from index 6 up to, but not including, the closing CR: a 14-byte
        /// reply gives Length - 7 = 7 characters at indices 6 to 12. Returns null after three
        /// attempts without such a reply.
        /// </summary>
        public static string envoyerTare(BluetoothHelper.Device p_Device, int numPlt)
        {
            if (p_Device.IsConnected)
            {
                int messageLength = 3;
                byte[] message = new byte[messageLength];
                message[0] = 0x02;              //STX
                if (numPlt == PLT1) { message[1] = 0x74; }//t
                else if (numPlt == PLT2) { message[1] = 0x6A; }//j
                else { throw new Exception("NumPlt erroné."); }
                message[2] = 0x0D;              //CR                

                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        p_Device.DualStream.Write(message, 0, messageLength);
                        byte[] reponse = lireUnMessage(p_Device);
                        if ((reponse != null) && (reponse[3] == 0x45))
                        {
                            return Encoding.ASCII.GetString(reponse, 6, reponse.Length - 7);
                        }//Reponse tare 'E'
                    }
                    catch { throw new Exception("Echec Tare 't'"); }
                }
            }
            else { throw new Exception("Impossible d'envoyer le tare : appareil non connecté"); }

            return null;
        }

        /// <summary>
        /// Zero command, 'z' for plateau 1 and 'd' for plateau 2, written three times with no reply
        /// read.
        /// </summary>
        public static void effectuerZero(BluetoothHelper.Device p_Device, int numPlt)
        {
            if (p_Device.IsConnected)
            {
                int messageLength = 3;
                byte[] message = new byte[messageLength];
                message[0] = 0x02;              //STX
                if (numPlt == PLT1) { message[1] = 0x7A; }//z
                else if (numPlt == PLT2) { message[1] = 0x64; }//d
                else { throw new Exception("Numéro de plateau erroné"); }
                message[2] = 0x0D;              //CR

                for (int i = 0; i < 3; i++)
                {
                    try { p_Device.DualStream.Write(message, 0, messageLength); }
                    catch { throw new Exception("Erreur bluetooth"); }
                }
            }
            else { throw new Exception("impossible d'effectuer un zero"); }
        }

        /// <summary>
        /// Sends 's' and, on reply code 0x51, returns the 12 characters at indices 6 to 17.
        /// numSeriePlateau1 and dateVerifPlateau1 send the same command and return the first and
        /// second six of these characters, so this result is their two fields joined. A reply
        /// shorter than 18 bytes makes GetString throw outside the try. Returns null after three
        /// attempts without a 0x51 reply.
        /// </summary>
        public static string infoPlateau1(BluetoothHelper.Device p_Device)
        {
            if (p_Device.IsConnected)
            {
                byte[] message = new byte[] { 0x02, 0x73, 0x0D };

                for (int i = 0; i < 3; i++)
                {
                    try { p_Device.DualStream.Write(message, 0, 3); }
                    catch { throw new Exception("Erreur bluetooth"); }
                    byte[] reponse = lireUnMessage(p_Device);
                    if (reponse != null)
                    {
                        if (reponse[3] == 0x51) { return Encoding.ASCII.GetString(reponse, 6, 12); }
                    }
                }
            }
            else { throw new Exception("Impossible d'avoir l'information plateau : appareil non connecté"); }
            return null;
        }

        /// <summary>
        /// Same 's' exchange as infoPlateau1, keeping indices 6 to 11.
        /// </summary>
        public static string numSeriePlateau1(BluetoothHelper.Device p_Device)
        {
            if (p_Device.IsConnected)
            {
                byte[] message = new byte[] { 0x02, 0x73, 0x0D };//s

                for (int i = 0; i < 3; i++)
                {
                    try { p_Device.DualStream.Write(message, 0, 3); }
                    catch { throw new Exception("Erreur bluetooth"); }

                    byte[] reponse = lireUnMessage(p_Device);
                    if (reponse != null)
                    {
                        if (reponse[3] == 0x51) { return Encoding.ASCII.GetString(reponse, 6, 6); }
                    }
                }
            }
            else { throw new Exception("Impossible d'avoir ne numéro de série : Appareil non connecté"); }
            return null;
        }

        /// <summary>
        /// Same 's' exchange as infoPlateau1, keeping indices 12 to 17.
        /// </summary>
        public static string dateVerifPlateau1(BluetoothHelper.Device p_Device)
        {
            if (p_Device.IsConnected)
            {
                byte[] message = new byte[] { 0x02, 0x73, 0x0D };//s

                for (int i = 0; i < 3; i++)
                {
                    try { p_Device.DualStream.Write(message, 0, 3); }
                    catch { throw new Exception("Erreur bluetooth"); }

                    byte[] reponse = lireUnMessage(p_Device);
                    if (reponse != null)
                    {
                        if (reponse[3] == 0x51) { return Encoding.ASCII.GetString(reponse, 12, 6); }
                    }
                }
            }
            else { throw new Exception("Impossible de vérifier la date plateau : appareil non connecté"); }
            return null;
        }

        /// <summary>
        /// Requests one weight, 'c' for plateau 1 and 'f' for plateau 2, without first checking the
        /// connection. Each of up to three attempts sends the frame and parses one reply through
        /// lirePeseeSimpleEnCours. Returns null if none is usable.
        /// </summary>
        public static string emettrePoidsSimple(BluetoothHelper.Device p_Device, int numPlt)
        {
            byte[] message = new byte[] { 0x02, 0x00, 0x0D };
            if (numPlt == PLT1) { message[1] = 0x63; }//c
            else if (numPlt == PLT2) { message[1] = 0x66; }//f
            else { throw new Exception("Numéro Plateau erroné"); }

            for (int i = 0; i < 3; i++)
            {
                try { p_Device.DualStream.Write(message, 0, 3); }
                catch { throw new Exception("Erreur bluetooth"); }

                string resultat = lirePeseeSimpleEnCours(p_Device);
                if(resultat != null) {return resultat;}
            }
            return null;
        }

        /// <summary>
        /// Parses one weight frame with reply code 0x30. When index 4 holds '0' (0x30) it returns
        /// "0.000" without reading further. Otherwise a '-' at index 5 becomes the sign, followed
        /// by the text from index 6 up to the CR: '-' at index 5 and "1.250" before the CR gives
        /// "-1.250". Any other frame, or none, gives null.
        /// </summary>
        public static string lirePeseeSimpleEnCours(BluetoothHelper.Device p_Device)
        {
            byte[] reponse = lireUnMessage(p_Device);
            string strSigne = "";
            if ((reponse != null) && (reponse[3] == 0x30))
            {
                if (reponse[4] == 0x30) { return "0.000"; }
                else if (reponse[5] == 0x2D) { strSigne = "-"; }
                return strSigne + Encoding.ASCII.GetString(reponse, 6, reponse.Length - 7);
            }
            return null;
        }

        /// <summary>
        /// Reads the result requested by demandePeseeStab. Bytes from index 6 are copied into a
        /// 14-byte buffer until a CR, an 'M' (0x4D) or isInterrupted; the 'M' is stored but left
        /// out of the returned text. For the payload "12.345M" the loop breaks at i = 6 and
        /// "12.345" is returned.
        /// </summary>
        public static string lirePeseeStab(BluetoothHelper.Device p_Device)
        {
            byte[] reponse = lireUnMessage(p_Device);
            if (reponse != null)
            {
                int i = 0;
                byte[] resultat = new byte[14];
                while ((reponse[i + 6] != 0x0D) && !isInterrupted)
                {
                    resultat[i] = reponse[i + 6];
                    if (resultat[i] == 0x4D) { break; }
                    i++;
                }
                // Each exit below drains, cancels order mode and drains again, so the device
                // leaves order mode whether the reading was interrupted, failed or succeeded.
                if (isInterrupted)
                {
                    isInterrupted = false;
                    Vide_Buf_Recep_BT(p_Device);
                    annulationOrdre(p_Device);
                    Vide_Buf_Recep_BT(p_Device);
                    return null;
                }
                else
                {
                    // Reaching the CR before any 'M' leaves resultat[i] at 0, which is treated as
                    // a weighing that did not finish.
                    if (resultat[i] != 0x4D)
                    {
                        Vide_Buf_Recep_BT(p_Device);
                        annulationOrdre(p_Device);
                        Vide_Buf_Recep_BT(p_Device);
                        throw new Exception("La pesée stabilisée n'a pas fini correctement");
                    }
                    else
                    {                        
                        Vide_Buf_Recep_BT(p_Device);
                        annulationOrdre(p_Device);
                        Vide_Buf_Recep_BT(p_Device);
                        return Encoding.ASCII.GetString(resultat, 0, i);
                    }
                }
            }
            // With no frame within lireUnMessage's timeout, null is returned and order mode is not
            // cancelled.
            return null;
        }

        /// <summary>
        /// Returns one frame from STX to CR inclusive, or null. The first loop reads until a 0x02
        /// byte arrives, overwriting index 0 on each read, and gives up after 500 ms. The second
        /// loop appends bytes from index 1 until the last one stored is 0x0D. Both timeouts count
        /// from the same start, so the whole frame must arrive within 2000 ms.
        /// </summary>
        private static byte[] lireUnMessage(BluetoothHelper.Device p_Device)
        {
            byte[] reponse = new byte[50];
            int tickcount;
            int i = 1;
            tickcount = Environment.TickCount;

            // Polls without sleeping, so the calling thread stays busy while it waits.
            do
            {
                if (p_Device.DualStream.DataAvailable)
                { p_Device.DualStream.Read(reponse, 0, 1); }

                if (Environment.TickCount - tickcount >= 500) { return null; }
            }
            while (reponse[0] != 0x02);


            // Before any byte is appended, reponse[i - 1] is the STX, so the loop keeps waiting
            // rather than ending early.
            do
            {
                if (p_Device.DualStream.DataAvailable)
                {
                    p_Device.DualStream.Read(reponse, i, 1);
                    i++;
                }
                if (Environment.TickCount - tickcount >= 2000) { return null; }

            }
            while (reponse[i - 1] != 0x0D);

            // Copies only the i bytes received, so the result's length equals the frame length,
            // which the Length - 7 offsets in the callers rely on.
            byte[] messageFinal = new byte[i];

            for (int j = 0; j < i; j++)
            {
                messageFinal[j] = reponse[j];
            }

            return messageFinal;
        }
    }
}
