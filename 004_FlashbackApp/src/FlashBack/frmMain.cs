/*
 * Runs the main settings window. On load it reads the stored settings and the saved file list into
 * the controls, checks the registration or trial state, and checks whether the chosen USB drive
 * already holds an fb.ini instruction table. Most controls are image labels whose hover and click
 * handlers swap pictures from the designer's image lists and write each change straight back
 * through ModFlashBack.SetSetting. The Save To USB button copies the fb.dbf template to the drive
 * as fb.ini and fills it from the backup path or the file list, or, when checkForINI has set
 * INIExists, deletes or empties that table instead. The file list is kept in two parallel list
 * boxes, and every add or delete rewrites filelist.dbf from them.
 */
using System;
using System.ComponentModel;
using System.Data;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using System.IO;

namespace FlashBack
{
    [DesignerGenerated()]
    public partial class frmMain : Form
    {

        // only one "instance" of FlashBack should be running at a time
        private int MessageID;
        /// <summary>
        /// Set false in the constructor and true only at the very end of frmMain_Load, so it marks
        /// whether loading has finished.
        /// </summary>
        private bool canChange;
        /// <summary>
        /// True while the left button is held on the lblGrab strip; only then does MouseMove drag
        /// the form.
        /// </summary>
        private bool mmFlag;
        /// <summary>
        /// Pointer position inside lblGrab at the moment the drag began; captured once per drag and
        /// kept until MouseUp.
        /// </summary>
        private int saX;
        private int saY;
        /// <summary>
        /// Form Left and Top read at the start of each MouseMove, used as the base for the new
        /// position.
        /// </summary>
        private int Fml;
        private int Fmt;
        /// <summary>
        /// True when fb.ini is on the USB drive (and, after a full check, holds rows); it decides
        /// whether the Save To USB button shows and acts as Save or as Clear.
        /// </summary>
        internal bool INIExists;

        /// <summary>
        /// Win32 call that returns the id Windows assigns to a named message; the VBByRefStr
        /// marshalling passes the string in the VB by-reference style.
        /// </summary>
        [DllImport("User32.Dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int RegisterWindowMessage([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpString);

        /// <summary>
        /// Handlers are attached before InitializeComponent so that Load, KeyUp, MouseEnter and
        /// Resize are all wired before the form can raise them.
        /// </summary>
        public frmMain() : base()
        {
            this.MouseEnter += frmMain_MouseEnter;
            this.KeyUp += frmMain_KeyUp;
            Load += frmMain_Load;
            this.Resize += frmExample_Resize;

            canChange = false;
            INIExists = false;

            // Building the controls here runs every property setter in the designer file, and
            // those setters attach the control event handlers.
            InitializeComponent();

            // only one "instance" of FlashBack should be running at a time
            string staticVar = Conversions.ToString("QueryCancelAutoPlay");
            // Registers the QueryCancelAutoPlay message; WndProc answers any message with this id
            // by returning 1, which asks Windows to cancel AutoPlay for the inserted media.
            MessageID = RegisterWindowMessage(ref staticVar);
        }

        // Clean up UI (when mouse enters, clean up FlashBack's).
        // ...make sure to also hide frmData
        private void frmMain_MouseEnter(object sender, EventArgs e)
        {
            // Only acts when frmData is showing and no backup is running; during a backup frmData
            // stays up untouched. The & evaluates both operands.
            if (FlashBack.My.MyProject.Forms.frmData.Visible & !ModFlashBack.backupInProgress)
            {
                try
                {
                    // Any failure while clearing frmData's list is swallowed, so frmData is still
                    // hidden.
                    FlashBack.My.MyProject.Forms.frmData.lstFiles.Items.Clear();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                FlashBack.My.MyProject.Forms.frmData.Hide();

                // Now need to check for any INIs
                checkForINI(false);
            }
        }

        #region Form Controls
        // Added "Waiting.." text to Tray Icon
        internal void frmMain_Load(object sender, EventArgs e)
        {
            // The tray icon takes the form's own icon and the notify context menu, and stays
            // hidden until the window is sent to the tray.
            NotifyIcon1.Text = "FlashBack - Waiting...";
            NotifyIcon1.Icon = Icon;
            NotifyIcon1.Visible = false;
            NotifyIcon1.ContextMenuStrip = mnuNotify;

            // Registration and trial state are checked before any settings are read, so an expired
            // trial shows its dialog before the window is filled in.
            isDemo();

            string SQL;
            var DS = new DataSet();
            // Reads every row of tblsettings from the data folder; only the first row is used
            // below.
            SQL = "select * from " + ModFoxAdo.TableLoc(ModFlashBack.DataRoot, "tblsettings");
            ModFoxAdo.SetFoxDataSet(SQL, ref DS, ref ModFlashBack.CN);
            if (DS.Tables[0].Rows.Count > 0)
            {
                try
                {
                    // Any error in this block, such as a missing column or a null value that can't
                    // be converted, skips the rest of the settings and leaves the designer
                    // defaults.
                    txtBackupPath.Text = Strings.Trim(Conversions.ToString(DS.Tables[0].Rows[0]["backuppath"]));
                    // Only the drive letter is shown, upper-cased: a stored path "e:\" becomes
                    // "E".
                    txtUSBDrive.Text = Strings.UCase(Strings.Mid(Strings.Trim(Conversions.ToString(DS.Tables[0].Rows[0]["usbpath"])), 1, 1));
                    chkRestore.Checked = Conversions.ToBoolean(DS.Tables[0].Rows[0]["restore"]);
                    txtBackMax.Text = Strings.Trim(Conversions.ToString(DS.Tables[0].Rows[0]["backmax"]));
                    // The list flag picks the backup method. Tag "T" or "F" on lblList and lblPath
                    // records which one is active, and medium-button images 1 and 2 mean list
                    // active, 0 and 3 mean path active.
                    if (Conversions.ToBoolean(DS.Tables[0].Rows[0]["list"]))
                    {
                        lblList.Tag = "T";
                        lblList.Image = imlMedBtns.Images[1];
                        lblPath.Tag = "F";
                        lblPath.Image = imlMedBtns.Images[2];
                        panPath.Visible = false;
                        panList.Visible = true;
                    }
                    else
                    {
                        lblList.Tag = "F";
                        lblList.Image = imlMedBtns.Images[0];
                        lblPath.Tag = "T";
                        lblPath.Image = imlMedBtns.Images[3];
                        panPath.Visible = true;
                        panList.Visible = false;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
            // The controls are properties, which can't be passed by ref, so they go through locals
            // and are written back after the call.
            ListBox filesList = lstFiles;
            ListBox fullPathList = lstFullPath;
            Label totalLabel = lblTotFiles;
            LoadFileList(ref filesList, ref fullPathList, ref totalLabel);
            lblTotFiles = totalLabel;
            lstFullPath = fullPathList;
            lstFiles = filesList;

            // Now need to check for any INIs
            checkForINI();

            try
            {
                // Dispose failures are ignored; the data set is no longer needed.
                DS.Dispose();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            canChange = true;
        }

        // if we have ANY INI there, we should highlight the "Save To USB" button
        // and set "INIExists" boolean to True to "Clear from USB" later.
        internal void checkForINI(bool recCheck = true)
        {
            // Looks for fb.ini in the folder given by the usbpath setting; the setting value is
            // joined directly to the file name.
            if (standard.FileExists(Strings.Trim(ModFlashBack.GetSetting("usbpath", false)) + "fb.ini"))
            {
                // If we're checking for recording in this function - lets actually check for it.
                if (recCheck)
                {
                    // Full check: opens fb.ini as a table and counts INIExists true only if it
                    // holds at least one row, so an empty file still leaves the Save button.
                    string SQL;
                    var DS = new DataSet();
                    SQL = "select * from " + ModFoxAdo.TableLoc(Strings.Trim(ModFlashBack.GetSetting("usbpath", false)), "fb.ini");
                    ModFoxAdo.SetFoxDataSet(SQL, ref DS, ref ModFlashBack.CN);
                    if (DS.Tables[0].Rows.Count > 0)
                        INIExists = true;
                    else
                        INIExists = false;
                    try
                    {
                        DS.Dispose();
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }
                // Otherwise, insist that its there.  This helps users to "refresh" the interface
                // as different key functions are performed, and it runs a little quicker too
                else
                    INIExists = true;
            }
            else
                INIExists = false;

            // Large-button image 2 is the Clear From USB face and image 0 the Save To USB face.
            if (INIExists)
                lblSaveToUSB.Image = imlLargeBtns.Images[2];
            else
                lblSaveToUSB.Image = imlLargeBtns.Images[0];
        }

        /// <summary>
        /// Sets the lblDemo caption from the registration state: registered, trial expired, or uses
        /// left.
        /// </summary>
        internal void isDemo()
        {
            string _ActCode = "";
            string _Serial = "";

            TextBox txtCode3 = null;
            TextBox txtCode2 = null;
            TextBox txtCode1 = null;
            Label lblActCode = null;
            // Called with false and no text boxes; _ActCode and _Serial are passed by ref and
            // compared right after, so this call is where they get their values.
            ModFlashBack.SetRegistry(ref _ActCode, ref _Serial, false, ref txtCode3, ref txtCode2, ref txtCode1, ref lblActCode);

            // The copy counts as registered when the stored serial equals the one getSerial
            // derives from the activation code.
            if (Strings.StrComp(_Serial, ModFlashBack.getSerial(_ActCode)) == 0)
            {
                lblDemo.Text = "Registered Copy";
                lblDemo.ForeColor = Color.DarkSlateGray;
                lblDemo.Cursor = Cursors.Default;
            }

            else
            {
                // A negative count from TrialUses(0) means the trial has run out; zero or more
                // means uses remain.
                if (ModFlashBack.TrialUses(0) < 0)
                {
                    lblDemo.Text = "Trial Period Expired!";
                    lblDemo.ForeColor = Color.IndianRed;
                    lblDemo.Cursor = Cursors.Hand;
                    Interaction.MsgBox("Trial Period Expired!", Constants.vbExclamation);

                    // TrialOver is set before the dialog opens, and the registration data is
                    // written with frmReg's own code boxes and label passed through locals, since
                    // form fields can't be passed by ref directly.
                    FlashBack.My.MyProject.Forms.frmReg.TrialOver = true;

                    // Save new string
                    txtCode1 = FlashBack.My.MyProject.Forms.frmReg.txtCode1;
                    txtCode2 = FlashBack.My.MyProject.Forms.frmReg.txtCode2;
                    txtCode3 = FlashBack.My.MyProject.Forms.frmReg.txtCode3;
                    lblActCode = FlashBack.My.MyProject.Forms.frmReg.lblActCode;
                    ModFlashBack.SetRegistry(ref FlashBack.My.MyProject.Forms.frmReg.ActCode, ref FlashBack.My.MyProject.Forms.frmReg.Serial, true, ref txtCode1, ref txtCode2, ref txtCode3, ref lblActCode);
                    FlashBack.My.MyProject.Forms.frmReg.lblActCode = lblActCode;
                    FlashBack.My.MyProject.Forms.frmReg.txtCode3 = txtCode3;
                    FlashBack.My.MyProject.Forms.frmReg.txtCode2 = txtCode2;
                    FlashBack.My.MyProject.Forms.frmReg.txtCode1 = txtCode1;

                    // Show registration form
                    FlashBack.My.MyProject.Forms.frmReg.ShowDialog();
                }

                else
                {
                    // Plural wording follows the count: 1 gives "Trial: 1 Use Left", 3 gives
                    // "Trial: 3 Uses Left".
                    lblDemo.Text = "Trial: " + ModFlashBack.TrialUses(0) + Interaction.IIf(ModFlashBack.TrialUses(0) == 1, " Use Left", " Uses Left");
                    lblDemo.ForeColor = Color.IndianRed;
                    lblDemo.Cursor = Cursors.Hand;
                }

            }

        }

        /// <summary>
        /// Only an unregistered copy opens frmReg from here, shown modeless and with TrialOver
        /// false, after the same registry call isDemo makes for an expired trial.
        /// </summary>
        private void lblDemo_Click(object sender, EventArgs e)
        {
            if (Strings.StrComp(lblDemo.Text, "Registered Copy") != 0)
            {
                FlashBack.My.MyProject.Forms.frmReg.Show();
                FlashBack.My.MyProject.Forms.frmReg.TrialOver = false;
                TextBox txtCode1 = FlashBack.My.MyProject.Forms.frmReg.txtCode1;
                TextBox txtCode2 = FlashBack.My.MyProject.Forms.frmReg.txtCode2;
                TextBox txtCode3 = FlashBack.My.MyProject.Forms.frmReg.txtCode3;
                Label lblActCode = FlashBack.My.MyProject.Forms.frmReg.lblActCode;
                ModFlashBack.SetRegistry(ref FlashBack.My.MyProject.Forms.frmReg.ActCode, ref FlashBack.My.MyProject.Forms.frmReg.Serial, true, ref txtCode1, ref txtCode2, ref txtCode3, ref lblActCode);
                FlashBack.My.MyProject.Forms.frmReg.lblActCode = lblActCode;
                FlashBack.My.MyProject.Forms.frmReg.txtCode3 = txtCode3;
                FlashBack.My.MyProject.Forms.frmReg.txtCode2 = txtCode2;
                FlashBack.My.MyProject.Forms.frmReg.txtCode1 = txtCode1;
            }
        }

        /// <summary>
        /// Messages with the registered QueryCancelAutoPlay id are answered with 1 and never reach
        /// the base handler; all other messages are processed as usual.
        /// </summary>
        protected override void WndProc(ref Message msg)
        {
            if (msg.Msg == MessageID)
                msg.Result = new IntPtr(1);
            else
                base.WndProc(ref msg);
        }

        /// <summary>
        /// Starting a left-button drag on the title strip. The cursor is loaded from H_MOVE.CUR in
        /// the application folder, so that file must exist there.
        /// </summary>
        private void lblGrab_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Cursor = new Cursor(standard.AppPath() + "\\H_MOVE.CUR");
                // The grab point is stored only once per drag, so repeated MouseDown events before
                // MouseUp don't reset it.
                if (!mmFlag)
                {
                    saX = e.X;
                    saY = e.Y;
                    mmFlag = true;
                }
            }
        }

        /// <summary>
        /// e.X and e.Y are relative to lblGrab, which moves with the form, so each move shifts the
        /// form by the pointer's offset from the grab point. Grabbed at x=100 and moved to x=130,
        /// the form goes 30 pixels right and the pointer is back at 100 relative to the label.
        /// </summary>
        private void lblGrab_MouseMove(object sender, MouseEventArgs e)
        {
            if (mmFlag)
            {
                Fml = Left;
                Fmt = Top;
                // The four tests together equal Left = Fml + (e.X - saX) and Top = Fmt + (e.Y -
                // saY); checked arithmetic throws on int overflow.
                if (e.X > saX)
                    Left = checked(Fml + (e.X - saX));
                if (e.X < saX)
                    Left = checked(Fml - (saX - e.X));
                if (e.Y > saY)
                    Top = checked(Fmt + (e.Y - saY));
                if (e.Y < saY)
                    Top = checked(Fmt - (saY - e.Y));
            }
        }

        /// <summary>
        /// The cursor always resets, but the drag ends only on a left-button release.
        /// </summary>
        private void lblGrab_MouseUp(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Default;
            if (e.Button == MouseButtons.Left)
                mmFlag = false;
        }

        private void lblGrab_MouseEnter(object sender, EventArgs e)
        {
            Cursor = new Cursor(standard.AppPath() + "\\H_MOVE.CUR");
        }

        private void lblGrab_MouseLeave(object sender, EventArgs e)
        {
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Saves the typed path wrapped in square brackets, the same delimiter this file's insert
        /// statements use for text values; RemoveBracs runs on the text first.
        /// </summary>
        private void txtBackupPath_LostFocus(object sender, EventArgs e)
        {
            ModFlashBack.SetSetting("backuppath", "[" + Strings.Trim(ModFoxAdo.RemoveBracs(txtBackupPath.Text)) + "]");
        }

        private void txtUSBPath_LostFocus(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Reads "checked" from the sender by late binding, so any sender with that property works;
        /// the value is stored as a logical under shide.
        /// </summary>
        private void chkStartHidden_LostFocus(object sender, EventArgs e)
        {
            ModFlashBack.SetSetting("shide", ModFoxAdo.GetFoxBool(Conversions.ToBoolean(NewLateBinding.LateGet(sender, null, "checked", new object[] { }, null, null, null))));
        }

        private void txtBackMax_LostFocus(object sender, EventArgs e)
        {
            // The maximum file count is stored unbracketed, unlike the path settings.
            ModFlashBack.SetSetting("backmax", "" + Strings.Trim(ModFoxAdo.RemoveBracs(txtBackMax.Text)));
        }

        /// <summary>
        /// Shared by the tray double-click and the Settings menu item. It hides frmData the same
        /// way MouseEnter does, then shows this form, hides the tray icon and refreshes the
        /// Save/Clear button with a quick INI check.
        /// </summary>
        private void RestoreWindow()
        {
            if (FlashBack.My.MyProject.Forms.frmData.Visible & !ModFlashBack.backupInProgress)
            {
                try
                {
                    FlashBack.My.MyProject.Forms.frmData.lstFiles.Items.Clear();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                FlashBack.My.MyProject.Forms.frmData.Hide();
            }

            Show();
            NotifyIcon1.Visible = false;
            checkForINI(false);
            WindowState = FormWindowState.Normal;
            Focus();
        }

        private void NotifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            RestoreWindow();
        }

        /// <summary>
        /// Minimizing sends the window to the tray instead of the taskbar.
        /// </summary>
        private void frmExample_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                NotifyIcon1.Visible = true;
                Hide();
            }
        }
        #endregion Form Controls

        #region Backup Browse Button
        private void lblBackupBrowse_MouseEnter(object sender, EventArgs e)
        {
            lblBackupBrowse.Image = imlSmallBtns.Images[1];
        }

        private void lblBackupBrowse_MouseLeave(object sender, EventArgs e)
        {
            lblBackupBrowse.Image = imlSmallBtns.Images[0];
        }

        /// <summary>
        /// The dialog result is not checked. A cancelled dialog keeps the earlier SelectedPath, so
        /// an earlier choice is written again, and only an empty path is skipped.
        /// </summary>
        private void lblBackupBrowse_Click(object sender, EventArgs e)
        {
            cdb.ShowDialog();
            if (Strings.StrComp(cdb.SelectedPath, "") != 0)
            {
                txtBackupPath.Text = cdb.SelectedPath;
                // Reuses the LostFocus handler to persist the new path immediately.
                txtBackupPath_LostFocus(RuntimeHelpers.GetObjectValue(sender), e);
            }
        }
        #endregion Backup Browse Button

        /// <summary>
        /// The designer enables this 10 ms timer. The first tick turns it off, so it fires once,
        /// after Load has returned and the form is shown; hiding here when the shide setting is
        /// true leaves only the tray icon.
        /// </summary>
        private void tmrLoad_Tick(object sender, EventArgs e)
        {
            tmrLoad.Enabled = false;
            if (Conversions.ToBoolean(ModFlashBack.GetSetting("shide", false)))
            {
                NotifyIcon1.Visible = true;
                Hide();
            }
        }

        private void SettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RestoreWindow();
        }

        /// <summary>
        /// The tray icon is hidden before the process ends so it doesn't stay in the tray.
        /// </summary>
        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            NotifyIcon1.Visible = false;
            ProjectData.EndApp();
        }

        #region Hide Minimize
        private void lblHide_MouseEnter(object sender, EventArgs e)
        {
            lblHide.Image = IML1.Images[1];
        }

        private void lblHide_MouseLeave(object sender, EventArgs e)
        {
            lblHide.Image = IML1.Images[0];
        }

        /// <summary>
        /// Hiding to the tray; the tray icon becomes the way back through RestoreWindow.
        /// </summary>
        private void lblHide_Click(object sender, EventArgs e)
        {
            NotifyIcon1.Visible = true;
            Focus();
            Hide();
        }
        #endregion Hide Minimize

        #region Exit
        private void lblExit_MouseEnter(object sender, EventArgs e)
        {
            lblExit.Image = IML1.Images[3];
        }

        private void lblExit_MouseLeave(object sender, EventArgs e)
        {
            lblExit.Image = IML1.Images[2];
        }

        /// <summary>
        /// Ends the whole application, not just this form.
        /// </summary>
        private void lblExit_Click(object sender, EventArgs e)
        {
            Focus();
            ProjectData.EndApp();
        }
        #endregion

        #region Settings
        private void lblMoreOptions_MouseEnter(object sender, EventArgs e)
        {
            lblMoreOptions.Image = imlLargeBtns.Images[5];
        }

        private void lblMoreOptions_MouseLeave(object sender, EventArgs e)
        {
            lblMoreOptions.Image = imlLargeBtns.Images[4];
        }

        private void lblMoreOptions_Click(object sender, EventArgs e)
        {
            FlashBack.My.MyProject.Forms.frmSettings.Show();
        }
        #endregion Settings

        #region Wizard
        private void lblWizard_MouseEnter(object sender, EventArgs e)
        {
            lblWizard.Image = imlLargeBtns.Images[7];
        }

        private void lblWizard_MouseLeave(object sender, EventArgs e)
        {
            lblWizard.Image = imlLargeBtns.Images[6];
        }

        /// <summary>
        /// Resets the wizard to its first page and rebuilds it before showing, and clears the
        /// flashActive flag first.
        /// </summary>
        private void lblWizard_Click(object sender, EventArgs e)
        {
            FlashBack.My.MyProject.Forms.frmWizard.wizPage = 1;
            FlashBack.My.MyProject.Forms.frmWizard.setWizard();
            ModFlashBack.flashActive = false;
            FlashBack.My.MyProject.Forms.frmWizard.Show();
        }
        #endregion Wizard

        #region Save To USB
        // Change button if we've got an INI loaded in there already (Clear from USB)
        private void lblSaveToUSB_MouseEnter(object sender, EventArgs e)
        {
            // Hover faces: 3 is the lit Clear button and 1 the lit Save button; MouseLeave
            // restores 2 or 0.
            if (INIExists)
                lblSaveToUSB.Image = imlLargeBtns.Images[3];
            else
                lblSaveToUSB.Image = imlLargeBtns.Images[1];
        }

        private void lblSaveToUSB_MouseLeave(object sender, EventArgs e)
        {
            if (INIExists)
                lblSaveToUSB.Image = imlLargeBtns.Images[2];
            else
                lblSaveToUSB.Image = imlLargeBtns.Images[0];
        }

        // Added clear from USB (Added new boolean to determine)
        private void lblSaveToUSB_Click(object sender, EventArgs e)
        {
            // The handler has two paths chosen by INIExists: clear fb.ini from the USB drive, or
            // write a new one from the current settings.
            string SQL;

            // The USB folder comes from the stored setting, not from txtUSBDrive, so it reflects
            // the last saved drive.
            string MyDir = Strings.Trim(ModFlashBack.GetSetting("usbpath", false));

            if (INIExists)
            {
                Cursor = Cursors.WaitCursor;

                try
                {
                    // First tries to delete the file outright.
                    FileSystem.Kill(MyDir + "fb.ini");
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    // This is a disturbing error handle.  But for some reason we won't ever be able to kill the
                    // database table when it's open - so just empty it out instead.
                    try
                    {
                        // Fallback when the delete fails: empties the table with SQL so no
                        // instruction rows remain.
                        SQL = "delete from " + ModFoxAdo.TableLoc(MyDir, "fb.ini");
                        ModFoxAdo.ExecuteCommand(SQL, ref ModFlashBack.CN);
                    }
                    catch (Exception ex2)
                    {
                        ProjectData.SetProjectError(ex2);
                        ProjectData.ClearProjectError();
                    }
                    ProjectData.ClearProjectError();
                }

                Cursor = Cursors.Default;
            }

            else
            {
                Cursor = Cursors.WaitCursor;

                // The flash timer only ticks while messages are pumped, such as during the
                // DoEvents call below.
                tmrFlashButton.Enabled = true;

                // The path box is saved first so the backup-path setting read below matches what
                // is on screen.
                ModFlashBack.SetSetting("backuppath", "[" + Strings.Trim(ModFoxAdo.RemoveBracs(txtBackupPath.Text)) + "]");

                string myConnection;
                bool tryAgain = false;

                // Closes the shared connection, releases the OLE DB pool, forces a collection and
                // pumps messages so open handles on fb.ini are let go before deleting it.
                ModFlashBack.CN.Close();
                OleDbConnection.ReleaseObjectPool();
                GC.Collect();
                Application.DoEvents();

                // tryAgain ends true only when an old fb.ini exists and can't be deleted; then it
                // is emptied and refilled instead of replaced.
                if (standard.FileExists(MyDir + "fb.ini"))
                {
                    tryAgain = true;
                    // Add this to clean up in case of errors in the future.
                    try
                    {
                        FileSystem.Kill(MyDir + "fb.ini");
                        tryAgain = false;
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        tryAgain = true;
                        ProjectData.ClearProjectError();
                    }
                }

                // A fresh shared connection is created with the application folder as the data
                // source, replacing the one closed above.
                myConnection = @"Provider=VFPOLEDB.1;Data Source=" + standard.AppPath() + @";Mode=Share Deny None;Extended Properties="""";User ID="""";Password="""";Mask Password=False;Cache Authentication=True;Encrypt Password=False;Collating Sequence=MACHINE";
                ModFlashBack.CN = new OleDbConnection(myConnection);

                if (tryAgain)
                {
                    SQL = "delete from " + ModFoxAdo.TableLoc(MyDir, "fb.ini");
                    ModFoxAdo.ExecuteCommand(SQL, ref ModFlashBack.CN);
                }
                else
                {
                    try
                    {
                        // Copies the empty fb.dbf template from the data folder to the drive as
                        // fb.ini; if this fails the drive is likely absent or mislettered, and the
                        // handler stops flashing and returns without running the INI check.
                        FileSystem.FileCopy(ModFlashBack.DataRoot + "\\fb.dbf", MyDir + "fb.ini");
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Interaction.MsgBox("Could NOT copy over instruction file, make sure drive is attached and the correct drive letter is chosen in the settings!", Constants.vbExclamation);
                        tmrFlashButton.Enabled = false;
                        lblSaveToUSB.Image = imlLargeBtns.Images[0];
                        Cursor = Cursors.Default;
                        ProjectData.ClearProjectError();
                        return;
                    }
                }

                // In list mode every filelist.dbf row becomes one fb.ini row with list .T.,
                // subfolders .F. and the current compress setting.
                if (Conversions.ToBoolean(ModFlashBack.GetSetting("list", false)))
                {
                    if (standard.FileExists(ModFlashBack.DataRoot + "\\filelist.dbf"))
                    {
                        DataSet DS = new DataSet();
                        SQL = "select * from " + ModFoxAdo.TableLoc(ModFlashBack.DataRoot, "filelist.dbf");
                        ModFoxAdo.SetFoxDataSet(SQL, ref DS, ref ModFlashBack.CN);
                        if (DS.Tables[0].Rows.Count > 0)
                        {
                            int i;
                            var loopTo = checked(DS.Tables[0].Rows.Count - 1);
                            for (i = 0; i <= loopTo; i++)
                            {
                                // file1, file2 and file3 are copied as stored, each inside square
                                // brackets.
                                SQL = "insert into " + ModFoxAdo.TableLoc(MyDir, "fb.ini") + "(list,file1,file2,file3,subfolders,compress) values(.T.,[" + DS.Tables[0].Rows[i]["file1"] + "],[" + DS.Tables[0].Rows[i]["file2"] + "],[" + DS.Tables[0].Rows[i]["file3"] + "],.F.," + ModFoxAdo.GetFoxBool(Conversions.ToBoolean(ModFlashBack.GetSetting("compress", false))) + ")";
                                ModFoxAdo.ExecuteCommand(SQL, ref ModFlashBack.CN);
                            }
                        }
                        try
                        {
                            DS.Dispose();
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }
                    }
                }
                else
                {
                    // In path mode a single row goes in with list .F., the backup path in file1,
                    // empty file2 and file3, and the subfolders and compress settings.
                    string backUpPath = Strings.Trim(ModFlashBack.GetSetting("backuppath", false));
                    string file1 = "";
                    string file2 = "";
                    SQL = "insert into " + ModFoxAdo.TableLoc(MyDir, "fb.ini") + "(list,file1,file2,file3,subfolders,compress) values(.F.,[" + backUpPath + "],[" + file1 + "],[" + file2 + "]," + ModFoxAdo.GetFoxBool(Conversions.ToBoolean(ModFlashBack.GetSetting("subfolders", false))) + "," + ModFoxAdo.GetFoxBool(Conversions.ToBoolean(ModFlashBack.GetSetting("compress", false))) + ")";
                    ModFoxAdo.ExecuteCommand(SQL, ref ModFlashBack.CN);
                }

                // Stops the flashing and puts the plain Save image back before the final check
                // decides which face to show.
                tmrFlashButton.Enabled = false;
                lblSaveToUSB.Image = imlLargeBtns.Images[0];
                Cursor = Cursors.Default;
            }

            // A full check runs on both paths, so after a save the button turns to Clear only if
            // fb.ini now holds rows.
            checkForINI(true);
        }

        // Flash the button - and not only that - let the user know when the copy
        // is taking place in the background...
        private void tmrFlashButton_Tick(object sender, EventArgs e)
        {
            // Compares the shown image with entry 0 and switches to entry 1, otherwise back to
            // entry 0; the designer's 200 ms interval sets the pace.
            if (lblSaveToUSB.Image == imlLargeBtns.Images[0])
            {
                lblSaveToUSB.Image = imlLargeBtns.Images[1];
            }
            else
            {
                lblSaveToUSB.Image = imlLargeBtns.Images[0];
            }
        }

        #endregion Save To USB

        #region Backup Max Count
        private void lblBackMax_MouseEnter(object sender, EventArgs e)
        {
            // MousePosition is in screen coordinates and the form has no border, so Left plus the
            // label's Left gives the label's screen x; right of its midpoint shows the up arrow
            // image 5, left of it the down arrow image 6.
            if (Control.MousePosition.X > checked(Left + lblBackMax.Left) + lblBackMax.Width / 2d)
                lblBackMax.Image = IML1.Images[5];
            else
                lblBackMax.Image = IML1.Images[6];
        }

        private void lblBackMax_MouseLeave(object sender, EventArgs e)
        {
            lblBackMax.Image = IML1.Images[4];
        }

        private void lblBackMax_Click(object sender, EventArgs e)
        {
            // Right half increments, left half decrements, wrapping within 1 to 99: 5 goes to 6,
            // 99 goes to 1, and 1 going down becomes 99.
            if (Control.MousePosition.X > checked(Left + lblBackMax.Left) + lblBackMax.Width / 2d)
            {
                // Val of empty or non-numeric text is 0, so an empty box goes to 1 on the right
                // half and to 99 on the left half.
                if (Conversion.Val(txtBackMax.Text) >= 99d)
                    txtBackMax.Text = "1";
                else
                    txtBackMax.Text = Conversion.Val(txtBackMax.Text) + 1d + "";
            }
            else if (Conversion.Val(txtBackMax.Text) <= 1d)
                txtBackMax.Text = "99";
            else
                txtBackMax.Text = Conversion.Val(txtBackMax.Text) - 1d + "";
            // Every click stores the new value at once.
            ModFlashBack.SetSetting("backmax", "" + Strings.Trim(ModFoxAdo.RemoveBracs(txtBackMax.Text)));
        }

        private void txtBackMax_TextChanged(object sender, EventArgs e)
        {
            // Any non-numeric text, such as a typed letter, empties the box.
            if (!Versioned.IsNumeric(txtBackMax.Text))
                txtBackMax.Text = "";
        }
        #endregion Backup Max Count

        #region USB Drive Letter Arrows
        private void lblUSBDrive_MouseEnter(object sender, EventArgs e)
        {
            if (Control.MousePosition.X > checked(Left + lblUSBDrive.Left) + lblUSBDrive.Width / 2d)
                lblUSBDrive.Image = IML1.Images[5];
            else
                lblUSBDrive.Image = IML1.Images[6];
        }

        private void lblUSBDrive_MouseLeave(object sender, EventArgs e)
        {
            lblUSBDrive.Image = IML1.Images[4];
        }

        /// <summary>
        /// The same screen-position test as MouseEnter chooses the next or previous drive letter.
        /// </summary>
        private void lblUSBDrive_Click(object sender, EventArgs e)
        {
            if (Control.MousePosition.X > checked(Left + lblUSBDrive.Left) + lblUSBDrive.Width / 2d)
                txtUSBDrive.Text = getNextUSBDrive(txtUSBDrive.Text);
            else
                txtUSBDrive.Text = getPrevUSBDrive(txtUSBDrive.Text);
            // Stored as the bracketed drive root: choosing F stores "[F:\]".
            ModFlashBack.SetSetting("usbpath", "[" + Strings.Trim(ModFoxAdo.RemoveBracs(txtUSBDrive.Text)) + ":\\]");

            // Now need to check for any INIs
            checkForINI(true);
        }

        private void lblUSBDrive_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Steps forward through D to Z; Z and any letter outside D to Y, including A to C or empty
        /// text, return D.
        /// </summary>
        private string getNextUSBDrive(string letterIN)
        {
            string upLetter;
            upLetter = Strings.UCase(letterIN);

            if (Strings.StrComp(upLetter, "D") == 0)
                return "E";
            if (Strings.StrComp(upLetter, "E") == 0)
                return "F";
            if (Strings.StrComp(upLetter, "F") == 0)
                return "G";
            if (Strings.StrComp(upLetter, "G") == 0)
                return "H";
            if (Strings.StrComp(upLetter, "H") == 0)
                return "I";
            if (Strings.StrComp(upLetter, "I") == 0)
                return "J";
            if (Strings.StrComp(upLetter, "J") == 0)
                return "K";
            if (Strings.StrComp(upLetter, "K") == 0)
                return "L";
            if (Strings.StrComp(upLetter, "L") == 0)
                return "M";
            if (Strings.StrComp(upLetter, "M") == 0)
                return "N";
            if (Strings.StrComp(upLetter, "N") == 0)
                return "O";
            if (Strings.StrComp(upLetter, "O") == 0)
                return "P";
            if (Strings.StrComp(upLetter, "P") == 0)
                return "Q";
            if (Strings.StrComp(upLetter, "Q") == 0)
                return "R";
            if (Strings.StrComp(upLetter, "R") == 0)
                return "S";
            if (Strings.StrComp(upLetter, "S") == 0)
                return "T";
            if (Strings.StrComp(upLetter, "T") == 0)
                return "U";
            if (Strings.StrComp(upLetter, "U") == 0)
                return "V";
            if (Strings.StrComp(upLetter, "V") == 0)
                return "W";
            if (Strings.StrComp(upLetter, "W") == 0)
                return "X";
            if (Strings.StrComp(upLetter, "X") == 0)
                return "Y";
            if (Strings.StrComp(upLetter, "Y") == 0)
                return "Z";
            return "D";
        }

        /// <summary>
        /// Steps backward through Z to D; D wraps to Z, and anything outside D to Z also returns Z.
        /// </summary>
        private string getPrevUSBDrive(string letterIN)
        {
            string upLetter;
            upLetter = Strings.UCase(letterIN);

            if (Strings.StrComp(upLetter, "Z") == 0)
                return "Y";
            if (Strings.StrComp(upLetter, "Y") == 0)
                return "X";
            if (Strings.StrComp(upLetter, "X") == 0)
                return "W";
            if (Strings.StrComp(upLetter, "W") == 0)
                return "V";
            if (Strings.StrComp(upLetter, "V") == 0)
                return "U";
            if (Strings.StrComp(upLetter, "U") == 0)
                return "T";
            if (Strings.StrComp(upLetter, "T") == 0)
                return "S";
            if (Strings.StrComp(upLetter, "S") == 0)
                return "R";
            if (Strings.StrComp(upLetter, "R") == 0)
                return "Q";
            if (Strings.StrComp(upLetter, "Q") == 0)
                return "P";
            if (Strings.StrComp(upLetter, "P") == 0)
                return "O";
            if (Strings.StrComp(upLetter, "O") == 0)
                return "N";
            if (Strings.StrComp(upLetter, "N") == 0)
                return "M";
            if (Strings.StrComp(upLetter, "M") == 0)
                return "L";
            if (Strings.StrComp(upLetter, "L") == 0)
                return "K";
            if (Strings.StrComp(upLetter, "K") == 0)
                return "J";
            if (Strings.StrComp(upLetter, "J") == 0)
                return "I";
            if (Strings.StrComp(upLetter, "I") == 0)
                return "H";
            if (Strings.StrComp(upLetter, "H") == 0)
                return "G";
            if (Strings.StrComp(upLetter, "G") == 0)
                return "F";
            if (Strings.StrComp(upLetter, "F") == 0)
                return "E";
            if (Strings.StrComp(upLetter, "E") == 0)
                return "D";
            if (Strings.StrComp(upLetter, "D") == 0)
                return "Z";
            return "Z";
        }
        #endregion USB Drive Letter Arrows

        #region Backup Method
        private void lblList_MouseEnter(object sender, EventArgs e)
        {
            lblList.Image = imlMedBtns.Images[1];
        }

        private void lblList_MouseLeave(object sender, EventArgs e)
        {
            // The list button keeps its lit image after the pointer leaves only while list mode is
            // active.
            if (Operators.ConditionalCompareObjectEqual(lblList.Tag, "T", false))
                lblList.Image = imlMedBtns.Images[1];
            else
                lblList.Image = imlMedBtns.Images[0];
        }

        /// <summary>
        /// Clicking either method button toggles the mode rather than selecting one: when list mode
        /// is active it switches to path mode, otherwise to list mode. Panels, images and both tags
        /// change together.
        /// </summary>
        private void lblList_Click(object sender, EventArgs e)
        {
            if (Operators.ConditionalCompareObjectEqual(lblList.Tag, "T", false))
            {
                lblList.Image = imlMedBtns.Images[0];
                lblPath.Image = imlMedBtns.Images[3];
                lblList.Tag = "F";
                lblPath.Tag = "T";
                panPath.Visible = true;
                panList.Visible = false;
            }
            else
            {
                lblList.Image = imlMedBtns.Images[1];
                lblPath.Image = imlMedBtns.Images[2];
                lblList.Tag = "T";
                lblPath.Tag = "F";
                panPath.Visible = false;
                panList.Visible = true;
            }
            // Stored as a logical literal built from the tag: "T" becomes ".T.".
            ModFlashBack.SetSetting("list", "." + Conversions.ToString(lblList.Tag) + ".");
        }

        private void lblPath_MouseEnter(object sender, EventArgs e)
        {
            lblPath.Image = imlMedBtns.Images[3];
        }

        /// <summary>
        /// The path button's look follows lblList's tag: list mode gives the plain image 2, path
        /// mode the lit image 3.
        /// </summary>
        private void lblPath_MouseLeave(object sender, EventArgs e)
        {
            if (Operators.ConditionalCompareObjectEqual(lblList.Tag, "T", false))
                lblPath.Image = imlMedBtns.Images[2];
            else
                lblPath.Image = imlMedBtns.Images[3];
        }

        /// <summary>
        /// Same toggle as lblList_Click, so clicking Path while path mode is active switches to
        /// list mode.
        /// </summary>
        private void lblPath_Click(object sender, EventArgs e)
        {
            if (Operators.ConditionalCompareObjectEqual(lblList.Tag, "T", false))
            {
                lblList.Image = imlMedBtns.Images[0];
                lblPath.Image = imlMedBtns.Images[3];
                lblList.Tag = "F";
                lblPath.Tag = "T";
                panPath.Visible = true;
                panList.Visible = false;
            }
            else
            {
                lblList.Image = imlMedBtns.Images[1];
                lblPath.Image = imlMedBtns.Images[2];
                lblList.Tag = "T";
                lblPath.Tag = "F";
                panPath.Visible = false;
                panList.Visible = true;
            }
            ModFlashBack.SetSetting("list", "." + Conversions.ToString(lblList.Tag) + ".");

        }
        #endregion Backup Method

        #region Add / Remove FileList
        // dropped in frmData sub for file browsing in same div as Settings
        private void lblAdd_MouseEnter(object sender, EventArgs e)
        {
            lblAdd.Image = imlSideBtns.Images[1];
        }

        private void lblAdd_MouseLeave(object sender, EventArgs e)
        {
            lblAdd.Image = imlSideBtns.Images[0];
        }

        private void lblAdd_Click(object sender, EventArgs e)
        {
            // The file dialog allows several files; only a confirmed dialog adds anything.
            if (cdbFile.ShowDialog() != DialogResult.Cancel)
            {
                int i;
                if (cdbFile.FileNames.Length > 0)
                {
                    var loopTo = checked(unchecked(cdbFile.FileNames.Length) - 1);
                    for (i = 0; i <= loopTo; i++)
                    {
                        // Both lists get one entry per file at the same index, display name in
                        // lstFiles and full path in lstFullPath; delete and save rely on this
                        // pairing.
                        lstFiles.Items.Add(standard.GetFileName(cdbFile.FileNames[i]));
                        lstFullPath.Items.Add(cdbFile.FileNames[i]);
                    }
                }
                ListBox fullPathList = lstFullPath;
                // The whole list is written back to filelist.dbf after every change.
                saveFileList(ref fullPathList);
                lstFullPath = fullPathList;
                // Count caption, e.g. 1 gives "1 Item Selected" and 4 gives "4 Items Selected".
                lblTotFiles.Text = lstFiles.Items.Count.ToString() + Interaction.IIf(lstFiles.Items.Count == 1, " Item Selected", " Items Selected");
            }
        }

        private void lblDir_MouseEnter(object sender, EventArgs e)
        {
            lblDir.Image = imlSideBtns.Images[5];
        }

        private void lblDir_MouseLeave(object sender, EventArgs e)
        {
            lblDir.Image = imlSideBtns.Images[4];
        }

        private void lblDir_Click(object sender, EventArgs e)
        {
            cdbFolders.Description = "Choose Folder...";
            if (cdbFolders.ShowDialog() != DialogResult.Cancel)
            {
                if (Strings.StrComp(cdbFolders.SelectedPath, "") != 0)
                {
                    // A folder shows as a backslash plus its name and is stored with a trailing
                    // backslash: C:\Docs shows "\Docs" and stores "C:\Docs\".
                    lstFiles.Items.Add("\\" + standard.GetFileName(cdbFolders.SelectedPath));
                    lstFullPath.Items.Add(cdbFolders.SelectedPath + "\\");
                }
                ListBox fullPathList = lstFullPath;
                saveFileList(ref fullPathList);
                lstFullPath = fullPathList;
                lblTotFiles.Text = lstFiles.Items.Count.ToString() + Interaction.IIf(lstFiles.Items.Count == 1, " Item Selected", " Items Selected");
            }
        }

        private void lblDel_MouseEnter(object sender, EventArgs e)
        {
            lblDel.Image = imlSideBtns.Images[3];
        }

        private void lblDel_MouseLeave(object sender, EventArgs e)
        {
            lblDel.Image = imlSideBtns.Images[2];
        }

        private void lblDel_Click(object sender, EventArgs e)
        {
            int i, index;
            // The count is taken before any removal. Each pass removes the lowest selected index;
            // the removed item leaves the selection, so the next selected item becomes entry 0.
            var loopTo = checked(lstFiles.SelectedIndices.Count - 1);
            if (lstFiles.SelectedIndices.Count > 0)
            {
                for (index = 0; index <= loopTo; index++)
                {
                    // Selected rows 2 and 5: row 2 is removed, the old row 5 moves to 4 and is
                    // still selected, so the second pass removes row 4. Removing the same index
                    // from both lists keeps them paired.
                    i = lstFiles.SelectedIndices[0];
                    lstFiles.Items.RemoveAt(i);
                    lstFullPath.Items.RemoveAt(i);
                }
                ListBox fullPathList = lstFullPath;
                saveFileList(ref fullPathList);
                lstFullPath = fullPathList;
                lblTotFiles.Text = lstFiles.Items.Count.ToString() + Interaction.IIf(lstFiles.Items.Count == 1, " Item Selected", " Items Selected");
            }
        }

        /// <summary>
        /// Fills both list boxes from filelist.dbf and sets the count caption; the boxes are always
        /// cleared first, so a missing table leaves them empty with "0 Items Selected".
        /// </summary>
        internal void LoadFileList(ref ListBox lstFilesIn, ref ListBox lstFullPathIn, ref Label lblTotal)
        {
            string SQL;
            lstFilesIn.Items.Clear();
            lstFullPathIn.Items.Clear();
            if (standard.FileExists(ModFlashBack.DataRoot + "\\filelist.dbf"))
            {
                var DS = new DataSet();
                SQL = "select * from " + ModFoxAdo.TableLoc(ModFlashBack.DataRoot, "filelist.dbf");
                ModFoxAdo.SetFoxDataSet(SQL, ref DS, ref ModFlashBack.CN);
                if (DS.Tables[0].Rows.Count > 0)
                {
                    int item;
                    string fPath = "";
                    var loopTo = checked(DS.Tables[0].Rows.Count - 1);
                    for (item = 0; item <= loopTo; item++)
                    {
                        // A row's full path is file1, file2 and file3 joined and trimmed;
                        // saveFileList writes the whole path into file1 and leaves the other two
                        // empty.
                        if (ModFlashBack.isDir(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(DS.Tables[0].Rows[item]["file1"], DS.Tables[0].Rows[item]["file2"]), DS.Tables[0].Rows[item]["file3"])))))
                        {
                            fPath = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(DS.Tables[0].Rows[item]["file1"], DS.Tables[0].Rows[item]["file2"]), DS.Tables[0].Rows[item]["file3"])));
                            // For a folder the trailing backslash is cut before taking the last
                            // name: "C:\Docs\" shows as "\Docs", matching lblDir_Click.
                            fPath = "\\" + standard.GetFileName(Strings.Mid(fPath, 1, checked(Strings.Len(fPath) - 1)));
                        }
                        else
                            fPath = standard.GetFileName(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(DS.Tables[0].Rows[item]["file1"], DS.Tables[0].Rows[item]["file2"]), DS.Tables[0].Rows[item]["file3"]))));
                        lstFilesIn.Items.Add(fPath);
                        lstFullPathIn.Items.Add(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(DS.Tables[0].Rows[item]["file1"], DS.Tables[0].Rows[item]["file2"]), DS.Tables[0].Rows[item]["file3"]))));
                    }
                }
                try
                {
                    DS.Dispose();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
            lblTotal.Text = lstFilesIn.Items.Count.ToString() + Interaction.IIf(lstFilesIn.Items.Count == 1, " Item Selected", " Items Selected");
        }

        /// <summary>
        /// Rebuilds filelist.dbf from scratch: replaces it with a copy of the empty fb.dbf template
        /// and inserts one row per entry in lstFullPath.
        /// </summary>
        internal void saveFileList(ref ListBox lstFullPathIn)
        {
            Cursor = Cursors.WaitCursor;

            string SQL;

            if (standard.FileExists(ModFlashBack.DataRoot + "\\filelist.dbf"))
            {
                try
                {
                    // If deleting or copying fails, for example while the table is open, the old
                    // rows are emptied with SQL instead so the inserts below don't duplicate them.
                    FileSystem.Kill(ModFlashBack.DataRoot + "\\filelist.dbf");
                    FileSystem.FileCopy(ModFlashBack.DataRoot + "\\fb.dbf", ModFlashBack.DataRoot + "\\filelist.dbf");
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    SQL = "delete from " + ModFoxAdo.TableLoc(ModFlashBack.DataRoot, "\\filelist.dbf");
                    ModFoxAdo.ExecuteCommand(SQL, ref ModFlashBack.CN);
                    ProjectData.ClearProjectError();
                }
            }
            else
                FileSystem.FileCopy(ModFlashBack.DataRoot + "\\fb.dbf", ModFlashBack.DataRoot + "\\filelist.dbf");

            if (standard.FileExists(ModFlashBack.DataRoot + "\\filelist.dbf"))
            {
                for (int item = 0, loopTo = checked(lstFullPathIn.Items.Count - 1); item <= loopTo; item++)
                {
                    // Each row gets list .T. and the trimmed full path in file1, with file2 and
                    // file3 empty.
                    SQL = "insert into " + ModFoxAdo.TableLoc(ModFlashBack.DataRoot, "filelist.dbf") + " (list,file1,file2,file3) values(.T.,[" + Strings.Trim(lstFullPathIn.Items[item].ToString()) + "],[],[])";
                    ModFoxAdo.ExecuteCommand(SQL, ref ModFlashBack.CN);
                }
            }
            else
            {
                // Reached only when filelist.dbf is still missing after the copy step.
                Cursor = Cursors.Default;
                Interaction.MsgBox("Error Saving File List!", Constants.vbExclamation, "Cannot Save List");
            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// The designer sets KeyPreview, so these keys reach the form from any control: Delete
        /// removes the selected list entries and Escape hides the window to the tray.
        /// </summary>
        private void frmMain_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
                lblDel_Click(RuntimeHelpers.GetObjectValue(sender), e);
            if (e.KeyCode == Keys.Escape)
                lblHide_Click(RuntimeHelpers.GetObjectValue(sender), e);
        }

        /// <summary>
        /// Unchecked uses check image 0 and checked image 1, and each change is saved at once as
        /// the restore logical.
        /// </summary>
        private void chkRestore_CheckedChanged(object sender, EventArgs e)
        {
            if (chkRestore.Checked)
                chkRestore.Image = imlChecks.Images[1];
            else
                chkRestore.Image = imlChecks.Images[0];
            ModFlashBack.SetSetting("restore", ModFoxAdo.GetFoxBool(chkRestore.Checked));
        }

        private void chkRestore_MouseEnter(object sender, EventArgs e)
        {
            // Image 2 is the hover face, shown whatever the checked state; MouseLeave puts back
            // the image for the current state.
            chkRestore.Image = imlChecks.Images[2];
        }

        private void chkRestore_MouseLeave(object sender, EventArgs e)
        {
            if (chkRestore.Checked)
                chkRestore.Image = imlChecks.Images[1];
            else
                chkRestore.Image = imlChecks.Images[0];
        }
        #endregion
    }
}
