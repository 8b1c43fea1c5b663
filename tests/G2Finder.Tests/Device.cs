/*
 * Plays the device's side of the finder's discovery exchange for the tests. WaitForQuery listens
 * on UDP port 27997 for the finder's query and returns the endpoint it came from. Answer or
 * Connect then replies to that endpoint from a chosen loopback address, Answer by a UDP datagram
 * and Connect by a TCP connection to port 27997 on the finder's address. G2Answer builds the UDP
 * answer text, and WaitFor lets a test poll a condition for up to 5 seconds.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// The finder and these tests share port 27997: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace G2Finder.Tests
{
    // The device's side of the exchange, played by the test itself on loopback addresses.
    static class Device
    {
        public const int kPort = 27997;

        /// <summary>
        /// Builds the answer a G2 interface gives by UDP, with MAC, name and version as attributes
        /// of one ServerType element, inserted as given without XML escaping.
        /// </summary>
        public static string G2Answer(string mac, string name, string version)
        {
            return "<ServerInfo><ServerType MacAddress=\"" + mac + "\" FriendlyName=\"" + name
                + "\" ProductVersion=\"" + version + "\"/></ServerInfo>";
        }

        // Waits for the finder's broadcast query and returns the address it came from.
        public static IPEndPoint WaitForQuery()
        {
            using (Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // ReuseAddress lets this socket bind port 27997 even while another socket on the
                // machine already holds it.
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Bind(new IPEndPoint(IPAddress.Any, kPort));
                // If no datagram arrives within 5000 ms, ReceiveFrom throws a SocketException,
                // which fails the calling test instead of hanging it.
                listener.ReceiveTimeout = 5000;
                byte[] buffer = new byte[2048];
                while (true)
                {
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    int cnt = listener.ReceiveFrom(buffer, ref sender);
                    // Only text that starts with the query followed by a NUL character counts.
                    // Anything else is skipped, and the next receive starts a fresh 5 s timeout.
                    if (Encoding.ASCII.GetString(buffer, 0, cnt).StartsWith("OptoLyzer4MOST SL\0"))
                        return (IPEndPoint)sender;
                }
            }
        }

        public static void Answer(IPEndPoint finder, string from, string answer)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
                socket.SendTo(Encoding.ASCII.GetBytes(answer), finder);
            }
        }

        public static void Connect(IPEndPoint finder, string from, string answer)
        {
            // The local end is bound to the device's address, so the finder sees the connection
            // come from it. Disposing the client closes the connection right after the single
            // write.
            using (TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                client.Connect(finder.Address, kPort);
                byte[] bytes = Encoding.ASCII.GetBytes(answer);
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 20 ms for at most 5000 ms. The condition is checked once more in the
            // assert, so a condition met just as time runs out still passes.
            while (!condition() && watch.ElapsedMilliseconds < 5000)
                System.Threading.Thread.Sleep(20);
            Assert.True(condition(), "not reached within 5 s");
        }
    }
}
