// Stand-in for the HWK 4820i barcode scanner, a device: once connected it sends the codes of its
// devices-file line in order, each followed by CR, then reads and ignores whatever it is sent.
using System.Net.Sockets;
using System.Text;

namespace StandIns
{
    internal class Hwk4820iScanner
    {
        private readonly string[] m_codes;

        public Hwk4820iScanner(string[] codes)
        {
            m_codes = codes;
        }

        public void Run(Socket socket)
        {
            foreach (string code in m_codes)
            {
                socket.Send(Encoding.ASCII.GetBytes(code + "\r"));
            }

            byte[] ignored = new byte[64];
            while (socket.Receive(ignored) > 0)
            {
            }
        }
    }
}
