namespace G2Finder
{
	partial class MainForm
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.mDeviceView = new System.Windows.Forms.ListView();
			this.mHeaderIPAddress = new System.Windows.Forms.ColumnHeader();
			this.mHeaderName = new System.Windows.Forms.ColumnHeader();
			this.mHeaderVersion = new System.Windows.Forms.ColumnHeader();
			this.mAdapterName = new System.Windows.Forms.ColumnHeader();
			this.mAdapterIP = new System.Windows.Forms.ColumnHeader();
			this.mOK = new System.Windows.Forms.Button();
			this.mCancel = new System.Windows.Forms.Button();
			this.mScan = new System.Windows.Forms.Button();
			this.mUpdateT = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// mDeviceView
			// 
			this.mDeviceView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.mDeviceView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.mHeaderIPAddress,
				this.mHeaderName,
				this.mHeaderVersion,
				this.mAdapterName,
				this.mAdapterIP});
			this.mDeviceView.FullRowSelect = true;
			this.mDeviceView.HideSelection = false;
			this.mDeviceView.Location = new System.Drawing.Point(12, 12);
			this.mDeviceView.MultiSelect = false;
			this.mDeviceView.Name = "mDeviceView";
			this.mDeviceView.Size = new System.Drawing.Size(613, 122);
			this.mDeviceView.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.mDeviceView.TabIndex = 2;
			this.mDeviceView.UseCompatibleStateImageBehavior = false;
			this.mDeviceView.View = System.Windows.Forms.View.Details;
			this.mDeviceView.DoubleClick += new System.EventHandler(this.mDeviceView_DoubleClick);
			this.mDeviceView.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.mDeviceView_ItemSelectionChanged);
			// 
			// mHeaderIPAddress
			// 
			this.mHeaderIPAddress.Text = "IP Address";
			this.mHeaderIPAddress.Width = 110;
			// 
			// mHeaderName
			// 
			this.mHeaderName.Text = "Name";
			this.mHeaderName.Width = 150;
			// 
			// mHeaderVersion
			// 
			this.mHeaderVersion.Text = "Version";
			this.mHeaderVersion.Width = 176;
			// 
			// mAdapterName
			// 
			this.mAdapterName.Text = "Adapter";
			// 
			// mAdapterIP
			// 
			this.mAdapterIP.Text = "Adapter IP";
			this.mAdapterIP.Width = 110;
			// 
			// mOK
			// 
			this.mOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.mOK.Location = new System.Drawing.Point(455, 140);
			this.mOK.Name = "mOK";
			this.mOK.Size = new System.Drawing.Size(82, 23);
			this.mOK.TabIndex = 3;
			this.mOK.Text = "OK";
			this.mOK.UseVisualStyleBackColor = true;
			this.mOK.Click += new System.EventHandler(this.mOk_Click);
			// 
			// mCancel
			// 
			this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mCancel.Location = new System.Drawing.Point(543, 140);
			this.mCancel.Name = "mCancel";
			this.mCancel.Size = new System.Drawing.Size(82, 23);
			this.mCancel.TabIndex = 4;
			this.mCancel.Text = "Cancel";
			this.mCancel.UseVisualStyleBackColor = true;
			this.mCancel.Click += new System.EventHandler(this.mCancel_Click);
			// 
			// mScan
			// 
			this.mScan.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mScan.Location = new System.Drawing.Point(12, 140);
			this.mScan.Name = "mScan";
			this.mScan.Size = new System.Drawing.Size(82, 23);
			this.mScan.TabIndex = 6;
			this.mScan.Text = "Refresh";
			this.mScan.UseVisualStyleBackColor = true;
			this.mScan.Click += new System.EventHandler(this.mScan_Click);
			// 
			// mUpdateT
			// 
			this.mUpdateT.Tick += new System.EventHandler(this.mUpdateT_Tick);
			// 
			// MainForm
			// 
			this.AcceptButton = this.mOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.mCancel;
			this.ClientSize = new System.Drawing.Size(636, 174);
			this.Controls.Add(this.mScan);
			this.Controls.Add(this.mCancel);
			this.Controls.Add(this.mOK);
			this.Controls.Add(this.mDeviceView);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(290, 142);
			this.Name = "MainForm";
			this.ShowIcon = false;
			this.Text = "OptoLyzer G2 Interfaces";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_Close);
			this.ResumeLayout(false);
		}

		private System.Windows.Forms.ListView mDeviceView;
		private System.Windows.Forms.ColumnHeader mHeaderName;
		private System.Windows.Forms.ColumnHeader mHeaderIPAddress;
		private System.Windows.Forms.Button mOK;
		private System.Windows.Forms.Button mCancel;
		private System.Windows.Forms.Button mScan;
		private System.Windows.Forms.Timer mUpdateT;
		private System.Windows.Forms.ColumnHeader mAdapterName;
		private System.Windows.Forms.ColumnHeader mAdapterIP;
		private System.Windows.Forms.ColumnHeader mHeaderVersion;
	}
}
