using System;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace FlashBack
{
	/// <summary>
	/// The program's module: the shared connection and tables, the settings row, the trial and
	/// the registration.
	/// </summary>
	[StandardModule]
	sealed class ModFlashBack
	{
		/// <summary>
		/// Folder of the program's tables: tblsettings, the fb.dbf template and filelist.dbf.
		/// </summary>
		public static string DataRoot = standard.AppPath();

		/// <summary>
		/// The shared FoxPro connection. A field, as callers pass it by ref.
		/// </summary>
		public static OleDbConnection CN = new OleDbConnection(ModFoxAdo.CNString(DataRoot));

		/// <summary>
		/// A drive arrival runs a backup only while this is set; the wizard clears it while it is open.
		/// </summary>
		public static bool flashActive = true;

		/// <summary>
		/// Set when a drive arrives; frmData clears it when its backup or restore is over.
		/// </summary>
		public static bool backupInProgress;

		/// <summary>
		/// Keeps the "Backup Failed!" balloon from showing.
		/// </summary>
		public static bool SkipError;

		// Drive arrivals a new install may back up before the trial is over.
		const int TRIAL_USES = 10;
		const string REG_APP = "FlashBack";
		const string REG_SECTION = "Registration";

		/// <summary>
		/// One column of the settings row, as text: logical columns read "True" or "False".
		/// </summary>
		public static string GetSetting(string sField, bool ignoreFail)
		{
			string sValue = "";
			DataSet DS = new DataSet();
			string SQL = "select * from " + ModFoxAdo.TableLoc(DataRoot, "tblsettings");
			ModFoxAdo.SetFoxDataSet(SQL, ref DS, ref CN, ignoreFail);
			if (DS.Tables[0].Rows.Count > 0 && !Information.IsDBNull(DS.Tables[0].Rows[0][sField]))
			{
				sValue = Conversions.ToString(DS.Tables[0].Rows[0][sField]);
			}
			DS.Dispose();
			return sValue;
		}

		/// <summary>
		/// Writes one column of the settings row. sValue is a FoxPro literal: [text], .T./.F. or a number.
		/// </summary>
		public static void SetSetting(string sField, string sValue)
		{
			// The callers hand a FoxPro literal ([text], .T./.F. or a number); its value goes to the
			// table as a parameter. A blank or unreadable number changes nothing.
			string sLiteral = Strings.Trim(sValue);
			object oValue;
			decimal dNumber;
			if (sLiteral.StartsWith("[") && sLiteral.EndsWith("]"))
			{
				oValue = sLiteral.Substring(1, sLiteral.Length - 2);
			}
			else if (sLiteral == ".T." || sLiteral == ".F.")
			{
				oValue = sLiteral == ".T.";
			}
			else if (decimal.TryParse(sLiteral, NumberStyles.Number, CultureInfo.InvariantCulture, out dNumber))
			{
				oValue = dNumber;
			}
			else
			{
				return;
			}
			if (CN.State != ConnectionState.Open)
			{
				CN.Open();
			}
			OleDbCommand cmd = new OleDbCommand("update " + ModFoxAdo.TableLoc(DataRoot, "tblsettings") + " set " + sField + " = ?", CN);
			cmd.Parameters.AddWithValue(sField, oValue);
			cmd.ExecuteNonQuery();
			cmd.Dispose();
		}

		/// <summary>
		/// Adds iChange to the uses left in the trial and returns them; below 0 the trial is over.
		/// </summary>
		public static int TrialUses(int iChange)
		{
			int iLeft = Conversions.ToInteger(Interaction.GetSetting(REG_APP, REG_SECTION, "Uses", TRIAL_USES.ToString()));
			if (iChange != 0)
			{
				iLeft = iLeft + iChange;
				Interaction.SaveSetting(REG_APP, REG_SECTION, "Uses", iLeft.ToString());
			}
			return iLeft;
		}

		/// <summary>
		/// The serial that would register the copy with this activation code. The vendor's serial
		/// algorithm is not part of this program, so, like a licence server that cannot be had, it
		/// always refuses: the value holds a character no entry in frmReg can produce, so no serial
		/// matches and the copy stays in its trial.
		/// </summary>
		public static string getSerial(string sActCode)
		{
			return "\0" + Strings.Trim(sActCode);
		}

		/// <summary>
		/// bWrite false: loads the stored activation code and serial. bWrite true: stores them (the
		/// stored code, or a new one, when sActCode is empty) and shows them in the registration form.
		/// </summary>
		public static void SetRegistry(ref string sActCode, ref string sSerial, bool bWrite, ref TextBox txtCode1, ref TextBox txtCode2, ref TextBox txtCode3, ref Label lblActCode)
		{
			if (!bWrite)
			{
				sActCode = Interaction.GetSetting(REG_APP, REG_SECTION, "ActCode", "");
				sSerial = Interaction.GetSetting(REG_APP, REG_SECTION, "Serial", "");
				return;
			}
			if (Operators.CompareString(sActCode, "", false) == 0)
			{
				sActCode = Interaction.GetSetting(REG_APP, REG_SECTION, "ActCode", "");
			}
			if (Operators.CompareString(sActCode, "", false) == 0)
			{
				string sNew = Strings.UCase(Guid.NewGuid().ToString("N"));
				sActCode = Strings.Mid(sNew, 1, 4) + "-" + Strings.Mid(sNew, 5, 4) + "-" + Strings.Mid(sNew, 9, 4);
			}
			Interaction.SaveSetting(REG_APP, REG_SECTION, "ActCode", sActCode);
			Interaction.SaveSetting(REG_APP, REG_SECTION, "Serial", sSerial);
			lblActCode.Text = sActCode;
			string[] sParts = Strings.Split(sSerial + "--", "-");
			txtCode1.Text = sParts[0];
			txtCode2.Text = sParts[1];
			txtCode3.Text = sParts[2];
		}

		/// <summary>
		/// A list entry is a folder when it ends with "\".
		/// </summary>
		public static bool isDir(string sPath)
		{
			return Operators.CompareString(Strings.Right(sPath, 1), "\\", false) == 0;
		}
	}
}
