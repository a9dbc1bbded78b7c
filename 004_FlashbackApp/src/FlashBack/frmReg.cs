/*
 * Registration dialog: the caller fills ActCode and sets TrialOver. Register joins the three boxes
 * into a serial and checks it against ModFlashBack.getSerial(ActCode). On a match it stores both
 * through SetRegistry, clears TrialOver, has the main window run isDemo and closes. Closing while
 * TrialOver is still set ends the program.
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
	/// The registration dialog: shows this copy's activation code and takes the three-part serial
	/// that goes with it.
	/// </summary>
	[DesignerGenerated()]
	public class frmReg : System.Windows.Forms.Form
	{
		internal virtual Label lblActCodeCaption { get; set; }
		internal virtual Label lblActCode { get; set; }
		internal virtual Label lblSerialCaption { get; set; }
		/// <summary>
		/// InitializeComponent gives each of the three boxes four characters at most, upper-cased
		/// as typed.
		/// </summary>
		internal virtual TextBox txtCode1 { get; set; }
		internal virtual TextBox txtCode2 { get; set; }
		internal virtual TextBox txtCode3 { get; set; }
		internal virtual Button cmdRegister { get; set; }
		internal virtual Button cmdClose { get; set; }

		/// <summary>
		/// This copy's activation code and the serial entered for it; SetRegistry takes both by ref.
		/// </summary>
		public string ActCode = "";
		public string Serial = "";

		/// <summary>
		/// Set when the trial has run out: closing the dialog unregistered then ends the program.
		/// </summary>
		public bool TrialOver;

		public frmReg()
		{
			InitializeComponent();
		}

		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.lblActCodeCaption = new Label();
			this.lblActCode = new Label();
			this.lblSerialCaption = new Label();
			this.txtCode1 = new TextBox();
			this.txtCode2 = new TextBox();
			this.txtCode3 = new TextBox();
			this.cmdRegister = new Button();
			this.cmdClose = new Button();
			this.SuspendLayout();
			this.lblActCodeCaption.AutoSize = true;
			this.lblActCodeCaption.Location = new Point(12, 18);
			this.lblActCodeCaption.Text = "Activation Code:";
			this.lblActCode.AutoSize = true;
			this.lblActCode.Font = new Font("Verdana", 9.75f, FontStyle.Bold);
			this.lblActCode.Location = new Point(130, 16);
			this.lblSerialCaption.AutoSize = true;
			this.lblSerialCaption.Location = new Point(12, 53);
			this.lblSerialCaption.Text = "Serial Number:";
			this.txtCode1.Location = new Point(130, 50);
			this.txtCode2.Location = new Point(190, 50);
			this.txtCode3.Location = new Point(250, 50);
			foreach (TextBox txtCode in new TextBox[] { this.txtCode1, this.txtCode2, this.txtCode3 })
			{
				txtCode.Size = new Size(50, 20);
				txtCode.MaxLength = 4;
				txtCode.CharacterCasing = CharacterCasing.Upper;
			}
			this.cmdRegister.Location = new Point(130, 90);
			this.cmdRegister.Size = new Size(80, 25);
			this.cmdRegister.Text = "&Register";
			this.cmdRegister.Click += cmdRegister_Click;
			this.cmdClose.Location = new Point(220, 90);
			this.cmdClose.Size = new Size(80, 25);
			this.cmdClose.Text = "&Close";
			this.cmdClose.Click += cmdClose_Click;
			this.AcceptButton = this.cmdRegister;
			this.ClientSize = new Size(320, 130);
			this.Controls.AddRange(new Control[] { this.lblActCodeCaption, this.lblActCode, this.lblSerialCaption, this.txtCode1, this.txtCode2, this.txtCode3, this.cmdRegister, this.cmdClose });
			this.Font = new Font("Verdana", 8.25f);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmReg";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "FlashBack Registration";
			this.FormClosed += frmReg_FormClosed;
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void cmdRegister_Click(object sender, EventArgs e)
		{
			// Each box is trimmed and the parts are joined with hyphens, so AB12, CD34 and EF56
			// give AB12-CD34-EF56; an empty box still leaves its hyphen.
			Serial = Strings.Trim(txtCode1.Text) + "-" + Strings.Trim(txtCode2.Text) + "-" + Strings.Trim(txtCode3.Text);
			if (Strings.StrComp(Serial, ModFlashBack.getSerial(ActCode)) == 0)
			{
				// Copied into locals because SetRegistry takes the controls by ref, and C# cannot
				// pass properties by ref.
				TextBox code1 = txtCode1;
				TextBox code2 = txtCode2;
				TextBox code3 = txtCode3;
				Label actCode = lblActCode;
				ModFlashBack.SetRegistry(ref ActCode, ref Serial, true, ref code1, ref code2, ref code3, ref actCode);
				// Cleared before Close, so frmReg_FormClosed does not end the program.
				TrialOver = false;
				Interaction.MsgBox("Thank you for registering FlashBack!", MsgBoxStyle.Information);
				FlashBack.My.MyProject.Forms.frmMain.isDemo();
				Close();
			}
			else
			{
				// The dialog stays open for another try, and TrialOver is left as it was.
				Interaction.MsgBox("Invalid Serial Number!", MsgBoxStyle.Exclamation, "Cannot Register");
			}
		}

		private void cmdClose_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void frmReg_FormClosed(object sender, FormClosedEventArgs e)
		{
			// An expired trial left unregistered ends the program.
			if (TrialOver)
			{
				ProjectData.EndApp();
			}
		}
	}
}
