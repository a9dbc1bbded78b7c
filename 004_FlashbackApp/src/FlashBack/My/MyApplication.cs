using System;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;

namespace FlashBack.My
{
	/// <summary>
	/// The program's start, as a VB Windows Forms application: frmMain is the main form, and the
	/// program ends when it closes. Only one copy runs at a time (as frmMain says): a second start
	/// hands over to the running one and ends.
	/// </summary>
	internal class MyApplication : WindowsFormsApplicationBase
	{
		public MyApplication() : base(AuthenticationMode.Windows)
		{
			IsSingleInstance = true;
			EnableVisualStyles = true;
			ShutdownStyle = ShutdownMode.AfterMainFormCloses;
		}

		[STAThread]
		internal static void Main(string[] Args)
		{
			// The Windows host stand-in (stubs/WinHost): drive letters and device broadcasts.
			WinHost.Start();
			MyProject.Application.Run(Args);
		}

		/// <summary>
		/// The hidden window that gets the drive's arrival and removal messages.
		/// </summary>
		private frmDetectDrive m_frmDetectDrive;

		protected override void OnCreateMainForm()
		{
			m_frmDetectDrive = new frmDetectDrive();
			MainForm = MyProject.Forms.frmMain;
		}
	}

	/// <summary>
	/// My.Application and My.Forms: the default instance of each form, made when first used and
	/// made again once disposed.
	/// </summary>
	internal static class MyProject
	{
		private static MyApplication m_Application;
		private static readonly MyForms m_Forms = new MyForms();

		internal static MyApplication Application
		{
			get
			{
				if (m_Application == null)
				{
					m_Application = new MyApplication();
				}
				return m_Application;
			}
		}

		internal static MyForms Forms
		{
			get { return m_Forms; }
		}

		internal sealed class MyForms
		{
			private frmMain m_frmMain;
			private frmData m_frmData;
			private frmReg m_frmReg;
			private frmWizard m_frmWizard;
			private frmSettings m_frmSettings;

			public frmMain frmMain
			{
				get { return m_frmMain = Create__Instance__(m_frmMain); }
			}

			public frmData frmData
			{
				get { return m_frmData = Create__Instance__(m_frmData); }
			}

			public frmReg frmReg
			{
				get { return m_frmReg = Create__Instance__(m_frmReg); }
			}

			public frmWizard frmWizard
			{
				get { return m_frmWizard = Create__Instance__(m_frmWizard); }
			}

			public frmSettings frmSettings
			{
				get { return m_frmSettings = Create__Instance__(m_frmSettings); }
			}

			private static T Create__Instance__<T>(T Instance) where T : Form, new()
			{
				if (Instance == null || Instance.IsDisposed)
				{
					return new T();
				}
				return Instance;
			}
		}
	}
}
