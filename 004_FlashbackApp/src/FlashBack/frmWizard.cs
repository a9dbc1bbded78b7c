/*
 * Three-page wizard. wizPage holds the page from 1 to 3, and setWizard draws it from PageText.
 * Back and Next change wizPage and draw again; Next on the last page closes instead. The labels
 * and the Next caption stay empty until setWizard runs, so the opener must call it. Every close
 * sets flashActive again.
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
	/// The setup wizard: three pages that walk through the main window's settings. Drive arrivals
	/// run no backup while it is open (frmMain clears flashActive); closing it sets flashActive again.
	/// </summary>
	[DesignerGenerated()]
	public class frmWizard : System.Windows.Forms.Form
	{
		internal virtual Label lblStep { get; set; }
		internal virtual Label lblText { get; set; }
		internal virtual Label lblDriveWarn { get; set; }
		internal virtual Button cmdBack { get; set; }
		internal virtual Button cmdNext { get; set; }

		/// <summary>
		/// The page shown, from 1 to 3; setWizard shows it.
		/// </summary>
		public int wizPage = 1;

		/// <summary>
		/// There is one entry per page and wizPage indexes it from 1; its Length is both the step
		/// count and the last page.
		/// </summary>
		private static readonly string[] PageText = new string[] {
			"Choose what to back up in the main window: one folder (Path), or files and folders (List).",
			"Insert your USB drive, and set its letter with USB Drive in the main window.",
			"Click Save To USB. From then on, inserting the drive backs up your files, or restores them in Restore Mode."
		};

		public frmWizard()
		{
			InitializeComponent();
		}

		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.lblStep = new Label();
			this.lblText = new Label();
			this.lblDriveWarn = new Label();
			this.cmdBack = new Button();
			this.cmdNext = new Button();
			this.SuspendLayout();
			this.lblStep.Font = new Font("Verdana", 10f, FontStyle.Bold);
			this.lblStep.Location = new Point(12, 12);
			this.lblStep.Size = new Size(336, 20);
			this.lblText.Location = new Point(12, 40);
			this.lblText.Size = new Size(336, 50);
			this.lblDriveWarn.ForeColor = Color.IndianRed;
			this.lblDriveWarn.Font = new Font("Verdana", 8.25f, FontStyle.Bold);
			this.lblDriveWarn.Location = new Point(12, 95);
			this.lblDriveWarn.Size = new Size(336, 18);
			this.cmdBack.Location = new Point(180, 122);
			this.cmdBack.Size = new Size(80, 25);
			this.cmdBack.Text = "< &Back";
			this.cmdBack.Click += cmdBack_Click;
			this.cmdNext.Location = new Point(268, 122);
			this.cmdNext.Size = new Size(80, 25);
			this.cmdNext.Click += cmdNext_Click;
			this.ClientSize = new Size(360, 160);
			this.Controls.AddRange(new Control[] { this.lblStep, this.lblText, this.lblDriveWarn, this.cmdBack, this.cmdNext });
			this.Font = new Font("Verdana", 8.25f);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmWizard";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "FlashBack Wizard";
			this.FormClosed += frmWizard_FormClosed;
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Shows page wizPage. The drive warning is shown on the drive page only.
		/// </summary>
		public void setWizard()
		{
			// On page 2 this reads Step 2 of 3.
			lblStep.Text = "Step " + wizPage + " of " + PageText.Length;
			lblText.Text = PageText[wizPage - 1];
			lblDriveWarn.Visible = wizPage == 2;
			// Back is disabled on page 1, so the Back button never takes wizPage below 1.
			cmdBack.Enabled = wizPage > 1;
			// Next reads Finish on the last page, and cmdNext_Click closes there instead of
			// advancing, so the buttons never take wizPage past PageText.Length.
			cmdNext.Text = Conversions.ToString(Interaction.IIf(wizPage == PageText.Length, "&Finish", "&Next >"));
		}

		private void cmdBack_Click(object sender, EventArgs e)
		{
			wizPage = wizPage - 1;
			setWizard();
		}

		private void cmdNext_Click(object sender, EventArgs e)
		{
			if (wizPage == PageText.Length)
			{
				Close();
				return;
			}
			wizPage = wizPage + 1;
			setWizard();
		}

		private void frmWizard_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Runs on every close, whether by Finish or by the title bar's close box.
			ModFlashBack.flashActive = true;
		}
	}
}
