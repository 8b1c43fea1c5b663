/*
 * Runs a real EthService against the simulated device in Device and checks what reaches
 * DeviceList. No test starts the service itself, so the query each test first waits for comes from
 * the service's own scanning. The tests cover answers by UDP and by TCP, one entry per MAC address
 * that is updated in place, and malformed answers adding nothing. They also cover many answers
 * arriving at once, answers waiting while the list's lock is held, and scanning going on after the
 * adapter list shrinks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace G2Finder.Tests
{
    public class EthServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs this class anew for each test, so every test gets its own service, and
        /// Dispose closes that service's adapters afterwards.
        /// </summary>
        private readonly EthService mService = new EthService();

        public void Dispose()
        {
            mService.CloseAdapters();
        }

        [Fact]
        public void UdpAnswerToTheQueryListsTheDevice()
        {
            List<int> listSizes = new List<int>();
            // The handler may run on a thread other than the test's, so the recorded sizes are
            // added and read under a lock on the list.
            mService.OnDeviceListChanged += () => { lock (listSizes) listSizes.Add(mService.DeviceList.Count); };
            IPEndPoint finder = Device.WaitForQuery();
            Device.Answer(finder, "127.0.0.2", Device.G2Answer("00:11:22:33:44:55", "G2 bench", "4.1.2"));

            // Waiting for a recorded size of 1, rather than for the list's count, also checks that
            // the change event fired with one device listed.
            Device.WaitFor(() => { lock (listSizes) return listSizes.Contains(1); });
            DeviceInfo di = Assert.Single(mService.DeviceList);
            Assert.Equal(IPAddress.Parse("127.0.0.2"), di.mIPAddress);
            Assert.Equal("G2 bench", di.mName);
            Assert.Equal("4.1.2", di.mVersion);
            Assert.Equal("00:11:22:33:44:55", di.mMacAddress);
            // The device's adapter is the one whose local address sent the query.
            Assert.Equal(finder.Address, di.mAdapterInfo.mAdapterIPAddress);
        }

        [Fact]
        public void VisionBoxConnectingByTcpIsListed()
        {
            IPEndPoint finder = Device.WaitForQuery();
            // The Vision answer splits the MAC into Hi and Lo parts and the version into
            // ServerType and BoxVersion. The expected entry joins them: "0A0B0C" and "0D0E0F" give
            // "0A0B0C0D0E0F", and "Vision" and "2.0" give "Vision 2.0".
            Device.Connect(finder, "127.0.0.3", "<ServerInfo><EthernetCard><MacAddressHi>0A0B0C</MacAddressHi>"
                + "<MacAddressLo>0D0E0F</MacAddressLo></EthernetCard><FriendlyName>Vision box</FriendlyName>"
                + "<ServerType>Vision</ServerType><BoxVersion>2.0</BoxVersion></ServerInfo>");

            Device.WaitFor(() => mService.DeviceList.Count == 1);
            DeviceInfo di = mService.DeviceList[0];
            Assert.Equal(IPAddress.Parse("127.0.0.3"), di.mIPAddress);
            Assert.Equal("0A0B0C0D0E0F", di.mMacAddress);
            Assert.Equal("Vision box", di.mName);
            Assert.Equal("Vision 2.0", di.mVersion);
        }

        [Fact]
        public void OneEntryPerMacAddressAndMalformedAnswersAddNothing()
        {
            IPEndPoint finder = Device.WaitForQuery();
            Device.Answer(finder, "127.0.0.2", Device.G2Answer("M1", "bench", "1.0"));
            Device.WaitFor(() => mService.DeviceList.Count == 1);

            // A repeat of M1 from the same address, an answer without MacAddress and one whose
            // ServerType element is left open all come before M2. The list then holds exactly M1
            // and M2, so none of the three added an entry.
            Device.Answer(finder, "127.0.0.2", Device.G2Answer("M1", "bench", "1.0"));
            Device.Answer(finder, "127.0.0.4", "<ServerInfo><ServerType FriendlyName=\"no mac\" ProductVersion=\"1\"/></ServerInfo>");
            Device.Answer(finder, "127.0.0.4", "<ServerInfo><ServerType MacAddress=\"M9\"></ServerInfo>");
            Device.Answer(finder, "127.0.0.5", Device.G2Answer("M2", "second", "2.0"));
            Device.WaitFor(() => mService.DeviceList.Any(d => d.mMacAddress == "M2"));
            Assert.Equal(new[] { "M1", "M2" }, mService.DeviceList.Select(d => d.mMacAddress));

            Device.Answer(finder, "127.0.0.6", Device.G2Answer("M1", "moved", "1.1"));
            Device.WaitFor(() => mService.DeviceList[0].mIPAddress.Equals(IPAddress.Parse("127.0.0.6")));
            Assert.Equal(2, mService.DeviceList.Count);
            Assert.Equal("moved", mService.DeviceList[0].mName);
            Assert.Equal("1.1", mService.DeviceList[0].mVersion);
        }

        [Fact]
        public void AnswersArrivingTogetherAreEachListedFromTheirOwnAddress()
        {
            IPEndPoint finder = null;
            for (int cycle = 0; cycle < 3; cycle++) // several scan cycles pass before the answers come
                finder = Device.WaitForQuery();
            for (int i = 10; i < 210; i++)
                Device.Answer(finder, "127.0.0." + i, Device.G2Answer("M" + i, "bench " + i, "1.0"));

            Device.WaitFor(() => mService.DeviceList.Count == 200);
            foreach (DeviceInfo di in mService.DeviceList)
                Assert.Equal("127.0.0." + di.mMacAddress.Substring(1), di.mIPAddress.ToString());
        }

        [Fact]
        public void AnswersWaitWhileTheListIsReadUnderItsLock()
        {
            IPEndPoint finder = Device.WaitForQuery();
            // While the test holds the list's lock, neither the UDP answer nor the TCP one may be
            // added, so the list is still empty after 300 ms. Once the lock is released, both
            // appear, even the TCP answer without a Lo part, ServerType or BoxVersion.
            lock (mService.DeviceList)
            {
                Device.Answer(finder, "127.0.0.2", Device.G2Answer("M1", "bench", "1.0"));
                Device.Connect(finder, "127.0.0.3", "<ServerInfo><EthernetCard><MacAddressHi>M2</MacAddressHi>"
                    + "</EthernetCard><FriendlyName>Vision box</FriendlyName></ServerInfo>");
                Thread.Sleep(300);
                Assert.Empty(mService.DeviceList);
            }
            Device.WaitFor(() => mService.DeviceList.Count == 2);
        }

        [Fact]
        public void ScanningGoesOnWhenARefreshFindsFewerAdapters()
        {
            Device.WaitForQuery();
            AdapterInfo gone = new AdapterInfo();
            gone.mAdapterIPAddress = IPAddress.Parse("127.0.0.9");
            gone.mAdapterIPBroadcast = IPAddress.Broadcast;
            mService.AdapterList.Add(gone);
            while (!Device.WaitForQuery().Address.Equals(IPAddress.Loopback)) // until the first of two adapters is scanned
            {
            }
            Thread.Sleep(100);

            // The refresh comes while a cycle is still working through the two adapters. The last
            // WaitForQuery throws after 5 s if scanning has stopped.
            mService.Scan(true); // finds the one adapter this machine has
            Device.WaitForQuery();
        }
    }
}
