// Stand-in for an OptoLyzer G2 interface (a device, not rebuilt here): it answers the finder's
// UDP query on port 27997 from ADDRESS, as a G2 interface by UDP or, with --tcp, as a Vision box
// that connects back to the finder by TCP.
// Usage: G2Device [--tcp] NAME MAC VERSION ADDRESS
using System;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;

namespace G2Finder
{
    static class G2Device
    {
        const int kPort = 27997;

        static void Main(string[] args)
        {
            bool bTcp = args[0] == "--tcp";
            int i = bTcp ? 1 : 0;
            string name = SecurityElement.Escape(args[i]), mac = SecurityElement.Escape(args[i + 1]);
            string version = SecurityElement.Escape(args[i + 2]);
            IPAddress address = IPAddress.Parse(args[i + 3]);

            string answer;
            if (bTcp)
            {
                string[] typeAndVersion = version.Split(new char[] { ' ' }, 2);
                answer = "<ServerInfo><EthernetCard><MacAddressHi>" + mac.Substring(0, mac.Length / 2)
                    + "</MacAddressHi><MacAddressLo>" + mac.Substring(mac.Length / 2) + "</MacAddressLo></EthernetCard>"
                    + "<FriendlyName>" + name + "</FriendlyName><ServerType>" + typeAndVersion[0] + "</ServerType>"
                    + (typeAndVersion.Length > 1 ? "<BoxVersion>" + typeAndVersion[1] + "</BoxVersion>" : "") + "</ServerInfo>";
            }
            else
            {
                answer = "<ServerInfo><ServerType MacAddress=\"" + mac + "\" FriendlyName=\"" + name
                    + "\" ProductVersion=\"" + version + "\"/></ServerInfo>";
            }
            byte[] answerBytes = Encoding.ASCII.GetBytes(answer);

            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(IPAddress.Any, kPort));
            Socket udpSender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udpSender.Bind(new IPEndPoint(address, 0));

            byte[] buffer = new byte[2048];
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int cnt = listener.ReceiveFrom(buffer, ref sender);
                if (!Encoding.ASCII.GetString(buffer, 0, cnt).StartsWith("OptoLyzer4MOST SL"))
                    continue;
                IPEndPoint finder = (IPEndPoint)sender;
                try
                {
                    if (bTcp)
                    {
                        using (TcpClient client = new TcpClient(new IPEndPoint(address, 0)))
                        {
                            client.Connect(finder.Address, kPort);
                            client.GetStream().Write(answerBytes, 0, answerBytes.Length);
                        }
                    }
                    else
                    {
                        udpSender.SendTo(answerBytes, finder);
                    }
                    Console.WriteLine("Answered the query from " + finder);
                }
                catch (SocketException ex)
                {
                    Console.WriteLine("No answer to " + finder + ": " + ex.Message);
                }
            }
        }
    }
}
