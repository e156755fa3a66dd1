// Stand-in for the TEO two-platform scale, a device. Its devices-file values: platform 1 weight,
// platform 2 weight (kg, "." decimals), serial number, date of verification. It reads frames
// STX command [arguments] CR and answers STX, platform digit, space, code, two bytes, payload, CR.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace StandIns
{
    internal class TeoScale
    {
        private const byte STX = 0x02;
        private const byte CR = 0x0D;

        // Indexed by platform number, 1 or 2.
        private readonly decimal[] m_weight = new decimal[3];
        private readonly decimal[] m_zero = new decimal[3];
        private readonly decimal[] m_tare = new decimal[3];
        private readonly string m_serial;
        private readonly string m_dateVerif;

        private Socket m_socket;
        private bool m_orderMode;
        private bool m_continuous;
        private int m_nextContinuous;
        private int m_stabPlatform;   // 0 while no stabilised weighing is pending
        private int m_stabDue;

        public TeoScale(string[] values)
        {
            m_weight[1] = decimal.Parse(values[0], CultureInfo.InvariantCulture);
            m_weight[2] = decimal.Parse(values[1], CultureInfo.InvariantCulture);
            m_serial = values[2];
            m_dateVerif = values[3];
        }

        public void Run(Socket socket)
        {
            m_socket = socket;
            byte[] received = new byte[1];
            List<byte> frame = null;

            while (true)
            {
                if (socket.Poll(10000, SelectMode.SelectRead))
                {
                    if (socket.Receive(received) == 0)
                    {
                        return;
                    }
                    if (received[0] == STX)
                    {
                        frame = new List<byte>();
                    }
                    else if (frame != null && received[0] == CR)
                    {
                        Answer(frame);
                        frame = null;
                    }
                    else if (frame != null)
                    {
                        frame.Add(received[0]);
                    }
                }

                if (m_stabPlatform != 0 && Environment.TickCount - m_stabDue >= 0)
                {
                    SendWeight(m_stabPlatform, true);
                    m_stabPlatform = 0;
                }
                if (m_continuous && Environment.TickCount - m_nextContinuous >= 0)
                {
                    SendWeight(1, false);
                }
            }
        }

        private void Answer(List<byte> frame)
        {
            if (frame.Count == 0)
            {
                return;
            }

            switch ((char)frame[0])
            {
                case 'k':
                    m_orderMode = false;
                    m_continuous = false;
                    m_stabPlatform = 0;
                    Send(1, '0', "00");
                    break;
                case 'i':
                    m_stabPlatform = 0;
                    Send(1, '0', "00");
                    break;
                case 'a':
                    m_orderMode = true;
                    Send(1, 'R', "00");
                    break;
                case 'h':
                    // h P AAAAAA N, N being 2 to 9 or A for 10 measures of about 50 ms each.
                    if (!m_orderMode)
                    {
                        Send(1, 'N', "00");
                        break;
                    }
                    m_stabPlatform = frame[1] - '0';
                    m_stabDue = Environment.TickCount + (frame[8] == 'A' ? 10 : frame[8] - '0') * 50;
                    Send(m_stabPlatform, 'S', "00");
                    break;
                case 'b':
                    m_continuous = true;
                    SendWeight(1, false);
                    break;
                case 'e':
                    m_continuous = false;
                    break;
                case 'c':
                    SendWeight(1, false);
                    break;
                case 'f':
                    SendWeight(2, false);
                    break;
                case 't':
                    Tare(1);
                    break;
                case 'j':
                    Tare(2);
                    break;
                case 'z':
                    Zero(1);
                    break;
                case 'd':
                    Zero(2);
                    break;
                case 's':
                    Send(1, 'Q', "00" + m_serial + m_dateVerif);
                    break;
            }
        }

        private decimal Net(int platform)
        {
            return m_weight[platform] - m_zero[platform] - m_tare[platform];
        }

        private void Tare(int platform)
        {
            m_tare[platform] = m_weight[platform] - m_zero[platform];
            Send(platform, 'E', "00" + Kilograms(m_tare[platform]));
        }

        private void Zero(int platform)
        {
            m_zero[platform] = m_weight[platform];
            m_tare[platform] = 0;
        }

        /// <summary>
        /// Byte 4 '0' for a zero net weight, else '1'; byte 5 its sign; payload the absolute
        /// weight, or the signed weight and 'M' for a stabilised one.
        /// </summary>
        private void SendWeight(int platform, bool stabilised)
        {
            decimal net = Net(platform);
            string payload = stabilised ? Kilograms(net) + "M" : Kilograms(Math.Abs(net));
            Send(platform, '0', (net == 0 ? "0" : "1") + (net < 0 ? "-" : "+") + payload);
            m_nextContinuous = Environment.TickCount + 100;
        }

        private static string Kilograms(decimal weight)
        {
            return weight.ToString("0.000", CultureInfo.InvariantCulture);
        }

        private void Send(int platform, char code, string rest)
        {
            m_socket.Send(Encoding.ASCII.GetBytes((char)STX + platform.ToString() + " " + code + rest + (char)CR));
        }
    }
}
