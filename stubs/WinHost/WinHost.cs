// STAND-IN for FlashBack's Windows host: drive letters and the USB drive arriving and leaving.
// - A drive letter maps to a folder through the setting FLASHBACK_DRIVE_<letter> (an environment
//   variable, e.g. FLASHBACK_DRIVE_E=/media/me/STICK). The letter becomes a link named "E:" in a
//   folder of this process's own, which is made the working directory, so that a drive path such as
//   E:\fb.ini (E:/fb.ini under MONO_IOMAP=all) is a real file in the mapped folder.
// - The drive is in while its folder exists. Once a second the mapped folders are looked at; when
//   one appears or goes, the window that called RegisterDeviceNotification (user32.c) gets the
//   WM_DEVICECHANGE message Windows would send: DBT_DEVICEARRIVAL or DBT_DEVICEREMOVECOMPLETE with a
//   device-interface broadcast whose name is that of a USB disk.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FlashBack
{
	public static class WinHost
	{
		private const int WM_DEVICECHANGE = 537;
		private const int DBT_DEVICEARRIVAL = 0x8000;
		private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
		private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
		// A broadcast holds a 28-byte header and, as the reader takes it, 128 UTF-16 name chars.
		private const int BroadcastSize = 28 + 2 * 128;

		private static readonly string drives = Path.Combine(Path.GetTempPath(), "flashback-drives-" + Process.GetCurrentProcess().Id);
		private static readonly Dictionary<string, bool> driveIn = new Dictionary<string, bool>();
		private static Timer watch;

		[DllImport("user32.dll")]
		private static extern IntPtr DeviceNotificationWindow(byte[] classGuid);

		[DllImport("libc", SetLastError = true)]
		private static extern int symlink(string target, string linkPath);

		[DllImport("libc", SetLastError = true)]
		private static extern int unlink(string path);

		/// <summary>
		/// Maps the drive letters the settings name and starts watching their folders.
		/// </summary>
		public static void Start()
		{
			for (char letter = 'A'; letter <= 'Z'; letter++)
			{
				string folder = Environment.GetEnvironmentVariable("FLASHBACK_DRIVE_" + letter);
				if (!string.IsNullOrEmpty(folder))
				{
					MapDrive(letter.ToString(), folder);
				}
			}
			watch = new Timer();
			watch.Interval = 1000;
			watch.Tick += (sender, e) => Watch();
			watch.Start();
		}

		/// <summary>
		/// Makes drive `letter` (E) the folder `folder`.
		/// </summary>
		public static void MapDrive(string letter, string folder)
		{
			letter = letter.ToUpperInvariant();
			Directory.CreateDirectory(drives);
			string link = Path.Combine(drives, letter + ":");
			unlink(link);
			if (symlink(Path.GetFullPath(folder), link) != 0)
			{
				throw new IOException("Cannot map drive " + letter + ": to " + folder + " (errno " + Marshal.GetLastWin32Error() + ")");
			}
			Environment.CurrentDirectory = drives;
			driveIn[letter] = Directory.Exists(link);
		}

		private static void Watch()
		{
			foreach (string letter in new List<string>(driveIn.Keys))
			{
				bool isIn = Directory.Exists(Path.Combine(drives, letter + ":"));
				if (isIn != driveIn[letter])
				{
					driveIn[letter] = isIn;
					Broadcast(letter, isIn);
				}
			}
		}

		/// <summary>
		/// Sends WM_DEVICECHANGE for drive `letter` arriving (DBT_DEVICEARRIVAL) or gone
		/// (DBT_DEVICEREMOVECOMPLETE) to the window registered for device broadcasts.
		/// </summary>
		public static void Broadcast(string letter, bool arrived)
		{
			byte[] classGuid = new byte[16];
			IntPtr window = DeviceNotificationWindow(classGuid);
			Control target = Control.FromHandle(window);
			if (target == null)
			{
				return;
			}
			string name = "\\\\?\\USBSTOR#Disk&Ven_FlashBack&Prod_Drive_" + letter + "#" + letter + ":#" + new Guid(classGuid).ToString("B");
			IntPtr broadcast = Marshal.AllocHGlobal(BroadcastSize);
			try
			{
				Marshal.Copy(new byte[BroadcastSize], 0, broadcast, BroadcastSize);
				Marshal.WriteInt32(broadcast, 0, 28 + 2 * (name.Length + 1));
				Marshal.WriteInt32(broadcast, 4, DBT_DEVTYP_DEVICEINTERFACE);
				Marshal.Copy(classGuid, 0, broadcast + 12, 16);
				// Mono's marshaller reads the name (a char[] ByValArray under CharSet.Unicode) one byte a
				// char, so it is written that way; the size still counts two bytes a char.
				byte[] chars = System.Text.Encoding.ASCII.GetBytes(name);
				Marshal.Copy(chars, 0, broadcast + 28, chars.Length);
				Message message = Message.Create(window, WM_DEVICECHANGE, new IntPtr(arrived ? DBT_DEVICEARRIVAL : DBT_DEVICEREMOVECOMPLETE), broadcast);
				target.WindowTarget.OnMessage(ref message);
			}
			finally
			{
				Marshal.FreeHGlobal(broadcast);
			}
		}
	}
}
