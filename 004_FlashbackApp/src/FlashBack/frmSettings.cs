/*
 * Options dialog whose three check boxes map to settings columns through their Tag. Load reads
 * each column with GetSetting, and every click writes that box's new state back at once with
 * SetSetting. Close only closes the window, and there is nothing to cancel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace FlashBack
{
	/// <summary>
	/// More Options: start hidden, compress backups and include subfolders, kept in tblsettings
	/// (shide, compress, subfolders).
	/// </summary>
	[DesignerGenerated()]
	public class frmSettings : System.Windows.Forms.Form
	{
		internal virtual CheckBox chkStartHidden { get; set; }
		internal virtual CheckBox chkCompress { get; set; }
		internal virtual CheckBox chkSubFolders { get; set; }
		internal virtual Button cmdClose { get; set; }

		public frmSettings()
		{
			InitializeComponent();
		}

		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.chkStartHidden = new CheckBox();
			this.chkCompress = new CheckBox();
			this.chkSubFolders = new CheckBox();
			this.cmdClose = new Button();
			this.SuspendLayout();
			this.chkStartHidden.Location = new Point(16, 14);
			this.chkStartHidden.Size = new Size(260, 20);
			this.chkStartHidden.Tag = "shide";
			this.chkStartHidden.Text = "Start hidden in the tray";
			this.chkCompress.Location = new Point(16, 40);
			this.chkCompress.Size = new Size(260, 20);
			this.chkCompress.Tag = "compress";
			this.chkCompress.Text = "Compress backups (zip)";
			this.chkSubFolders.Location = new Point(16, 66);
			this.chkSubFolders.Size = new Size(260, 20);
			this.chkSubFolders.Tag = "subfolders";
			this.chkSubFolders.Text = "Include subfolders (Path mode)";
			foreach (CheckBox chkOption in new CheckBox[] { this.chkStartHidden, this.chkCompress, this.chkSubFolders })
			{
				chkOption.Click += chkOption_Click;
			}
			this.cmdClose.Location = new Point(196, 98);
			this.cmdClose.Size = new Size(80, 25);
			this.cmdClose.Text = "&Close";
			this.cmdClose.Click += cmdClose_Click;
			this.ClientSize = new Size(290, 135);
			this.Controls.AddRange(new Control[] { this.chkStartHidden, this.chkCompress, this.chkSubFolders, this.cmdClose });
			this.Font = new Font("Verdana", 8.25f);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmSettings";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "More Options";
			this.Load += frmSettings_Load;
			this.ResumeLayout(false);
		}

		private void frmSettings_Load(object sender, EventArgs e)
		{
			// Setting Checked from code raises CheckedChanged but not Click, so loading the boxes
			// writes nothing back.
			chkStartHidden.Checked = Conversions.ToBoolean(ModFlashBack.GetSetting("shide", false));
			chkCompress.Checked = Conversions.ToBoolean(ModFlashBack.GetSetting("compress", false));
			chkSubFolders.Checked = Conversions.ToBoolean(ModFlashBack.GetSetting("subfolders", false));
		}

		// Each option is saved as soon as the user changes it; the column is the box's Tag.
		private void chkOption_Click(object sender, EventArgs e)
		{
			CheckBox chkOption = (CheckBox)sender;
			// The Tag is the column name (shide, compress or subfolders), and GetFoxBool turns
			// Checked into the stored form.
			ModFlashBack.SetSetting(Conversions.ToString(chkOption.Tag), ModFoxAdo.GetFoxBool(chkOption.Checked));
		}

		private void cmdClose_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
