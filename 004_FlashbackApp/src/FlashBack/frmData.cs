using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace FlashBack
{
	/// <summary>
	/// The backup window, shown while a drive's backup or restore runs, with its log in lstFiles.
	/// It does the copying. The drive's instructions (its fb.ini, copied over fb.dbf in the program's
	/// folder) name what to back up: a list row per file or folder, or a path row for one folder,
	/// each with its subfolders and compress flags. Each backup goes to the drive as
	/// FlashBack\yyyyMMdd-HHmmss\ (or FlashBack\yyyyMMdd-HHmmss.zip when compressed), every file
	/// under its full path without the colon (C:\Docs\a.txt as C\Docs\a.txt); the oldest go once
	/// there are more than backmax. A restore copies the newest back to where the instructions say.
	/// </summary>
	[DesignerGenerated()]
	public class frmData : System.Windows.Forms.Form
	{
		internal virtual ListBox lstFiles { get; set; }

		/// <summary>
		/// True when the drive that arrived holds backup instructions (fb.ini).
		/// </summary>
		public bool dataOnUSB;

		private bool bError;

		public frmData()
		{
			InitializeComponent();
		}

		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.lstFiles = new ListBox();
			this.SuspendLayout();
			this.lstFiles.Dock = DockStyle.Fill;
			this.lstFiles.HorizontalScrollbar = true;
			this.lstFiles.IntegralHeight = false;
			this.lstFiles.Name = "lstFiles";
			this.ClientSize = new Size(420, 200);
			this.Controls.Add(this.lstFiles);
			this.Font = new Font("Verdana", 8.25f);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Name = "frmData";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "FLASH BACK";
			this.TopMost = true;
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Backs up what the drive's instructions name. True when something was left out; a drive
		/// without instructions is no failure to report (SkipError).
		/// </summary>
		public bool RemoteBackup()
		{
			bError = false;
			ModFlashBack.SkipError = !dataOnUSB;
			DataRowCollection rows = ReadInstructions();
			if (rows == null)
			{
				return true;
			}
			List<string> files = new List<string>();
			bool bCompress = false;
			foreach (DataRow row in rows)
			{
				bCompress = Conversions.ToBoolean(row["compress"]);
				string sPath = LocalPath(EntryPath(row));
				if (File.Exists(sPath))
				{
					files.Add(sPath);
				}
				else if (Directory.Exists(sPath))
				{
					files.AddRange(Directory.GetFiles(sPath, "*", Conversions.ToBoolean(row["subfolders"]) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
				}
				else
				{
					Failed("Not found: " + sPath, null);
				}
			}

			string sRoot = BackupRoot();
			string sStamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
			Directory.CreateDirectory(sRoot);
			Log("Backing up " + files.Count + " file(s) to " + Path.Combine(sRoot, sStamp) + Interaction.IIf(bCompress, ".zip", ""));
			if (bCompress)
			{
				// The archive is made in the program's backup folder, then copied to the drive.
				string sZip = LocalPath(standard.AppPath() + "\\backup\\" + sStamp + ".zip");
				Directory.CreateDirectory(Path.GetDirectoryName(sZip));
				File.Delete(sZip);
				using (ZipArchive archive = ZipFile.Open(sZip, ZipArchiveMode.Create))
				{
					foreach (string sFile in files)
					{
						try
						{
							archive.CreateEntryFromFile(sFile, Mirror(sFile).Replace('\\', '/'));
							Log(sFile);
						}
						catch (Exception ex)
						{
							Failed("Cannot back up " + sFile, ex);
						}
					}
				}
				File.Copy(sZip, Path.Combine(sRoot, sStamp + ".zip"), true);
			}
			else
			{
				foreach (string sFile in files)
				{
					CopyFile(sFile, Path.Combine(Path.Combine(sRoot, sStamp), Mirror(sFile)));
				}
			}

			int iMax = (int)Conversion.Val(ModFlashBack.GetSetting("backmax", false));
			List<string> backups = Backups(sRoot);
			for (int i = 0; iMax > 0 && i < backups.Count - iMax; i++)
			{
				Log("Removing old backup " + backups[i]);
				if (Directory.Exists(backups[i]))
				{
					Directory.Delete(backups[i], true);
				}
				else
				{
					File.Delete(backups[i]);
				}
			}
			Log(Conversions.ToString(Interaction.IIf(bError, "Backup finished with errors.", "Backup Complete!")));
			ModFlashBack.backupInProgress = false;
			return bError;
		}

		/// <summary>
		/// Copies the files of the newest backup on the drive back to where the instructions say.
		/// </summary>
		public void Restore()
		{
			bError = false;
			DataRowCollection rows = ReadInstructions();
			if (rows == null)
			{
				return;
			}
			List<string> backups = Backups(BackupRoot());
			if (backups.Count == 0)
			{
				Log("No backup on the drive.");
				ModFlashBack.backupInProgress = false;
				return;
			}
			string sFrom = backups[backups.Count - 1];
			Log("Restoring from " + sFrom);
			if (File.Exists(sFrom))
			{
				// A compressed backup is unpacked into the program's backup folder first.
				string sZip = sFrom;
				sFrom = LocalPath(standard.AppPath() + "\\backup\\" + Path.GetFileNameWithoutExtension(sZip));
				if (Directory.Exists(sFrom))
				{
					Directory.Delete(sFrom, true);
				}
				ZipFile.ExtractToDirectory(sZip, sFrom);
			}
			foreach (DataRow row in rows)
			{
				string sPath = LocalPath(EntryPath(row));
				string sSaved = Path.Combine(sFrom, Mirror(sPath));
				if (File.Exists(sSaved))
				{
					CopyFile(sSaved, sPath);
				}
				else if (Directory.Exists(sSaved))
				{
					foreach (string sFile in Directory.GetFiles(sSaved, "*", Conversions.ToBoolean(row["subfolders"]) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
					{
						CopyFile(sFile, sPath + sFile.Substring(sSaved.Length));
					}
				}
				else
				{
					Failed("Not in the backup: " + sPath, null);
				}
			}
			Log(Conversions.ToString(Interaction.IIf(bError, "Restore finished with errors.", "Restore Complete!")));
			ModFlashBack.backupInProgress = false;
		}

		/// <summary>
		/// The rows of the drive's instructions, or Nothing when the drive has none. Once read, the
		/// copy in fb.dbf is emptied: fb.dbf is again the empty template that Save To USB copies.
		/// </summary>
		private DataRowCollection ReadInstructions()
		{
			if (!dataOnUSB)
			{
				Log("No FlashBack instructions on this drive.");
				ModFlashBack.backupInProgress = false;
				return null;
			}
			DataSet DS = new DataSet();
			string SQL = "select * from " + ModFoxAdo.TableLoc(standard.AppPath(), "fb.dbf");
			ModFoxAdo.SetFoxDataSet(SQL, ref DS, ref ModFlashBack.CN);
			SQL = "delete from " + ModFoxAdo.TableLoc(standard.AppPath(), "fb.dbf");
			ModFoxAdo.ExecuteCommand(SQL, ref ModFlashBack.CN);
			return DS.Tables[0].Rows;
		}

		// One path is split over file1, file2 and file3; a folder ends with "\".
		private static string EntryPath(DataRow row)
		{
			string sPath = Strings.Trim(Conversions.ToString(row["file1"]) + Conversions.ToString(row["file2"]) + Conversions.ToString(row["file3"]));
			return ModFlashBack.isDir(sPath) ? Strings.Mid(sPath, 1, Strings.Len(sPath) - 1) : sPath;
		}

		private static string BackupRoot()
		{
			return LocalPath(Strings.Trim(ModFlashBack.GetSetting("usbpath", false)) + "FlashBack");
		}

		// The backups on the drive, oldest first.
		private static List<string> Backups(string sRoot)
		{
			List<string> backups = new List<string>();
			if (Directory.Exists(sRoot))
			{
				backups.AddRange(Directory.GetDirectories(sRoot));
				backups.AddRange(Directory.GetFiles(sRoot, "*.zip"));
			}
			backups.Sort(StringComparer.Ordinal);
			return backups;
		}

		// A Windows path (E:\FlashBack) where the separator is '/'.
		private static string LocalPath(string sPath)
		{
			return sPath.Replace('\\', Path.DirectorySeparatorChar);
		}

		// Where a file goes inside a backup: its full path without the drive's colon.
		private static string Mirror(string sPath)
		{
			return sPath.Replace(":", "").TrimStart('\\', '/');
		}

		private void CopyFile(string sFrom, string sTo)
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(sTo));
				File.Copy(sFrom, sTo, true);
				Log(sFrom);
			}
			catch (Exception ex)
			{
				Failed("Cannot copy " + sFrom, ex);
			}
		}

		private void Failed(string sText, Exception ex)
		{
			bError = true;
			Log(sText + (ex == null ? "" : ": " + ex.Message));
		}

		private void Log(string sText)
		{
			lstFiles.Items.Add(sText);
			lstFiles.TopIndex = lstFiles.Items.Count - 1;
			lstFiles.Refresh();
		}
	}
}
