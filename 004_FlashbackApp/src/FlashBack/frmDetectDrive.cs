using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using FlashBack.My;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace FlashBack
{
	[DesignerGenerated()]
	public class frmDetectDrive : System.Windows.Forms.Form
	{
		
		//Form overrides dispose to clean up the component list.
		[DebuggerNonUserCode()]
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		//Required by the Windows Form Designer
		private System.ComponentModel.IContainer components;
		
		//NOTE: The following procedure is required by the Windows Form Designer
		//It can be modified using the Windows Form Designer.  
		//Do not modify it using the code editor.
		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDetectDrive));
			this.tmrWait = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			//
			//tmrWait
			//
			this.tmrWait.Interval = 1000;
			//
			//frmDetectDrive
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(0, 0);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = (System.Drawing.Icon) resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "FLASH BACK";
			this.Name = "frmDetectDrive";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Setting tmrWait moves the Tick handler from the old timer to the new one, so
		/// tmrWait_Tick stays wired to whichever timer is current.
		/// </summary>
		private System.Windows.Forms.Timer _tmrWait;
        internal virtual System.Windows.Forms.Timer tmrWait
        {
			[System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _tmrWait;
            }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			[System.Diagnostics.DebuggerNonUserCode()]
            set
            {
                if (_tmrWait != null)
                {
                    _tmrWait.Tick -= tmrWait_Tick;
                }
                _tmrWait = value;
                if (_tmrWait != null)
                {
                    _tmrWait.Tick += tmrWait_Tick;
                }
            }
        }
		
		private int MessageID = 0;
		private bool USBDisconnect;
		
		[DllImport("User32.Dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern int RegisterWindowMessage([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpString);
		
		public frmDetectDrive()
		{
			InitializeComponent();
			string autoPlayMessage = Convert.ToString("QueryCancelAutoPlay");
			// Every process that registers the same string gets the same message ID, so this is
			// the ID the shell uses when it asks whether to cancel AutoPlay.
			MessageID = RegisterWindowMessage(ref autoPlayMessage);
			RegisterHidNotification();
		}
		
		public void RegisterHidNotification()
		{
			Win32.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new Win32.DEV_BROADCAST_DEVICEINTERFACE();
			// dbcc_size must hold the marshalled size of the filter structure.
			int size = Marshal.SizeOf(devBroadcastDeviceInterface);
			devBroadcastDeviceInterface.dbcc_size = size;
			devBroadcastDeviceInterface.dbcc_devicetype = (int) Win32.DBT_DEVTYP_DEVICEINTERFACE;
			devBroadcastDeviceInterface.dbcc_reserved = 0;
			devBroadcastDeviceInterface.dbcc_classguid = Win32.GUID_IO_MEDIA_ARRIVAL;
			System.IntPtr deviceBroadcastInterface = Marshal.AllocHGlobal(size);
			Marshal.StructureToPtr(devBroadcastDeviceInterface, deviceBroadcastInterface, true);
			System.IntPtr devNotificationHandle = Win32.RegisterDeviceNotification(Handle, deviceBroadcastInterface, (int) Win32.DEVICE_NOTIFY_WINDOW_HANDLE);
			// Read the Device Broadcast back into devBroadcastDeviceInterface
			Marshal.PtrToStructure(deviceBroadcastInterface, devBroadcastDeviceInterface);
			// A zero handle means registration failed and no arrival messages will come; the raw
			// error code is shown.
			if ((int) devNotificationHandle == 0) {
				MessageBox.Show((Win32.GetLastError()).ToString());
			}
		}
		
		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			// Answering 1 to QueryCancelAutoPlay cancels AutoPlay. base.WndProc is skipped so the
			// result is not overwritten.
			if (m.Msg == MessageID) {
				m.Result = new System.IntPtr(1);
			} else {
				if (m.Msg == Win32.WM_DEVICECHANGE) {
					OnDeviceChange(m);
				}
				base.WndProc(ref m);
			}
		}
		
		private void OnDeviceChange(System.Windows.Forms.Message msg)
		{
			// WParam carries the event type, and LParam points to the broadcast structure.
			switch (msg.WParam.ToInt32()) {
				case (int) Win32.DBT_DEVICEARRIVAL:
					Win32.DEV_BROADCAST_HDR hdr = new Win32.DEV_BROADCAST_HDR();
					Win32.DEV_BROADCAST_DEVICEINTERFACE1 devicedata = new Win32.DEV_BROADCAST_DEVICEINTERFACE1();
					Marshal.PtrToStructure(msg.LParam, hdr);
					// Only device-interface broadcasts have the name layout read below. Other
					// device types are ignored.
					if (hdr.dbcc_devicetype == Win32.DBT_DEVTYP_DEVICEINTERFACE) {
						// 28 bytes of header come before the name: three ints (12) plus the
						// 16-byte GUID. The rest is UTF-16, 2 bytes per char. For example,
						// dbcc_size 128 gives (128 - 28) / 2 = 50 chars.
						int datasize = checked((int) Math.Round((double) (hdr.dbcc_size - 28) / 2));
						devicedata.dbcc_name = new char[checked(datasize + 1)];
						Marshal.PtrToStructure(msg.LParam, devicedata);
						string temp = new string(devicedata.dbcc_name, 0, datasize);
						// InStr is 1-based and returns 0 when there is no match, so any device
						// path containing "USB" counts.
						if (Strings.InStr(temp, "USB") != 0) {
							My.MyProject.Forms.frmWizard.lblDriveWarn.Text = "";
							// The drive warning is cleared for every USB arrival, but backup work
							// starts only while flashActive is set.
							if (ModFlashBack.flashActive) {
								ModFlashBack.TrialUses(-1);
								My.MyProject.Forms.frmMain.isDemo();
								ClearTempPath();
								ModFlashBack.backupInProgress = true;
								My.MyProject.Forms.frmData.lstFiles.Items.Add("Initializing...");
								My.MyProject.Forms.frmData.Show();
								// The backup runs one timer interval (1000 ms) later, outside this
								// message handler.
								tmrWait.Enabled = true;
							}
						}
					}
					break;
				// Removal is handled for any device, with no USB check.
				case (int) Win32.DBT_DEVICEREMOVECOMPLETE:
					My.MyProject.Forms.frmData.lstFiles.Items.Clear();
					My.MyProject.Forms.frmData.Hide();
					My.MyProject.Forms.frmMain.checkForINI(true);
					My.MyProject.Forms.frmMain.NotifyIcon1.ShowBalloonTip(500, "FLASH-BACK (R)", "Drive Removed", ToolTipIcon.Info);
					My.MyProject.Forms.frmWizard.lblDriveWarn.Text = "USB drive must be inserted!";
					break;
			}
		}

		private void tmrWait_Tick(object sender, System.EventArgs e)
		{
			// Disabled first so each arrival runs at most one backup.
			tmrWait.Enabled = false;
			// usbPath is joined directly to "fb.ini", so the setting must end with a path
			// separator.
			string usbPath = Strings.Trim(ModFlashBack.GetSetting("usbpath", false));
			if (standard.FileExists(usbPath + "fb.ini"))
			{
				CopyOverINI();
				My.MyProject.Forms.frmData.dataOnUSB = true;
			}
			else
			{
				My.MyProject.Forms.frmData.dataOnUSB = false;
			}
			MakeBackup("Manual USB Auto-Insert Backup");
		}

		private void CopyOverINI()
		{

			try
			{
                // The drive's fb.ini overwrites fb.dbf in the application folder.
                System.IO.File.Copy(Strings.Trim(ModFlashBack.GetSetting("usbpath", false)) + "fb.ini", standard.AppPath() + "\\fb.dbf", true);
			}
			catch (Exception ex)
			{
				Interaction.MsgBox("FILE COPY ERROR \r\n" + ex.ToString(), MsgBoxStyle.OkOnly);
			}
		}
		
		/// <summary>
		/// Returns true only when RemoteBackup reports an error. The restore path always returns
		/// false.
		/// </summary>
		private bool MakeBackup(string logText = "Auto-Backup")
		{
			//show the wait cursor while working
			Cursor = Cursors.WaitCursor;

			bool skippederror = default;

			//Restore takes priority
			if (Conversions.ToBoolean(ModFlashBack.GetSetting("restore", false))) {
				My.MyProject.Forms.frmMain.NotifyIcon1.ShowBalloonTip(1000, "FLASH-BACK (R)", "Drive Detected, Restoring Files...", ToolTipIcon.Info);
				My.MyProject.Forms.frmData.Restore();
				My.MyProject.Forms.frmMain.NotifyIcon1.ShowBalloonTip(1000, "FLASH-BACK (R)", "Restore Complete!", ToolTipIcon.Info);
			} else {
				My.MyProject.Forms.frmMain.NotifyIcon1.ShowBalloonTip(1000, "FLASH-BACK (R)", "Drive Detected, Backing up...", ToolTipIcon.Info);
				skippederror = My.MyProject.Forms.frmData.RemoteBackup();
				if (!skippederror) {
					My.MyProject.Forms.frmMain.NotifyIcon1.ShowBalloonTip(1000, "FLASH-BACK (R)", "Backup Complete!", ToolTipIcon.Info);
				}
                else if (!ModFlashBack.SkipError)
                {
					My.MyProject.Forms.frmMain.NotifyIcon1.ShowBalloonTip(1000, "FLASH-BACK (R)", "Backup Failed!", ToolTipIcon.Info);
				}
				My.MyProject.Forms.frmData.Refresh();
			}
			
			//restore the normal cursor
			Cursor = Cursors.Default;
			return skippederror;
		}
		
		private void ClearTempPath()
		{
			string tempPath = standard.AppPath() + "\\backup";
			if (Directory.Exists(tempPath)) {
				try {
                    // The wildcard deletes files only, not subfolders. Errors are swallowed,
                    // including the one Kill raises when no file matches.
                    FileSystem.Kill(tempPath + "\\*.*");
				} catch (Exception) {
				}
			}
		}
		
		public class Win32
		{
			/// <summary>
			/// The WM_DEVICECHANGE message is sent for a variety of reasons, some are listed here for completeness.
			/// </summary>
			public const long WM_DEVICECHANGE = 537;
			/// <summary>
			/// A device has been inserted and is now available.
			/// </summary>
			public const long DBT_DEVICEARRIVAL = 32768;
			/// <summary>
			/// A device or piece of media has been removed
			/// </summary>
			public const long DBT_DEVICEREMOVECOMPLETE = 32772;
			/// <summary>
			/// The type of device is a class of devices.
			/// </summary>
			public const long DBT_DEVTYP_DEVICEINTERFACE = 5;
			/// <summary>
			/// The type of device is a media event.
			/// </summary>
			public static Guid GUID_IO_MEDIA_ARRIVAL = new Guid("8A36943C-46D6-11D6-8207-00902768E1AD");
			
			[DllImport("user32.DLL", SetLastError = true)]
			public static extern System.IntPtr RegisterDeviceNotification(System.IntPtr IntPtr, System.IntPtr NotificationFilter, int Flags);
			
			// Window handle.
			public const long DEVICE_NOTIFY_WINDOW_HANDLE = 0;
			
			// Service handle.
			public const long DEVICE_NOTIFY_SERVICE_HANDLE = 1;
			
			/// <summary>
			/// Device structure for a device interface.
			/// </summary>
			/// <remarks>
			/// This is the unmanaged c version of the device structure. 
			/// Managed or unmanaged versions can be used by the RegisterDeviceNotification API.
			/// </remarks>
			[StructLayout(LayoutKind.Sequential)]
			public class DEV_BROADCAST_DEVICEINTERFACE
			{
				// Structure size in bytes.
				public int dbcc_size;
				
				// DBT_DEVTYP_DEVICEINTERFACE
				public int dbcc_devicetype;
				
				// Set to 0.
				public int dbcc_reserved;
				
				// The GUID for the interface device class.
				public System.Guid dbcc_classguid;
				
				// The start of a null-terminated string that specifies the name of the device.
				public short dbcc_name;
				
				
			}
			
			/// <summary>
			/// The GUID is laid out as 16 raw bytes, so dbcc_name starts at offset 28, which the
			/// size calculation above relies on.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
			public class DEV_BROADCAST_DEVICEINTERFACE1
			{
				// Size of the structure.
				public int dbcc_size;
				
				// DBT_DEVTYP_DEVICEINTERFACE
				public int dbcc_devicetype;
				
				// Set to 0.
				public int dbcc_reserved;
				
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType=UnmanagedType.U1)]
				public byte[] dbcc_classguid;
				// The start of a null-terminated string that specifies the name of the device.
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
				public char[] dbcc_name;
				
				
			}
			
			// Generic status structure strips off the dbcc_name buffer so API's can look at size & type independent of payload.
			[StructLayout(LayoutKind.Sequential)]
			public class DEV_BROADCAST_HDR
			{
				// Size of structure.
				public int dbcc_size;
				
				// Type of device.
				public int dbcc_devicetype;
				
				// Set to 0.
				public int dbcc_reserved;
				
				
			}

            [DllImport("kernel32.DLL", EntryPoint = "GetLastError")]
            public static extern int GetLastError();
		}

	}
	
}
