/*
 * Describes one discovered device, identified by its MAC address, together with the adapter whose
 * socket received its reply.
 */
using System.Net;

namespace G2Finder
{
    public class DeviceInfo
    {
        public string mName;
        public IPAddress mIPAddress;
        public string mVersion;
        public string mMacAddress;
        public AdapterInfo mAdapterInfo;
    }
}
