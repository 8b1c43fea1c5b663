/*
 * Finds devices on the local network by sending a UDP broadcast probe from each address that DNS
 * returns for the local host. It collects XML ServerInfo replies arriving as UDP datagrams, and as
 * initial data on TCP connections to a listener on the same port. A System.Threading.Timer drives
 * Scan, which handles one adapter per tick: it opens that adapter's sockets if needed, sends one
 * probe and posts an accept. Replies arrive on thread-pool callbacks, which parse them into
 * DeviceInfo records, merge them into the shared device list by MAC under a lock on that list, and
 * raise OnDeviceListChanged when something changed. A reset, on the first tick or on a network
 * address change, rebuilds the adapter list and empties the device list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace G2Finder
{
    /// <summary>
    /// Carries no data; listeners re-read DeviceList to see what changed.
    /// </summary>
    internal delegate void ChangedValueHandler();

    public class EthService
    {
        /// <summary>
        /// Rebuilt by SetupAdapters; Scan indexes into it with mAdapterCnt.
        /// </summary>
        private List<AdapterInfo> mAdapterList = new List<AdapterInfo>();
        /// <summary>
        /// The receive callbacks, the reset in Scan and the form all lock on this list object
        /// itself while touching it.
        /// </summary>
        private List<DeviceInfo> mDeviceList = new List<DeviceInfo>();
        /// <summary>
        /// Set while Scan runs, so a call arriving meanwhile from the timer, an address change or
        /// the Refresh button returns at once and is not queued.
        /// </summary>
        private bool mbScan;
        /// <summary>
        /// Chooses the probe target: true sends to the adapter's derived subnet broadcast, false to
        /// 255.255.255.255. Scan flips it after each full pass, so the two modes alternate pass by
        /// pass.
        /// </summary>
        private bool mbLocalBroadcast = true;
        /// <summary>
        /// When false, no TCP listener is opened, accepted on or closed, and only UDP replies are
        /// collected.
        /// </summary>
        private bool mbListenTcp = true;
        /// <summary>
        /// One port serves as the UDP bind port, the TCP listen port and the probe destination
        /// port.
        /// </summary>
        private int mPort = 27997;
        /// <summary>
        /// Index of the adapter the next Scan call handles; it wraps to 0 after the last adapter.
        /// </summary>
        private int mAdapterCnt;
        /// <summary>
        /// Timer period in milliseconds. Since each tick handles one adapter, a pass over 3
        /// adapters takes about 3 × 700 = 2100 ms.
        /// </summary>
        private int mScanCycle = 700;
        /// <summary>
        /// Counts timer ticks so that only the first tick performs a full reset.
        /// </summary>
        private int mScanCycleCnt;
        private Timer mScanTimer;
        private bool mbVerbose;

        public EthService()
        {
            // The first tick comes after 100 ms and then every 700 ms, on thread-pool threads.
            // Scan can therefore run concurrently with socket callbacks and UI calls.
            mScanTimer = new Timer(mScanTimer_Tick, null, 100, mScanCycle);
            // Any change of local addresses forces a full reset through Scan(true).
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
        }

        public EthService(EthService other)
        {
        }

        /// <summary>
        /// Raised by Scan on a reset, and by the receive callbacks on thread-pool threads. Handlers
        /// cannot assume they run on the UI thread.
        /// </summary>
        internal event ChangedValueHandler OnDeviceListChanged;

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<AdapterInfo> AdapterList
        {
            get { return mAdapterList; }
        }


        /// <summary>
        /// Returns the live list, not a copy; callers must lock on it while enumerating, because
        /// the receive callbacks add and modify entries.
        /// </summary>
        public List<DeviceInfo> DeviceList
        {
            get { return mDeviceList; }
        }

        /// <summary>
        /// Open flags are cleared before each Close. Callbacks that complete afterwards then fail
        /// their open check and do not post a new receive. TCP sockets are left alone when
        /// mbListenTcp is false. The emptied list makes Scan a no-op until SetupAdapters refills
        /// it.
        /// </summary>
        public void CloseAdapters()
        {
            foreach (AdapterInfo ai in mAdapterList)
            {
                ai.mUdpSocketOpen = false;
                if (ai.mUdpSocket != null)
                {
                    ai.mUdpSocket.Close();
                    ai.mUdpSocket = null;
                }
                if (mbListenTcp)
                {
                    ai.mTcpSocketOpen = false;
                    if (ai.mTcpSocket != null)
                    {
                        ai.mTcpSocket.Close();
                        ai.mTcpSocket = null;
                    }
                }
            }
            mAdapterList.Clear();
        }

        /// <summary>
        /// Handles one adapter per call: it lazily opens the UDP socket and TCP listener, sends one
        /// probe, posts an accept, and advances mAdapterCnt. With bReset it first rebuilds the
        /// adapters, restarts at index 0, empties the device list and notifies. Example with 3
        /// adapters and mbLocalBroadcast true: calls handle adapters 0, 1 and 2 with subnet
        /// broadcasts, then the flag flips and the next three calls use 255.255.255.255.
        /// </summary>
        public void Scan(bool bReset)
        {
            if (mbScan)
                return;

            mbScan = true;
            if (bReset)
            {
                // SetupAdapters closes every existing socket before building the new list.
                SetupAdapters();
                mAdapterCnt = 0;
                lock (mDeviceList)
                    mDeviceList.Clear();
                // Notifies even though no reply has arrived yet, so the UI clears rows from before
                // the reset.
                if (OnDeviceListChanged != null)
                    OnDeviceListChanged();
            }
            // An empty adapter list, for example after a failed host lookup, makes the call do
            // nothing.
            if (mAdapterCnt < mAdapterList.Count)
            {
                AdapterInfo ai = mAdapterList[mAdapterCnt];
                if (!ai.mUdpSocketOpen)
                {
                    try
                    {
                        // Binding to the adapter's own address on the shared port ties datagrams
                        // received here to this AdapterInfo.
                        ai.mUdpIPEndPoint = new IPEndPoint(ai.mAdapterIPAddress, mPort);
                        ai.mUdpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        ai.mUdpSocket.EnableBroadcast = true;
                        // ReuseAddress lets the bind succeed when another socket already holds the
                        // port.
                        ai.mUdpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        ai.mUdpSocket.Bind(ai.mUdpIPEndPoint);
                        // Set before the first receive is posted, so that the callback's open
                        // check passes.
                        ai.mUdpSocketOpen = true;
                        // BeginReceiveFrom needs a ref EndPoint. The callback passes its own
                        // EndPoint to EndReceiveFrom to learn the sender.
                        EndPoint tempRemote = ai.mUdpIPEndPoint;
                        // The AdapterInfo travels as the async state. Its single mBuffer is reused
                        // by every receive, so only one receive is kept pending per socket.
                        ai.mUdpSocket.BeginReceiveFrom(ai.mBuffer, 0, ai.mBuffer.Length, SocketFlags.None, ref tempRemote, new AsyncCallback(UdpReceiveCallback), ai);
                    }
                    catch (Exception ex)
                    {
                        // The flag stays false when setup fails, so the next visit to this adapter
                        // tries again.
                        if (mbVerbose)
                            Console.WriteLine("UDP error: " + ex.ToString());
                    }
                }
                if (mbListenTcp && !ai.mTcpSocketOpen)
                {
                    try
                    {
                        if (mbVerbose)
                            Console.WriteLine("Open adapter: " + ai.mAdapterIPAddress.ToString());
                        ai.mTcpIPEndPoint = new IPEndPoint(ai.mAdapterIPAddress, mPort);
                        ai.mTcpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        ai.mTcpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        ai.mTcpSocket.Bind(ai.mTcpIPEndPoint);
                        ai.mTcpSocket.Listen(100);
                        // The listener stays open across passes; later visits only post another
                        // accept.
                        ai.mTcpSocketOpen = true;
                    }
                    catch (Exception ex)
                    {
                        // As with UDP, a failed setup is retried on the next visit to this
                        // adapter.
                        if (mbVerbose)
                            Console.WriteLine("TCP error: " + ex.ToString());
                    }
                }
                // The probe goes out through the bound socket, so its source address is this
                // adapter's address.
                if (ai.mUdpSocketOpen)
                {
                    try
                    {
                        EndPoint remote = null;
                        if (mbLocalBroadcast)
                        {
                            remote = new IPEndPoint(ai.mAdapterIPBroadcast, mPort);
                        }
                        else
                        {
                            remote = new IPEndPoint(IPAddress.Broadcast, mPort);
                        }

                        // The payload is two ASCII strings, each followed by a NUL byte.
                        string sendString = "OptoLyzer4MOST SL" + '\0' + "ReplyViaBroadcast" + '\0';
                        Byte[] sendBytes = Encoding.ASCII.GetBytes(sendString);

                        ai.mUdpSocket.SendTo(sendBytes, sendBytes.Length, SocketFlags.None, remote);
                    }
                    catch (Exception ex)
                    {
                        if (mbVerbose)
                            Console.WriteLine("UDP error (SentTo/BeginReceiveFrom): " + ex.ToString());
                    }
                }
                if (mbListenTcp && ai.mTcpSocketOpen)
                {
                    try
                    {
                        int visionReceiveSize = 5000;
                        // Accepts one connection and also reads up to 5000 bytes the peer sends
                        // first. The callback does not post another accept; the next visit to this
                        // adapter does.
                        ai.mTcpSocket.BeginAccept(visionReceiveSize, new AsyncCallback(TcpAcceptReceiveCallback), ai);
                    }
                    catch (Exception ex)
                    {
                        if (mbVerbose)
                            Console.WriteLine("TCP error (BeginAccept): " + ex.ToString());
                    }
                }
                // After the last adapter, wrap to 0 and switch the broadcast mode for the next
                // pass.
                mAdapterCnt++;
                if (mAdapterCnt >= mAdapterList.Count)
                {
                    mbLocalBroadcast = !mbLocalBroadcast;
                    mAdapterCnt = 0;
                }
            }
            mbScan = false;
        }

        /// <summary>
        /// Builds one AdapterInfo for each address DNS returns for the local host name. They are
        /// numbered from the address count down to 1, so three addresses get 3, 2 and 1. An
        /// exception stops the loop but keeps the entries already added.
        /// </summary>
        private void SetupAdapters()
        {
            CloseAdapters();

            int adapterCnt = 0;
            try
            {
                string hostName = Dns.GetHostName();
                IPHostEntry host = Dns.GetHostEntry(hostName);
                if (host == null)
                    return;
                foreach (IPAddress ip in host.AddressList)
                {
                    AdapterInfo ai = new AdapterInfo();
                    ai.mAdapterNo = host.AddressList.Length - adapterCnt;
                    ai.mAdapterIPAddress = ip;
                    string localBroadcast = ip.ToString();
                    string[] splitted = localBroadcast.Split('.');
                    if (splitted.Length == 4)
                    {
                        localBroadcast = splitted[0] + "." + splitted[1] + ".255.255";
                    }
                    else
                    {
                        localBroadcast = "255.255.255.255";
                    }
                    ai.mAdapterIPBroadcast = IPAddress.Parse(localBroadcast);
                    mAdapterList.Add(ai);
                    adapterCnt++;
                }
            }
            catch (Exception)
            {
                if (mbVerbose)
                    Console.WriteLine("SetupAdapters exception");
            }
            foreach (AdapterInfo ai in mAdapterList)
            {
                if (mbVerbose)
                    Console.WriteLine("Adapter: " + ai.mAdapterNo + ": " + ai.mAdapterIPAddress.ToString());
            }
        }

        /// <summary>
        /// Completes one receive, turns a ServerInfo reply into a DeviceInfo, merges it, and posts
        /// the next receive on the same buffer. If the adapter was closed, the open check skips all
        /// of this and no new receive is posted, which ends the loop. Any exception also ends it
        /// silently.
        /// </summary>
        private void UdpReceiveCallback(IAsyncResult ar)
        {
            bool bUpdate = false;
            try
            {
                AdapterInfo ai = (AdapterInfo)ar.AsyncState;
                if (ai.mUdpSocketOpen && ai.mUdpSocket != null)
                {
                    // EndReceiveFrom replaces this with the sender's endpoint, whose address
                    // becomes the device IP.
                    EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                    int cnt = ai.mUdpSocket.EndReceiveFrom(ar, ref ep);
                    if (cnt > 0)
                    {
                        DeviceInfo di = null;
                        string str = Encoding.ASCII.GetString(ai.mBuffer, 0, cnt);
                        // A quick text check: datagrams without a closing ServerInfo tag are
                        // ignored, but the receive is still posted again below.
                        if (str.IndexOf("</ServerInfo>") > -1)
                        {
                            try
                            {
                                XmlDocument xmlDoc = new XmlDocument();
                                // A null resolver keeps LoadXml from fetching external DTDs or
                                // entities.
                                xmlDoc.XmlResolver = null;
                                xmlDoc.LoadXml(str);
                                // In UDP replies the data sits in attributes of
                                // ServerInfo/ServerType. MacAddress is required to create a
                                // device; FriendlyName and ProductVersion are optional.
                                XmlNode xmlNode = xmlDoc.SelectSingleNode("ServerInfo/ServerType");
                                if (xmlNode != null)
                                {
                                    XmlNode xmlAttrNode = xmlNode.Attributes.GetNamedItem("MacAddress");
                                    if (xmlAttrNode != null)
                                    {
                                        di = new DeviceInfo();
                                        di.mMacAddress = xmlAttrNode.InnerText.Trim();
                                        xmlAttrNode = xmlNode.Attributes.GetNamedItem("FriendlyName");
                                        if (xmlAttrNode != null)
                                            di.mName = xmlAttrNode.InnerText.Trim();
                                        xmlAttrNode = xmlNode.Attributes.GetNamedItem("ProductVersion");
                                        if (xmlAttrNode != null)
                                            di.mVersion = xmlAttrNode.InnerText.Trim();
                                        di.mAdapterInfo = ai;
                                    }
                                }
                            }
                            catch (XmlException)
                            {
                            }
                            // Malformed XML leaves di null, so nothing is merged. Under the lock,
                            // a known MAC reported from a new IP overwrites IP, name and version;
                            // a known MAC at the same IP changes nothing; an unknown MAC is
                            // appended. Both kinds of change set bUpdate.
                            lock (mDeviceList)
                            if (di != null && di.mName != string.Empty)
                            {
                                di.mIPAddress = ((IPEndPoint)ep).Address;
                                bool bAddIt = false;
                                foreach (DeviceInfo listedDevice in mDeviceList)
                                {
                                    if (listedDevice.mMacAddress.Equals(di.mMacAddress))
                                    {
                                        if (!listedDevice.mIPAddress.Equals(di.mIPAddress))
                                        {
                                            listedDevice.mIPAddress = di.mIPAddress;
                                            listedDevice.mName = di.mName;
                                            listedDevice.mVersion = di.mVersion;
                                            bUpdate = true;
                                        }
                                        bAddIt = true;
                                    }
                                }
                                if (!bAddIt)
                                {
                                    mDeviceList.Add(di);
                                    bUpdate = true;
                                }
                            }
                        }
                    }

                    // Posted even after an empty, ignored or malformed datagram, so listening
                    // continues.
                    EndPoint tempRemote = ai.mUdpIPEndPoint;
                    ai.mUdpSocket.BeginReceiveFrom(ai.mBuffer, 0, ai.mBuffer.Length, SocketFlags.None, ref tempRemote, new AsyncCallback(UdpReceiveCallback), ai);
                }
            }
            catch (Exception)
            {
            }
            // Raised after the lock is released and only when the list actually changed.
            if (bUpdate && OnDeviceListChanged != null)
                OnDeviceListChanged();
        }

        /// <summary>
        /// Completes an accept posted by Scan together with the data the peer sent right after
        /// connecting. It parses that data as ServerInfo XML with child elements and merges the
        /// result the same way as the UDP path. The device IP is the address of the connecting
        /// peer.
        /// </summary>
        private void TcpAcceptReceiveCallback(IAsyncResult ar)
        {
            bool bUpdate = false;
            try
            {
                AdapterInfo ai = (AdapterInfo)ar.AsyncState;
                if (ai.mTcpSocketOpen && ai.mTcpSocket != null)
                {
                    byte[] buffer;
                    int size;

                    // Returns the accepted socket plus the initial bytes, up to the 5000 requested
                    // in Scan; size is how many bytes arrived.
                    Socket client = ai.mTcpSocket.EndAccept(out buffer, out size, ar);
                    string str = Encoding.ASCII.GetString(buffer, 0, size);
                    if (mbVerbose)
                    {
                        Console.WriteLine(str);
                        Console.WriteLine("Size of data transferred is {0}", size);
                    }
                    if (size > 0)
                    {
                        DeviceInfo di = null;
                        if (str.IndexOf("</ServerInfo>") > -1)
                        {
                            try
                            {
                                XmlDocument xmlDoc = new XmlDocument();
                                xmlDoc.XmlResolver = null;
                                xmlDoc.LoadXml(str);
                                XmlNode xmlNode = xmlDoc.SelectSingleNode("ServerInfo");
                                if (xmlNode != null)
                                {
                                    string macAddr = "";
                                    // The MAC is the MacAddressHi text followed by the
                                    // MacAddressLo text. If both are missing it stays empty and
                                    // the reply is ignored.
                                    XmlNode xmlNext = xmlNode.SelectSingleNode("EthernetCard/MacAddressHi");
                                    if (xmlNext != null)
                                        macAddr = xmlNext.InnerText.Trim();
                                    xmlNext = xmlNode.SelectSingleNode("EthernetCard/MacAddressLo");
                                    if (xmlNext != null)
                                        macAddr += xmlNext.InnerText.Trim();
                                    if (macAddr.Length > 0)
                                    {
                                        di = new DeviceInfo();
                                        di.mMacAddress = macAddr;
                                        di.mAdapterInfo = ai;
                                        xmlNext = xmlNode.SelectSingleNode("FriendlyName");
                                        if (xmlNext != null)
                                            di.mName = xmlNext.InnerText.Trim();
                                        // The version is ServerType, then a space and BoxVersion
                                        // when present. Without ServerType it begins with that
                                        // space.
                                        xmlNext = xmlNode.SelectSingleNode("ServerType");
                                        if (xmlNext != null)
                                            di.mVersion = xmlNext.InnerText.Trim();
                                        xmlNext = xmlNode.SelectSingleNode("BoxVersion");
                                        if (xmlNext != null)
                                            di.mVersion += " " + xmlNext.InnerText.Trim();
                                        if (mbVerbose)
                                            Console.WriteLine(ai.mAdapterNo + ": " + ai.mAdapterIPAddress.ToString());                                        
                                    }
                                }
                            }
                            catch (XmlException)
                            {
                            }
                            // Same merge rules as the UDP path: keyed by MAC, updated only when
                            // the IP differs, appended when unknown.
                            lock (mDeviceList)
                            if (di != null && di.mName != string.Empty)
                            {
                                // Uses the TCP peer's address rather than any address inside the
                                // XML.
                                di.mIPAddress = ((IPEndPoint)client.RemoteEndPoint).Address;
                                bool bAddIt = false;
                                foreach (DeviceInfo listedDevice in mDeviceList)
                                {
                                    if (listedDevice.mMacAddress.Equals(di.mMacAddress))
                                    {
                                        if (!listedDevice.mIPAddress.Equals(di.mIPAddress))
                                        {
                                            listedDevice.mIPAddress = di.mIPAddress;
                                            listedDevice.mName = di.mName;
                                            listedDevice.mVersion = di.mVersion;
                                            bUpdate = true;
                                        }
                                        bAddIt = true;
                                    }
                                }
                                if (!bAddIt)
                                {
                                    mDeviceList.Add(di);
                                    bUpdate = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            if (bUpdate && OnDeviceListChanged != null)
                OnDeviceListChanged();
        }

        /// <summary>
        /// Only the very first tick resets; every later tick continues the round-robin over the
        /// adapters.
        /// </summary>
        public void mScanTimer_Tick(object stateInfo)
        {
            if (mScanCycleCnt == 0)
                Scan(true);
            else
                Scan(false);
            mScanCycleCnt++;
        }

        /// <summary>
        /// NetworkChange raises this on its own thread. If Scan is running at that moment, the
        /// guard drops this reset.
        /// </summary>
        private void AddressChangedCallback(object sender, EventArgs e)
        {
            Scan(true);
        }
    }	
}
