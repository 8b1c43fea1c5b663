/*
 * A dialog lists the devices EthService finds and ends the process with the selected device's IPv4
 * address packed into the exit code. EthService notifications only set mbNewList, possibly from
 * worker threads. A 200 ms WinForms timer on the UI thread sees the flag and rebuilds the list
 * view from DeviceList under its lock. The service is created in Load, and its adapters are closed
 * in FormClosing.
 */
using System;
using System.Windows.Forms;

namespace G2Finder
{
	public partial class MainForm : Form	
	{
		private EthService mEthService;
        /// <summary>
        /// Set by the change handler and read and cleared by the UI timer, so several changes
        /// between ticks cause one redraw.
        /// </summary>
        private bool mbNewList;

		public MainForm()
		{
			InitializeComponent();

            mUpdateT.Interval = 200;
            mUpdateT.Start();
		}

		private void MainForm_Load(object sender, EventArgs e)
		{
			mEthService = new EthService();
			mEthService.OnDeviceListChanged += new ChangedValueHandler(mEthService_OnDeviceListChanged);
		}

		private void MainForm_Close(object sender, FormClosingEventArgs e)
		{
			mEthService.OnDeviceListChanged -= new ChangedValueHandler(mEthService_OnDeviceListChanged);
			mEthService.CloseAdapters();
			mEthService = null;
		}
		
		private void mOk_Click(object sender, EventArgs e)
		{
            // The exit code stays 0 when nothing is selected, no device matches, or the address is
            // not IPv4.
            int IPValue = 0;
            ListView.SelectedListViewItemCollection slvItems = mDeviceView.SelectedItems;
            if (slvItems.Count == 1)
            {
                DeviceInfo selectedDevice = null;
                lock (mEthService.DeviceList)
                foreach (DeviceInfo di in mEthService.DeviceList)
                {
                    // The row is matched to a device by the IP text in its first column.
                    if (di.mIPAddress.ToString().Equals(slvItems[0].Text))
                    {
                        selectedDevice = di;
                        break;
                    }
                }
                if (selectedDevice != null)
                {
                    byte[] IPBytes = selectedDevice.mIPAddress.GetAddressBytes();
                    if (IPBytes.Length == 4)
                    {
                        IPValue = (IPBytes[0] << 24) | (IPBytes[1] << 16) | (IPBytes[2] << 8) | IPBytes[3];
                    }
                }
            }
			System.Environment.ExitCode = IPValue;
			Close();
		}

		private void mCancel_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void mScan_Click(object sender, EventArgs e)
		{
			mEthService.Scan(true);
		}

     	private void mEthService_OnDeviceListChanged()
		{
            mbNewList = true;
		}

        private void mUpdateT_Tick(object sender, EventArgs e)
        {
            if (!mbNewList)
                return;

            mbNewList = false;

            // Rebuilds every row; the Ascending sorting set in the designer orders them by IP
            // text.
            mDeviceView.Items.Clear();
            lock (mEthService.DeviceList)
            foreach (DeviceInfo di in mEthService.DeviceList)
            {
                ListViewItem lvi = new ListViewItem(di.mIPAddress.ToString(), 0);
                lvi.SubItems.Add(di.mName);
                lvi.SubItems.Add(di.mVersion);
                lvi.SubItems.Add(di.mAdapterInfo.mAdapterNo.ToString());
                lvi.SubItems.Add(di.mAdapterInfo.mAdapterIPAddress.ToString());
                mDeviceView.Items.Add(lvi);
            }
        }

        private void mDeviceView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {

        }

        private void mDeviceView_DoubleClick(object sender, EventArgs e)
        {
            // A double-click on a row acts like pressing OK.
            mOk_Click(sender, e);
        }
	}
}
