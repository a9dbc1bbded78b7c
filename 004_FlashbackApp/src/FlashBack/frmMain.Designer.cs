using System;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace FlashBack
{
    partial class frmMain : global::System.Windows.Forms.Form
    {

        //Form overrides dispose to clean up the component list.
        [global::System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            if (disposing && components is not null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        //Required by the Windows Form Designer

        private global::System.ComponentModel.IContainer components;

        private global::System.Windows.Forms.Label _lblTargetPath;

        internal virtual global::System.Windows.Forms.Label lblTargetPath
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblTargetPath;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _lblTargetPath = value;
            }
        }

        private global::System.Windows.Forms.Timer _tmrLoad;

        internal virtual global::System.Windows.Forms.Timer tmrLoad
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _tmrLoad;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value1 = new EventHandler(tmrLoad_Tick);
                if (_tmrLoad is not null)
                {
                    _tmrLoad.Tick -= value1;
                }

                _tmrLoad = value;
                if (_tmrLoad is not null)
                {
                    _tmrLoad.Tick += value1;
                }
            }
        }

        private global::System.Windows.Forms.NotifyIcon _NotifyIcon1;

        internal virtual global::System.Windows.Forms.NotifyIcon NotifyIcon1
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _NotifyIcon1;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value2 = new EventHandler(NotifyIcon1_DoubleClick);
                if (_NotifyIcon1 is not null)
                {
                    _NotifyIcon1.DoubleClick -= value2;
                }

                _NotifyIcon1 = value;
                if (_NotifyIcon1 is not null)
                {
                    _NotifyIcon1.DoubleClick += value2;
                }
            }
        }

        private global::System.Windows.Forms.FolderBrowserDialog _cdb;

        internal virtual global::System.Windows.Forms.FolderBrowserDialog cdb
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _cdb;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _cdb = value;
            }
        }

        private global::System.Windows.Forms.Label _Label3;

        internal virtual global::System.Windows.Forms.Label Label3
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _Label3;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label3 = value;
            }
        }

        private global::System.Windows.Forms.TextBox _txtBackMax;

        internal virtual global::System.Windows.Forms.TextBox txtBackMax
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _txtBackMax;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value3 = new EventHandler(txtBackMax_TextChanged);
                EventHandler value4 = new EventHandler(txtBackMax_LostFocus);
                if (_txtBackMax is not null)
                {
                    _txtBackMax.TextChanged -= value3;
                    _txtBackMax.LostFocus -= value4;
                }

                _txtBackMax = value;
                if (_txtBackMax is not null)
                {
                    _txtBackMax.TextChanged += value3;
                    _txtBackMax.LostFocus += value4;
                }
            }
        }

        private global::System.Windows.Forms.ContextMenuStrip _mnuNotify;

        internal virtual global::System.Windows.Forms.ContextMenuStrip mnuNotify
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _mnuNotify;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _mnuNotify = value;
            }
        }

        private global::System.Windows.Forms.ToolStripMenuItem _SettingsToolStripMenuItem;

        internal virtual global::System.Windows.Forms.ToolStripMenuItem SettingsToolStripMenuItem
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _SettingsToolStripMenuItem;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value5 = new EventHandler(SettingsToolStripMenuItem_Click);
                if (_SettingsToolStripMenuItem is not null)
                {
                    _SettingsToolStripMenuItem.Click -= value5;
                }

                _SettingsToolStripMenuItem = value;
                if (_SettingsToolStripMenuItem is not null)
                {
                    _SettingsToolStripMenuItem.Click += value5;
                }
            }
        }

        private global::System.Windows.Forms.ToolStripMenuItem _ExitToolStripMenuItem;

        internal virtual global::System.Windows.Forms.ToolStripMenuItem ExitToolStripMenuItem
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _ExitToolStripMenuItem;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value6 = new EventHandler(ExitToolStripMenuItem_Click);
                if (_ExitToolStripMenuItem is not null)
                {
                    _ExitToolStripMenuItem.Click -= value6;
                }

                _ExitToolStripMenuItem = value;
                if (_ExitToolStripMenuItem is not null)
                {
                    _ExitToolStripMenuItem.Click += value6;
                }
            }
        }

        private global::System.Windows.Forms.Label _lblGrab;

        internal virtual global::System.Windows.Forms.Label lblGrab
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblGrab;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                MouseEventHandler value7 = new MouseEventHandler(lblGrab_MouseDown);
                EventHandler value8 = new EventHandler(lblGrab_MouseLeave);
                EventHandler value9 = new EventHandler(lblGrab_MouseEnter);
                MouseEventHandler value10 = new MouseEventHandler(lblGrab_MouseUp);
                MouseEventHandler value11 = new MouseEventHandler(lblGrab_MouseMove);
                if (_lblGrab is not null)
                {
                    _lblGrab.MouseDown -= value7;
                    _lblGrab.MouseLeave -= value8;
                    _lblGrab.MouseEnter -= value9;
                    _lblGrab.MouseUp -= value10;
                    _lblGrab.MouseMove -= value11;
                }

                _lblGrab = value;
                if (_lblGrab is not null)
                {
                    _lblGrab.MouseDown += value7;
                    _lblGrab.MouseLeave += value8;
                    _lblGrab.MouseEnter += value9;
                    _lblGrab.MouseUp += value10;
                    _lblGrab.MouseMove += value11;
                }
            }
        }

        private global::System.Windows.Forms.ImageList _IML1;

        internal virtual global::System.Windows.Forms.ImageList IML1
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _IML1;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _IML1 = value;
            }
        }

        private global::System.Windows.Forms.Label _lblHide;

        internal virtual global::System.Windows.Forms.Label lblHide
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblHide;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value12 = new EventHandler(lblHide_Click);
                EventHandler value13 = new EventHandler(lblHide_MouseLeave);
                EventHandler value14 = new EventHandler(lblHide_MouseEnter);
                if (_lblHide is not null)
                {
                    _lblHide.Click -= value12;
                    _lblHide.MouseLeave -= value13;
                    _lblHide.MouseEnter -= value14;
                }

                _lblHide = value;
                if (_lblHide is not null)
                {
                    _lblHide.Click += value12;
                    _lblHide.MouseLeave += value13;
                    _lblHide.MouseEnter += value14;
                }
            }
        }

        private global::System.Windows.Forms.Label _lblExit;

        internal virtual global::System.Windows.Forms.Label lblExit
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblExit;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value15 = new EventHandler(lblExit_Click);
                EventHandler value16 = new EventHandler(lblExit_MouseLeave);
                EventHandler value17 = new EventHandler(lblExit_MouseEnter);
                if (_lblExit is not null)
                {
                    _lblExit.Click -= value15;
                    _lblExit.MouseLeave -= value16;
                    _lblExit.MouseEnter -= value17;
                }

                _lblExit = value;
                if (_lblExit is not null)
                {
                    _lblExit.Click += value15;
                    _lblExit.MouseLeave += value16;
                    _lblExit.MouseEnter += value17;
                }
            }
        }

        private global::System.Windows.Forms.ImageList _imlSmallBtns;

        internal virtual global::System.Windows.Forms.ImageList imlSmallBtns
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _imlSmallBtns;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _imlSmallBtns = value;
            }
        }

        private global::System.Windows.Forms.Label _lblBackupBrowse;

        internal virtual global::System.Windows.Forms.Label lblBackupBrowse
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblBackupBrowse;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value18 = new EventHandler(lblBackupBrowse_Click);
                EventHandler value19 = new EventHandler(lblBackupBrowse_MouseLeave);
                EventHandler value20 = new EventHandler(lblBackupBrowse_MouseEnter);
                if (_lblBackupBrowse is not null)
                {
                    _lblBackupBrowse.Click -= value18;
                    _lblBackupBrowse.MouseLeave -= value19;
                    _lblBackupBrowse.MouseEnter -= value20;
                }

                _lblBackupBrowse = value;
                if (_lblBackupBrowse is not null)
                {
                    _lblBackupBrowse.Click += value18;
                    _lblBackupBrowse.MouseLeave += value19;
                    _lblBackupBrowse.MouseEnter += value20;
                }
            }
        }

        private global::System.Windows.Forms.PictureBox _PictureBox1;

        internal virtual global::System.Windows.Forms.PictureBox PictureBox1
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _PictureBox1;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _PictureBox1 = value;
            }
        }

        private global::System.Windows.Forms.TextBox _txtBackupPath;

        internal virtual global::System.Windows.Forms.TextBox txtBackupPath
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _txtBackupPath;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value21 = new EventHandler(txtBackupPath_LostFocus);
                if (_txtBackupPath is not null)
                {
                    _txtBackupPath.LostFocus -= value21;
                }

                _txtBackupPath = value;
                if (_txtBackupPath is not null)
                {
                    _txtBackupPath.LostFocus += value21;
                }
            }
        }

        private global::System.Windows.Forms.FolderBrowserDialog _cdbFolders;

        internal virtual global::System.Windows.Forms.FolderBrowserDialog cdbFolders
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _cdbFolders;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _cdbFolders = value;
            }
        }

        private global::System.Windows.Forms.Label _lblBackMax;

        internal virtual global::System.Windows.Forms.Label lblBackMax
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblBackMax;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value22 = new EventHandler(lblBackMax_Click);
                EventHandler value23 = new EventHandler(lblBackMax_MouseLeave);
                EventHandler value24 = new EventHandler(lblBackMax_MouseEnter);
                if (_lblBackMax is not null)
                {
                    _lblBackMax.Click -= value22;
                    _lblBackMax.MouseLeave -= value23;
                    _lblBackMax.MouseEnter -= value24;
                }

                _lblBackMax = value;
                if (_lblBackMax is not null)
                {
                    _lblBackMax.Click += value22;
                    _lblBackMax.MouseLeave += value23;
                    _lblBackMax.MouseEnter += value24;
                }
            }
        }

        private global::System.Windows.Forms.ImageList _imlChecks;

        internal virtual global::System.Windows.Forms.ImageList imlChecks
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _imlChecks;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _imlChecks = value;
            }
        }

        private global::System.Windows.Forms.CheckBox _chkRestore;

        internal virtual global::System.Windows.Forms.CheckBox chkRestore
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _chkRestore;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value25 = new EventHandler(chkRestore_MouseLeave);
                EventHandler value26 = new EventHandler(chkRestore_MouseEnter);
                EventHandler value27 = new EventHandler(chkRestore_CheckedChanged);
                if (_chkRestore is not null)
                {
                    _chkRestore.MouseLeave -= value25;
                    _chkRestore.MouseEnter -= value26;
                    _chkRestore.CheckedChanged -= value27;
                }

                _chkRestore = value;
                if (_chkRestore is not null)
                {
                    _chkRestore.MouseLeave += value25;
                    _chkRestore.MouseEnter += value26;
                    _chkRestore.CheckedChanged += value27;
                }
            }
        }

        private global::System.Windows.Forms.Label _Label7;

        internal virtual global::System.Windows.Forms.Label Label7
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _Label7;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label7 = value;
            }
        }

        private global::System.Windows.Forms.TextBox _txtUSBDrive;

        internal virtual global::System.Windows.Forms.TextBox txtUSBDrive
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _txtUSBDrive;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _txtUSBDrive = value;
            }
        }

        private global::System.Windows.Forms.Label _lblUSBDrive;

        internal virtual global::System.Windows.Forms.Label lblUSBDrive
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblUSBDrive;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value28 = new EventHandler(lblUSBDrive_TextChanged);
                EventHandler value29 = new EventHandler(lblUSBDrive_Click);
                EventHandler value30 = new EventHandler(lblUSBDrive_MouseLeave);
                EventHandler value31 = new EventHandler(lblUSBDrive_MouseEnter);
                if (_lblUSBDrive is not null)
                {
                    _lblUSBDrive.TextChanged -= value28;
                    _lblUSBDrive.Click -= value29;
                    _lblUSBDrive.MouseLeave -= value30;
                    _lblUSBDrive.MouseEnter -= value31;
                }

                _lblUSBDrive = value;
                if (_lblUSBDrive is not null)
                {
                    _lblUSBDrive.TextChanged += value28;
                    _lblUSBDrive.Click += value29;
                    _lblUSBDrive.MouseLeave += value30;
                    _lblUSBDrive.MouseEnter += value31;
                }
            }
        }

        private global::System.Windows.Forms.ImageList _imlLargeBtns;

        internal virtual global::System.Windows.Forms.ImageList imlLargeBtns
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _imlLargeBtns;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _imlLargeBtns = value;
            }
        }

        private global::System.Windows.Forms.Label _lblSaveToUSB;

        internal virtual global::System.Windows.Forms.Label lblSaveToUSB
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblSaveToUSB;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value32 = new EventHandler(lblSaveToUSB_Click);
                EventHandler value33 = new EventHandler(lblSaveToUSB_MouseLeave);
                EventHandler value34 = new EventHandler(lblSaveToUSB_MouseEnter);
                if (_lblSaveToUSB is not null)
                {
                    _lblSaveToUSB.Click -= value32;
                    _lblSaveToUSB.MouseLeave -= value33;
                    _lblSaveToUSB.MouseEnter -= value34;
                }

                _lblSaveToUSB = value;
                if (_lblSaveToUSB is not null)
                {
                    _lblSaveToUSB.Click += value32;
                    _lblSaveToUSB.MouseLeave += value33;
                    _lblSaveToUSB.MouseEnter += value34;
                }
            }
        }

        private global::System.Windows.Forms.Label _lblList;

        internal virtual global::System.Windows.Forms.Label lblList
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblList;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value35 = new EventHandler(lblList_Click);
                EventHandler value36 = new EventHandler(lblList_MouseLeave);
                EventHandler value37 = new EventHandler(lblList_MouseEnter);
                if (_lblList is not null)
                {
                    _lblList.Click -= value35;
                    _lblList.MouseLeave -= value36;
                    _lblList.MouseEnter -= value37;
                }

                _lblList = value;
                if (_lblList is not null)
                {
                    _lblList.Click += value35;
                    _lblList.MouseLeave += value36;
                    _lblList.MouseEnter += value37;
                }
            }
        }

        private global::System.Windows.Forms.ImageList _imlMedBtns;

        internal virtual global::System.Windows.Forms.ImageList imlMedBtns
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _imlMedBtns;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _imlMedBtns = value;
            }
        }

        private global::System.Windows.Forms.Label _lblPath;

        internal virtual global::System.Windows.Forms.Label lblPath
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblPath;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value38 = new EventHandler(lblPath_MouseEnter);
                EventHandler value39 = new EventHandler(lblPath_Click);
                EventHandler value40 = new EventHandler(lblPath_MouseLeave);
                if (_lblPath is not null)
                {
                    _lblPath.MouseEnter -= value38;
                    _lblPath.Click -= value39;
                    _lblPath.MouseLeave -= value40;
                }

                _lblPath = value;
                if (_lblPath is not null)
                {
                    _lblPath.MouseEnter += value38;
                    _lblPath.Click += value39;
                    _lblPath.MouseLeave += value40;
                }
            }
        }

        private global::System.Windows.Forms.Panel _panPath;

        internal virtual global::System.Windows.Forms.Panel panPath
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _panPath;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _panPath = value;
            }
        }

        private global::System.Windows.Forms.Panel _panList;

        internal virtual global::System.Windows.Forms.Panel panList
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _panList;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _panList = value;
            }
        }

        private global::System.Windows.Forms.Timer _tmrFlashButton;

        internal virtual global::System.Windows.Forms.Timer tmrFlashButton
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _tmrFlashButton;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value41 = new EventHandler(tmrFlashButton_Tick);
                if (_tmrFlashButton is not null)
                {
                    _tmrFlashButton.Tick -= value41;
                }

                _tmrFlashButton = value;
                if (_tmrFlashButton is not null)
                {
                    _tmrFlashButton.Tick += value41;
                }
            }
        }

        private global::System.Windows.Forms.Label _lblAdd;

        internal virtual global::System.Windows.Forms.Label lblAdd
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblAdd;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value42 = new EventHandler(lblAdd_Click);
                EventHandler value43 = new EventHandler(lblAdd_MouseLeave);
                EventHandler value44 = new EventHandler(lblAdd_MouseEnter);
                if (_lblAdd is not null)
                {
                    _lblAdd.Click -= value42;
                    _lblAdd.MouseLeave -= value43;
                    _lblAdd.MouseEnter -= value44;
                }

                _lblAdd = value;
                if (_lblAdd is not null)
                {
                    _lblAdd.Click += value42;
                    _lblAdd.MouseLeave += value43;
                    _lblAdd.MouseEnter += value44;
                }
            }
        }

        private global::System.Windows.Forms.ImageList _imlSideBtns;

        internal virtual global::System.Windows.Forms.ImageList imlSideBtns
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _imlSideBtns;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _imlSideBtns = value;
            }
        }

        private global::System.Windows.Forms.Label _lblDel;

        internal virtual global::System.Windows.Forms.Label lblDel
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblDel;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value45 = new EventHandler(lblDel_Click);
                EventHandler value46 = new EventHandler(lblDel_MouseLeave);
                EventHandler value47 = new EventHandler(lblDel_MouseEnter);
                if (_lblDel is not null)
                {
                    _lblDel.Click -= value45;
                    _lblDel.MouseLeave -= value46;
                    _lblDel.MouseEnter -= value47;
                }

                _lblDel = value;
                if (_lblDel is not null)
                {
                    _lblDel.Click += value45;
                    _lblDel.MouseLeave += value46;
                    _lblDel.MouseEnter += value47;
                }
            }
        }

        private global::System.Windows.Forms.Panel _Panel1;

        internal virtual global::System.Windows.Forms.Panel Panel1
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _Panel1;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Panel1 = value;
            }
        }

        private global::System.Windows.Forms.ListBox _lstFiles;

        internal virtual global::System.Windows.Forms.ListBox lstFiles
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lstFiles;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _lstFiles = value;
            }
        }

        private global::System.Windows.Forms.ListBox _lstFullPath;

        internal virtual global::System.Windows.Forms.ListBox lstFullPath
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lstFullPath;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _lstFullPath = value;
            }
        }

        private global::System.Windows.Forms.OpenFileDialog _cdbFile;

        internal virtual global::System.Windows.Forms.OpenFileDialog cdbFile
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _cdbFile;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _cdbFile = value;
            }
        }

        private global::System.Windows.Forms.Label _lblTotFiles;

        internal virtual global::System.Windows.Forms.Label lblTotFiles
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblTotFiles;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _lblTotFiles = value;
            }
        }

        private global::System.Windows.Forms.Label _lblMoreOptions;

        internal virtual global::System.Windows.Forms.Label lblMoreOptions
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblMoreOptions;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value48 = new EventHandler(lblMoreOptions_Click);
                EventHandler value49 = new EventHandler(lblMoreOptions_MouseLeave);
                EventHandler value50 = new EventHandler(lblMoreOptions_MouseEnter);
                if (_lblMoreOptions is not null)
                {
                    _lblMoreOptions.Click -= value48;
                    _lblMoreOptions.MouseLeave -= value49;
                    _lblMoreOptions.MouseEnter -= value50;
                }

                _lblMoreOptions = value;
                if (_lblMoreOptions is not null)
                {
                    _lblMoreOptions.Click += value48;
                    _lblMoreOptions.MouseLeave += value49;
                    _lblMoreOptions.MouseEnter += value50;
                }
            }
        }

        private global::System.Windows.Forms.ImageList _imlFileList;

        internal virtual global::System.Windows.Forms.ImageList imlFileList
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _imlFileList;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _imlFileList = value;
            }
        }

        private global::System.Windows.Forms.Label _lblDir;

        internal virtual global::System.Windows.Forms.Label lblDir
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblDir;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value51 = new EventHandler(lblDir_Click);
                EventHandler value52 = new EventHandler(lblDir_MouseLeave);
                EventHandler value53 = new EventHandler(lblDir_MouseEnter);
                if (_lblDir is not null)
                {
                    _lblDir.Click -= value51;
                    _lblDir.MouseLeave -= value52;
                    _lblDir.MouseEnter -= value53;
                }

                _lblDir = value;
                if (_lblDir is not null)
                {
                    _lblDir.Click += value51;
                    _lblDir.MouseLeave += value52;
                    _lblDir.MouseEnter += value53;
                }
            }
        }

        private global::System.Windows.Forms.Label _lblDemo;

        internal virtual global::System.Windows.Forms.Label lblDemo
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblDemo;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value54 = new EventHandler(lblDemo_Click);
                if (_lblDemo is not null)
                {
                    _lblDemo.Click -= value54;
                }

                _lblDemo = value;
                if (_lblDemo is not null)
                {
                    _lblDemo.Click += value54;
                }
            }
        }

        private global::System.Windows.Forms.Label _lblWizard;

        internal virtual global::System.Windows.Forms.Label lblWizard
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _lblWizard;
            }
            [global::System.Diagnostics.DebuggerNonUserCode(), global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value55 = new EventHandler(lblWizard_Click);
                EventHandler value56 = new EventHandler(lblWizard_MouseLeave);
                EventHandler value57 = new EventHandler(lblWizard_MouseEnter);
                if (_lblWizard is not null)
                {
                    _lblWizard.Click -= value55;
                    _lblWizard.MouseLeave -= value56;
                    _lblWizard.MouseEnter -= value57;
                }

                _lblWizard = value;
                if (_lblWizard is not null)
                {
                    _lblWizard.Click += value55;
                    _lblWizard.MouseLeave += value56;
                    _lblWizard.MouseEnter += value57;
                }
            }
        }

        [global::System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.components = new global::System.ComponentModel.Container();
            global::System.ComponentModel.ComponentResourceManager resources = new global::System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.lblTargetPath = new global::System.Windows.Forms.Label();
            this.IML1 = new global::System.Windows.Forms.ImageList(this.components);
            this.tmrLoad = new global::System.Windows.Forms.Timer(this.components);
            this.NotifyIcon1 = new global::System.Windows.Forms.NotifyIcon(this.components);
            this.cdb = new global::System.Windows.Forms.FolderBrowserDialog();
            this.imlChecks = new global::System.Windows.Forms.ImageList(this.components);
            this.Label3 = new global::System.Windows.Forms.Label();
            this.txtBackMax = new global::System.Windows.Forms.TextBox();
            this.mnuNotify = new global::System.Windows.Forms.ContextMenuStrip(this.components);
            this.SettingsToolStripMenuItem = new global::System.Windows.Forms.ToolStripMenuItem();
            this.ExitToolStripMenuItem = new global::System.Windows.Forms.ToolStripMenuItem();
            this.lblGrab = new global::System.Windows.Forms.Label();
            this.lblHide = new global::System.Windows.Forms.Label();
            this.lblExit = new global::System.Windows.Forms.Label();
            this.imlSmallBtns = new global::System.Windows.Forms.ImageList(this.components);
            this.lblBackupBrowse = new global::System.Windows.Forms.Label();
            this.PictureBox1 = new global::System.Windows.Forms.PictureBox();
            this.txtBackupPath = new global::System.Windows.Forms.TextBox();
            this.cdbFolders = new global::System.Windows.Forms.FolderBrowserDialog();
            this.lblBackMax = new global::System.Windows.Forms.Label();
            this.chkRestore = new global::System.Windows.Forms.CheckBox();
            this.Label7 = new global::System.Windows.Forms.Label();
            this.txtUSBDrive = new global::System.Windows.Forms.TextBox();
            this.lblUSBDrive = new global::System.Windows.Forms.Label();
            this.imlLargeBtns = new global::System.Windows.Forms.ImageList(this.components);
            this.lblSaveToUSB = new global::System.Windows.Forms.Label();
            this.lblList = new global::System.Windows.Forms.Label();
            this.imlMedBtns = new global::System.Windows.Forms.ImageList(this.components);
            this.lblPath = new global::System.Windows.Forms.Label();
            this.panPath = new global::System.Windows.Forms.Panel();
            this.panList = new global::System.Windows.Forms.Panel();
            this.lblTotFiles = new global::System.Windows.Forms.Label();
            this.lstFullPath = new global::System.Windows.Forms.ListBox();
            this.Panel1 = new global::System.Windows.Forms.Panel();
            this.lstFiles = new global::System.Windows.Forms.ListBox();
            this.lblDel = new global::System.Windows.Forms.Label();
            this.imlSideBtns = new global::System.Windows.Forms.ImageList(this.components);
            this.lblAdd = new global::System.Windows.Forms.Label();
            this.lblDir = new global::System.Windows.Forms.Label();
            this.tmrFlashButton = new global::System.Windows.Forms.Timer(this.components);
            this.cdbFile = new global::System.Windows.Forms.OpenFileDialog();
            this.lblMoreOptions = new global::System.Windows.Forms.Label();
            this.imlFileList = new global::System.Windows.Forms.ImageList(this.components);
            this.lblDemo = new global::System.Windows.Forms.Label();
            this.lblWizard = new global::System.Windows.Forms.Label();
            this.mnuNotify.SuspendLayout();
            ((global::System.ComponentModel.ISupportInitialize)this.PictureBox1).BeginInit();
            this.panPath.SuspendLayout();
            this.panList.SuspendLayout();
            this.Panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblTargetPath
            // 
            this.lblTargetPath.AutoSize = true;
            this.lblTargetPath.BackColor = global::System.Drawing.Color.Transparent;
            this.lblTargetPath.Font = new global::System.Drawing.Font("Verdana", 10f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, Conversions.ToByte("0"));
            this.lblTargetPath.Location = new global::System.Drawing.Point(17, 35);
            this.lblTargetPath.Name = "lblTargetPath";
            this.lblTargetPath.Size = new global::System.Drawing.Size(116, 17);
            this.lblTargetPath.TabIndex = 4;
            this.lblTargetPath.Text = "Backup From:";
            // 
            // IML1
            // 
            this.IML1.ImageStream = (global::System.Windows.Forms.ImageListStreamer)resources.GetObject("IML1.ImageStream");
            this.IML1.TransparentColor = global::System.Drawing.Color.Empty;
            this.IML1.Images.SetKeyName(0, "btnHideA0.bmp");
            this.IML1.Images.SetKeyName(1, "btnHideA1.bmp");
            this.IML1.Images.SetKeyName(2, "btnExitA0.bmp");
            this.IML1.Images.SetKeyName(3, "btnExitA1.bmp");
            this.IML1.Images.SetKeyName(4, "PlusMinus0.bmp");
            this.IML1.Images.SetKeyName(5, "PlusMinus1.bmp");
            this.IML1.Images.SetKeyName(6, "PlusMinus2.bmp");
            // 
            // tmrLoad
            // 
            this.tmrLoad.Enabled = true;
            this.tmrLoad.Interval = 10;
            // 
            // NotifyIcon1
            // 
            this.NotifyIcon1.Text = "NotifyIcon1";
            this.NotifyIcon1.Visible = true;
            // 
            // imlChecks
            // 
            this.imlChecks.ImageStream = (global::System.Windows.Forms.ImageListStreamer)resources.GetObject("imlChecks.ImageStream");
            this.imlChecks.TransparentColor = global::System.Drawing.Color.Transparent;
            this.imlChecks.Images.SetKeyName(0, "unchecked.bmp");
            this.imlChecks.Images.SetKeyName(1, "checked.bmp");
            this.imlChecks.Images.SetKeyName(2, "fadedcheck.bmp");
            // 
            // Label3
            // 
            this.Label3.AutoSize = true;
            this.Label3.BackColor = global::System.Drawing.Color.Transparent;
            this.Label3.Font = new global::System.Drawing.Font("Verdana", 10f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, Conversions.ToByte("0"));
            this.Label3.Location = new global::System.Drawing.Point(22, 245);
            this.Label3.Name = "Label3";
            this.Label3.Size = new global::System.Drawing.Size(84, 17);
            this.Label3.TabIndex = 10;
            this.Label3.Text = "Max Files:";
            // 
            // txtBackMax
            // 
            this.txtBackMax.BackColor = global::System.Drawing.Color.White;
            this.txtBackMax.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
            this.txtBackMax.Font = new global::System.Drawing.Font("Verdana", 10f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, Conversions.ToByte("0"));
            this.txtBackMax.ForeColor = global::System.Drawing.Color.Black;
            this.txtBackMax.Location = new global::System.Drawing.Point(149, 245);
            this.txtBackMax.Name = "txtBackMax";
            this.txtBackMax.ReadOnly = true;
            this.txtBackMax.Size = new global::System.Drawing.Size(33, 17);
            this.txtBackMax.TabIndex = 9;
            this.txtBackMax.TabStop = false;
            this.txtBackMax.Text = "0";
            this.txtBackMax.TextAlign = global::System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // mnuNotify
            // 
            this.mnuNotify.Items.AddRange(new global::System.Windows.Forms.ToolStripItem[] { this.SettingsToolStripMenuItem, this.ExitToolStripMenuItem });
            this.mnuNotify.Name = "mnuNotify";
            this.mnuNotify.Size = new global::System.Drawing.Size(133, 48);
            // 
            // SettingsToolStripMenuItem
            // 
            this.SettingsToolStripMenuItem.Font = new global::System.Drawing.Font("Tahoma", 8.25f, global::System.Drawing.FontStyle.Bold);
            this.SettingsToolStripMenuItem.Image = (global::System.Drawing.Image)resources.GetObject("SettingsToolStripMenuItem.Image");
            this.SettingsToolStripMenuItem.Name = "SettingsToolStripMenuItem";
            this.SettingsToolStripMenuItem.Size = new global::System.Drawing.Size(132, 22);
            this.SettingsToolStripMenuItem.Text = "&Settings";
            // 
            // ExitToolStripMenuItem
            // 
            this.ExitToolStripMenuItem.Name = "ExitToolStripMenuItem";
            this.ExitToolStripMenuItem.Size = new global::System.Drawing.Size(132, 22);
            this.ExitToolStripMenuItem.Text = "E&xit";
            // 
            // lblGrab
            // 
            this.lblGrab.BackColor = global::System.Drawing.Color.Transparent;
            this.lblGrab.Location = new global::System.Drawing.Point(14, 2);
            this.lblGrab.Name = "lblGrab";
            this.lblGrab.Size = new global::System.Drawing.Size(491, 23);
            this.lblGrab.TabIndex = 11;
            // 
            // lblHide
            // 
            this.lblHide.BackColor = global::System.Drawing.Color.Transparent;
            this.lblHide.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblHide.ImageIndex = 0;
            this.lblHide.ImageList = this.IML1;
            this.lblHide.Location = new global::System.Drawing.Point(310, 239);
            this.lblHide.Name = "lblHide";
            this.lblHide.Size = new global::System.Drawing.Size(85, 30);
            this.lblHide.TabIndex = 12;
            // 
            // lblExit
            // 
            this.lblExit.BackColor = global::System.Drawing.Color.Transparent;
            this.lblExit.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblExit.ImageIndex = 2;
            this.lblExit.ImageList = this.IML1;
            this.lblExit.Location = new global::System.Drawing.Point(409, 239);
            this.lblExit.Name = "lblExit";
            this.lblExit.Size = new global::System.Drawing.Size(85, 30);
            this.lblExit.TabIndex = 13;
            // 
            // imlSmallBtns
            // 
            this.imlSmallBtns.ImageStream = (global::System.Windows.Forms.ImageListStreamer)resources.GetObject("imlSmallBtns.ImageStream");
            this.imlSmallBtns.TransparentColor = global::System.Drawing.Color.Lime;
            this.imlSmallBtns.Images.SetKeyName(0, "btnDot0.bmp");
            this.imlSmallBtns.Images.SetKeyName(1, "btnDot1.bmp");
            // 
            // lblBackupBrowse
            // 
            this.lblBackupBrowse.BackColor = global::System.Drawing.Color.Transparent;
            this.lblBackupBrowse.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblBackupBrowse.ImageIndex = 0;
            this.lblBackupBrowse.ImageList = this.imlSmallBtns;
            this.lblBackupBrowse.Location = new global::System.Drawing.Point(450, 5);
            this.lblBackupBrowse.Name = "lblBackupBrowse";
            this.lblBackupBrowse.Size = new global::System.Drawing.Size(30, 18);
            this.lblBackupBrowse.TabIndex = 14;
            // 
            // PictureBox1
            // 
            this.PictureBox1.Image = (global::System.Drawing.Image)resources.GetObject("PictureBox1.Image");
            this.PictureBox1.ImageLocation = "";
            this.PictureBox1.Location = new global::System.Drawing.Point(5, 3);
            this.PictureBox1.Name = "PictureBox1";
            this.PictureBox1.Size = new global::System.Drawing.Size(439, 21);
            this.PictureBox1.TabIndex = 16;
            this.PictureBox1.TabStop = false;
            // 
            // txtBackupPath
            // 
            this.txtBackupPath.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
            this.txtBackupPath.Location = new global::System.Drawing.Point(11, 8);
            this.txtBackupPath.Name = "txtBackupPath";
            this.txtBackupPath.Size = new global::System.Drawing.Size(422, 14);
            this.txtBackupPath.TabIndex = 0;
            // 
            // lblBackMax
            // 
            this.lblBackMax.BackColor = global::System.Drawing.Color.Transparent;
            this.lblBackMax.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblBackMax.ImageIndex = 4;
            this.lblBackMax.ImageList = this.IML1;
            this.lblBackMax.Location = new global::System.Drawing.Point(121, 238);
            this.lblBackMax.Name = "lblBackMax";
            this.lblBackMax.Size = new global::System.Drawing.Size(85, 30);
            this.lblBackMax.TabIndex = 21;


            this.chkRestore.Appearance = global::System.Windows.Forms.Appearance.Button;
            this.chkRestore.BackColor = global::System.Drawing.Color.Transparent;
            this.chkRestore.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.chkRestore.FlatAppearance.BorderSize = 0;
            this.chkRestore.FlatAppearance.CheckedBackColor = global::System.Drawing.Color.Transparent;
            this.chkRestore.FlatAppearance.MouseDownBackColor = global::System.Drawing.Color.Transparent;
            this.chkRestore.FlatAppearance.MouseOverBackColor = global::System.Drawing.Color.Transparent;
            this.chkRestore.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
            this.chkRestore.Font = new global::System.Drawing.Font("Verdana", 10f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, Conversions.ToByte("0"));
            this.chkRestore.ImageAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
            this.chkRestore.ImageIndex = 0;
            this.chkRestore.ImageList = this.imlChecks;
            this.chkRestore.Location = new global::System.Drawing.Point(19, 160);
            this.chkRestore.Name = "chkRestore";
            this.chkRestore.Size = new global::System.Drawing.Size(180, 23);
            this.chkRestore.TabIndex = 22;
            this.chkRestore.Text = "Restore Mode";
            this.chkRestore.TextAlign = global::System.Drawing.ContentAlignment.MiddleCenter;
            this.chkRestore.UseVisualStyleBackColor = false;
            // 
            // Label7
            // 
            this.Label7.AutoSize = true;
            this.Label7.BackColor = global::System.Drawing.Color.Transparent;
            this.Label7.Font = new global::System.Drawing.Font("Verdana", 10f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, Conversions.ToByte("0"));
            this.Label7.Location = new global::System.Drawing.Point(22, 206);
            this.Label7.Name = "Label7";
            this.Label7.Size = new global::System.Drawing.Size(91, 17);
            this.Label7.TabIndex = 24;
            this.Label7.Text = "USB Drive:";
            // 
            // txtUSBDrive
            // 
            this.txtUSBDrive.BackColor = global::System.Drawing.Color.White;
            this.txtUSBDrive.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
            this.txtUSBDrive.Font = new global::System.Drawing.Font("Verdana", 10f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, Conversions.ToByte("0"));
            this.txtUSBDrive.Location = new global::System.Drawing.Point(149, 205);
            this.txtUSBDrive.Name = "txtUSBDrive";
            this.txtUSBDrive.ReadOnly = true;
            this.txtUSBDrive.Size = new global::System.Drawing.Size(33, 17);
            this.txtUSBDrive.TabIndex = 25;
            this.txtUSBDrive.TabStop = false;
            this.txtUSBDrive.Text = "D";
            this.txtUSBDrive.TextAlign = global::System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lblUSBDrive
            // 
            this.lblUSBDrive.BackColor = global::System.Drawing.Color.Transparent;
            this.lblUSBDrive.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblUSBDrive.ImageIndex = 4;
            this.lblUSBDrive.ImageList = this.IML1;
            this.lblUSBDrive.Location = new global::System.Drawing.Point(121, 198);
            this.lblUSBDrive.Name = "lblUSBDrive";
            this.lblUSBDrive.Size = new global::System.Drawing.Size(85, 30);
            this.lblUSBDrive.TabIndex = 26;


            this.imlLargeBtns.ImageStream = (global::System.Windows.Forms.ImageListStreamer)resources.GetObject("imlLargeBtns.ImageStream");
            this.imlLargeBtns.TransparentColor = global::System.Drawing.Color.Lime;
            this.imlLargeBtns.Images.SetKeyName(0, "btnSaveToUSB0.bmp");
            this.imlLargeBtns.Images.SetKeyName(1, "btnSaveToUSB1.bmp");
            this.imlLargeBtns.Images.SetKeyName(2, "btnClearFromUSB0.bmp");
            this.imlLargeBtns.Images.SetKeyName(3, "btnClearFromUSB1.bmp");
            this.imlLargeBtns.Images.SetKeyName(4, "btnMoreOptions0.bmp");
            this.imlLargeBtns.Images.SetKeyName(5, "btnMoreOptions1.bmp");
            this.imlLargeBtns.Images.SetKeyName(6, "btnWizard0.bmp");
            this.imlLargeBtns.Images.SetKeyName(7, "btnWizard1.bmp");
            // 
            // lblSaveToUSB
            // 
            this.lblSaveToUSB.BackColor = global::System.Drawing.Color.Transparent;
            this.lblSaveToUSB.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblSaveToUSB.ImageIndex = 0;
            this.lblSaveToUSB.ImageList = this.imlLargeBtns;
            this.lblSaveToUSB.Location = new global::System.Drawing.Point(336, 123);
            this.lblSaveToUSB.Name = "lblSaveToUSB";
            this.lblSaveToUSB.Size = new global::System.Drawing.Size(171, 24);
            this.lblSaveToUSB.TabIndex = 27;


            this.lblList.BackColor = global::System.Drawing.Color.Transparent;
            this.lblList.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblList.ImageIndex = 0;
            this.lblList.ImageList = this.imlMedBtns;
            this.lblList.Location = new global::System.Drawing.Point(212, 31);
            this.lblList.Name = "lblList";
            this.lblList.Size = new global::System.Drawing.Size(68, 24);
            this.lblList.TabIndex = 30;
            // 
            // imlMedBtns
            // 
            this.imlMedBtns.ImageStream = (global::System.Windows.Forms.ImageListStreamer)resources.GetObject("imlMedBtns.ImageStream");
            this.imlMedBtns.TransparentColor = global::System.Drawing.Color.Lime;
            this.imlMedBtns.Images.SetKeyName(0, "btnList0.bmp");
            this.imlMedBtns.Images.SetKeyName(1, "btnList1.bmp");
            this.imlMedBtns.Images.SetKeyName(2, "btnPath0.bmp");
            this.imlMedBtns.Images.SetKeyName(3, "btnPath1.bmp");
            // 
            // lblPath
            // 
            this.lblPath.BackColor = global::System.Drawing.Color.Transparent;
            this.lblPath.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblPath.ImageIndex = 3;
            this.lblPath.ImageList = this.imlMedBtns;
            this.lblPath.Location = new global::System.Drawing.Point(138, 31);
            this.lblPath.Name = "lblPath";
            this.lblPath.Size = new global::System.Drawing.Size(68, 24);
            this.lblPath.TabIndex = 31;
            // 
            // panPath
            // 
            this.panPath.BackColor = global::System.Drawing.Color.Transparent;
            this.panPath.Controls.Add(this.lblBackupBrowse);
            this.panPath.Controls.Add(this.txtBackupPath);
            this.panPath.Controls.Add(this.PictureBox1);
            this.panPath.Location = new global::System.Drawing.Point(17, 59);
            this.panPath.Name = "panPath";
            this.panPath.Size = new global::System.Drawing.Size(488, 87);
            this.panPath.TabIndex = 32;
            // 
            // panList
            // 
            this.panList.BackColor = global::System.Drawing.Color.Transparent;
            this.panList.Controls.Add(this.lblTotFiles);
            this.panList.Controls.Add(this.lstFullPath);
            this.panList.Controls.Add(this.Panel1);
            this.panList.Controls.Add(this.lblDel);
            this.panList.Controls.Add(this.lblAdd);
            this.panList.Controls.Add(this.lblDir);
            this.panList.Location = new global::System.Drawing.Point(17, 57);
            this.panList.Name = "panList";
            this.panList.Size = new global::System.Drawing.Size(491, 90);
            this.panList.TabIndex = 33;
            this.panList.Visible = false;
            // 
            // lblTotFiles
            // 
            this.lblTotFiles.BackColor = global::System.Drawing.Color.Transparent;
            this.lblTotFiles.Font = new global::System.Drawing.Font("Verdana", 10f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, Conversions.ToByte("0"));
            this.lblTotFiles.Location = new global::System.Drawing.Point(313, 38);
            this.lblTotFiles.Name = "lblTotFiles";
            this.lblTotFiles.Size = new global::System.Drawing.Size(173, 17);
            this.lblTotFiles.TabIndex = 16;
            this.lblTotFiles.Text = "0 Items Selected";
            this.lblTotFiles.TextAlign = global::System.Drawing.ContentAlignment.TopCenter;
            // 
            // lstFullPath
            // 
            this.lstFullPath.BorderStyle = global::System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstFullPath.FormattingEnabled = true;
            this.lstFullPath.Location = new global::System.Drawing.Point(466, 4);
            this.lstFullPath.Name = "lstFullPath";
            this.lstFullPath.RightToLeft = global::System.Windows.Forms.RightToLeft.Yes;
            this.lstFullPath.Size = new global::System.Drawing.Size(19, 15);
            this.lstFullPath.TabIndex = 1;
            this.lstFullPath.Visible = false;
            // 
            // Panel1
            // 
            this.Panel1.BackgroundImage = (global::System.Drawing.Image)resources.GetObject("Panel1.BackgroundImage");
            this.Panel1.BackgroundImageLayout = global::System.Windows.Forms.ImageLayout.Center;
            this.Panel1.Controls.Add(this.lstFiles);
            this.Panel1.Location = new global::System.Drawing.Point(0, 3);
            this.Panel1.Name = "Panel1";
            this.Panel1.Size = new global::System.Drawing.Size(281, 85);
            this.Panel1.TabIndex = 15;
            // 
            // lstFiles
            // 
            this.lstFiles.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
            this.lstFiles.FormattingEnabled = true;
            this.lstFiles.Location = new global::System.Drawing.Point(12, 6);
            this.lstFiles.Name = "lstFiles";
            this.lstFiles.SelectionMode = global::System.Windows.Forms.SelectionMode.MultiExtended;
            this.lstFiles.Size = new global::System.Drawing.Size(259, 78);
            this.lstFiles.TabIndex = 0;


            this.lblDel.BackColor = global::System.Drawing.Color.Transparent;
            this.lblDel.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblDel.ImageIndex = 2;
            this.lblDel.ImageList = this.imlSideBtns;
            this.lblDel.Location = new global::System.Drawing.Point(281, 60);
            this.lblDel.Name = "lblDel";
            this.lblDel.Size = new global::System.Drawing.Size(24, 20);
            this.lblDel.TabIndex = 14;
            // 
            // imlSideBtns
            // 
            this.imlSideBtns.ImageStream = (global::System.Windows.Forms.ImageListStreamer)resources.GetObject("imlSideBtns.ImageStream");
            this.imlSideBtns.TransparentColor = global::System.Drawing.Color.Lime;
            this.imlSideBtns.Images.SetKeyName(0, "btnAdd0.bmp");
            this.imlSideBtns.Images.SetKeyName(1, "btnAdd1.bmp");
            this.imlSideBtns.Images.SetKeyName(2, "btnDel0.bmp");
            this.imlSideBtns.Images.SetKeyName(3, "btnDel1.bmp");
            this.imlSideBtns.Images.SetKeyName(4, "btnDir0.bmp");
            this.imlSideBtns.Images.SetKeyName(5, "btnDir1.bmp");
            // 
            // lblAdd
            // 
            this.lblAdd.BackColor = global::System.Drawing.Color.Transparent;
            this.lblAdd.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblAdd.ImageIndex = 0;
            this.lblAdd.ImageList = this.imlSideBtns;
            this.lblAdd.Location = new global::System.Drawing.Point(281, 12);
            this.lblAdd.Name = "lblAdd";
            this.lblAdd.Size = new global::System.Drawing.Size(24, 20);
            this.lblAdd.TabIndex = 13;
            // 
            // lblDir
            // 
            this.lblDir.BackColor = global::System.Drawing.Color.Transparent;
            this.lblDir.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblDir.ImageIndex = 4;
            this.lblDir.ImageList = this.imlSideBtns;
            this.lblDir.Location = new global::System.Drawing.Point(281, 36);
            this.lblDir.Name = "lblDir";
            this.lblDir.Size = new global::System.Drawing.Size(24, 20);
            this.lblDir.TabIndex = 17;
            // 
            // tmrFlashButton
            // 
            this.tmrFlashButton.Interval = 200;
            // 
            // cdbFile
            // 
            this.cdbFile.Multiselect = true;
            this.cdbFile.Title = "Choose file(s)...";


            this.lblMoreOptions.BackColor = global::System.Drawing.Color.Transparent;
            this.lblMoreOptions.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblMoreOptions.ImageIndex = 4;
            this.lblMoreOptions.ImageList = this.imlLargeBtns;
            this.lblMoreOptions.Location = new global::System.Drawing.Point(317, 198);
            this.lblMoreOptions.Name = "lblMoreOptions";
            this.lblMoreOptions.Size = new global::System.Drawing.Size(171, 24);
            this.lblMoreOptions.TabIndex = 34;
            // 
            // imlFileList
            // 
            this.imlFileList.ColorDepth = global::System.Windows.Forms.ColorDepth.Depth24Bit;
            this.imlFileList.ImageSize = new global::System.Drawing.Size(16, 16);
            this.imlFileList.TransparentColor = global::System.Drawing.Color.Transparent;
            // 
            // lblDemo
            // 
            this.lblDemo.BackColor = global::System.Drawing.Color.Transparent;
            this.lblDemo.Font = new global::System.Drawing.Font("Courier New", 11.25f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, Conversions.ToByte("0"));
            this.lblDemo.ForeColor = global::System.Drawing.Color.IndianRed;
            this.lblDemo.Location = new global::System.Drawing.Point(284, 31);
            this.lblDemo.Name = "lblDemo";
            this.lblDemo.Size = new global::System.Drawing.Size(222, 23);
            this.lblDemo.TabIndex = 35;
            this.lblDemo.Text = "Registered Copy";
            this.lblDemo.TextAlign = global::System.Drawing.ContentAlignment.MiddleRight;



            this.lblWizard.BackColor = global::System.Drawing.Color.Transparent;
            this.lblWizard.Cursor = global::System.Windows.Forms.Cursors.Hand;
            this.lblWizard.ImageIndex = 6;
            this.lblWizard.ImageList = this.imlLargeBtns;
            this.lblWizard.Location = new global::System.Drawing.Point(317, 165);
            this.lblWizard.Name = "lblWizard";
            this.lblWizard.Size = new global::System.Drawing.Size(171, 24);
            this.lblWizard.TabIndex = 36;


            this.AutoScaleDimensions = new global::System.Drawing.SizeF(7f, 13f);
            this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = (global::System.Drawing.Image)resources.GetObject("$this.BackgroundImage");
            this.BackgroundImageLayout = global::System.Windows.Forms.ImageLayout.Center;
            this.ClientSize = new global::System.Drawing.Size(518, 289);
            this.Controls.Add(this.lblDemo);
            this.Controls.Add(this.lblSaveToUSB);
            this.Controls.Add(this.lblPath);
            this.Controls.Add(this.lblList);
            this.Controls.Add(this.lblGrab);
            this.Controls.Add(this.txtUSBDrive);
            this.Controls.Add(this.txtBackMax);
            this.Controls.Add(this.lblExit);
            this.Controls.Add(this.lblWizard);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.lblBackMax);
            this.Controls.Add(this.lblTargetPath);
            this.Controls.Add(this.lblUSBDrive);
            this.Controls.Add(this.lblHide);
            this.Controls.Add(this.panList);
            this.Controls.Add(this.panPath);
            this.Controls.Add(this.Label7);
            this.Controls.Add(this.chkRestore);
            this.Controls.Add(this.lblMoreOptions);
            this.Font = new global::System.Drawing.Font("Verdana", 8.25f, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Point, Conversions.ToByte("0"));
            this.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.None;
            this.Icon = (global::System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Flash Back (r)";
            this.TransparencyKey = global::System.Drawing.Color.Lime;
            this.mnuNotify.ResumeLayout(false);
            ((global::System.ComponentModel.ISupportInitialize)this.PictureBox1).EndInit();
            this.panPath.ResumeLayout(false);
            this.panPath.PerformLayout();
            this.panList.ResumeLayout(false);
            this.Panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
