using System;
using System.Text;
using System.Net.Sockets;

namespace TalveVo
{
    public static class HWK_4820iHelper
    {
        /// <summary>
        /// Read a barcode
        /// </summary>
        /// <param name="p_Device">Device to read on</param>
        /// <param name="p_typeCodeBarre">Type de code barre : 1 code QR - 2 bar code</param>
        /// <returns></returns>
        public static string lireCodeBarre(BluetoothHelper.Device p_Device, int p_typeCodeBarre)
        {
            if (p_Device.IsConnected == true)
            {
                int i = 0;
                // Only the first byte is used; each Read asks for a single byte.
                byte[] buffer1 = new byte[5];                               //buffer used to read one character 
                // Holds up to 50 bytes, including the CR.
                byte[] octetsRecu = new byte[50];                           //use to store the datas of the barcode
                Encoding encode = System.Text.Encoding.ASCII;               //encoding used for conversion of bytes buffer to string
                bool finLigne = false;

                //temporisation
                int TickCount = Environment.TickCount;
                int TickCount1 = TickCount;
				long dureeReading;
                
                //store incoming datas into buffer
                do 
                {
                    if (p_Device.DualStream.DataAvailable == true)          //check if data 
                    {
                        try
                        {
                            
                            p_Device.DualStream.Read(buffer1, 0, 1);
                            
                            octetsRecu[i] = buffer1[0];
                            
                            if (buffer1[0] == 13)                           //if the character is a return to line quit the loop
                            {
                                finLigne = true;
                                break;
                            }
                                
                            i++;
                        }
                        catch (Exception)
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // The clock only advances while no data is waiting. The one-second limit
                        // therefore counts time from the start to the latest idle check, and a
                        // steady stream of bytes keeps the loop running.
                        TickCount1 = Environment.TickCount;
                    }

                    dureeReading = TickCount1 - TickCount;
                }
                while (dureeReading < 1000);                                  //1 second of time out

                if (!finLigne)
                {
                    return null;
                }
                
                if (p_typeCodeBarre == 1)
                {
                    // i was not incremented past the CR, so octetsRecu[i] is the CR and the byte
                    // before it is data. This decrement only fires when the previous byte is also
                    // 13. An immediate CR leaves i at 0 and gives an empty string.
                    if (i > 0 && octetsRecu[i - 1] == 13)
                    {
                        i--;
                    }
                    // The length i excludes the terminating CR.
                    return encode.GetString(octetsRecu, 0, i);
                }
                else
                {
                    int indiceDebut = 0;
                    
                    if (i > 3)
                    {
                        // Leading zero bytes in front of the code are skipped before decoding.
                        while (octetsRecu[indiceDebut] == 0)
                        {
                            indiceDebut++;
                        }
                        
                        // Decodes from the first non-zero byte up to, but not including, the CR.
                        return encode.GetString(octetsRecu, indiceDebut, i - indiceDebut);
                    }
                    else
                    {
                        return null;
                    }
                }

                
            }
            else
            {
                throw new Exception("Appareil non connecté");
            }
        }
    }


}
