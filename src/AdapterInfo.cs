/*
 * Per-address state for EthService: the local address, its derived broadcast address, the UDP and
 * TCP sockets bound to it, their open flags, and the shared receive buffer.
 */
using System.Net;
using System.Net.Sockets;

namespace G2Finder
{
    public class AdapterInfo
    {
        public const int kBufferSize = 1024 + 1000;

        public int mAdapterNo;
        public string mAdapterDescription;
        public string mAdapterID;
        public IPAddress mAdapterIPAddress;
        public IPAddress mAdapterIPBroadcast;
        public Socket mUdpSocket;
        public bool mUdpSocketOpen;
        public IPEndPoint mUdpIPEndPoint;
        public byte[] mBuffer = new byte[kBufferSize];
        public Socket mTcpSocket;
        public bool mTcpSocketOpen;
        public IPEndPoint mTcpIPEndPoint;
    }
}
