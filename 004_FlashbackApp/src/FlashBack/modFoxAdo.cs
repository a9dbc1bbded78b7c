/*
 * Helpers for reading and writing Visual FoxPro data through the vfpoledb OLE DB provider, and for
 * turning .NET values into FoxPro literal text. SetFoxDataSet fills a DataSet from a query, while
 * ExecuteCommand and ExecuteCommandNoLoop run statements that return no rows. Each of these three
 * opens the passed connection first if it is not already open. FillTable copies the rows of a
 * DataSet's first table into a FoxPro table by building one INSERT per row from FoxDate,
 * RemoveBracs and TableLoc, then sending it through ExecuteCommand. RemoveIllegals and AddIllegals
 * swap a set of characters for substitute characters and back.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;

namespace FlashBack
{
	[Microsoft.VisualBasic.CompilerServices.StandardModule]
	sealed class ModFoxAdo
	{
		/// <summary>
		/// Counts attempts, not time: ExecuteCommand starts x at 1 and stops below this value, so
		/// it tries a failing statement up to 1999 times with no pause between tries.
		/// </summary>
		const int LOCK_TIMEOUT = 2000;
		/// <summary>
		/// Runs a query into the first table of rDataSetIn and closes the connection afterwards; on
		/// any failure it closes the connection and, unless ignoreFail is set, shows the error and
		/// ends the whole application.
		/// </summary>
		public static void SetFoxDataSet(string SQL, ref DataSet rDataSetIn, ref OleDbConnection rCNin, bool ignoreFail = false)
		{

			OleDbDataAdapter rDataAdapIn;

			//getting a dataset back
			OleDbCommand rCmdIn = new OleDbCommand(SQL, rCNin);
			rDataAdapIn = new OleDbDataAdapter(rCmdIn);

			// The command was already built from the unaltered SQL, so this stripped copy only
			// appears in the failure message.
			SQL = Strings.Replace(SQL, "?", "", 1, -1, CompareMethod.Binary);
			SQL = Strings.Replace(SQL, ";", "", 1, -1, CompareMethod.Binary);

			// Empties the previous rows first so that Fill does not add new rows alongside the old
			// ones.
			ClearDataSet(ref rDataSetIn);

			try
			{
				// Any state other than Open (for example Broken) is closed before reopening;
				// errors from that Close are ignored.
				if (rCNin.State != ConnectionState.Open)
				{

					try
					{
						rCNin.Close();
					}
					catch (Exception ex)
					{
					}

					rCNin.Open();
				}

				rDataAdapIn.Fill(rDataSetIn);

				rCNin.Close();
				rDataAdapIn.Dispose();
				rCmdIn.Dispose();
			}
			catch (Exception ex)
			{
				try
				{
					rCNin.Close();
				}
				catch (Exception e)
				{
				}
				// With ignoreFail set, a failed query returns quietly and the caller gets no
				// signal beyond the table's contents.
				if (!ignoreFail)
				{

					Interaction.MsgBox(ex.ToString(), MsgBoxStyle.OkOnly);

					Interaction.MsgBox("General Data/SQL Failure in ModFoxADO::SetFoxDataSet, forced to abort application" + Constants.vbCrLf +
							   Constants.vbCrLf +
							   "SQL: " + SQL, MsgBoxStyle.Exclamation, "General Data Failure");

					Microsoft.VisualBasic.CompilerServices.ProjectData.EndApp();
				}
			}
		}
		public static string GetFoxBool(bool boolIn)
		{
			string returnString;
			try
			{


				if (boolIn == true)
				{
					returnString = ".T.";
				}
				else
				{
					returnString = ".F.";
				}
			}
			catch (Exception e)
			{
				returnString = ".F.";
			}
			return returnString;
		}
		/// <summary>
		/// Throws nothing: a null DataSet or one with no tables raises inside the try and is
		/// ignored.
		/// </summary>
		static void ClearDataSet(ref DataSet rDataSetIn)
		{
			try
			{
				rDataSetIn.Tables[0].Clear();

			}
			catch (Exception ex)
			{
			}

		}

		/// <summary>
		/// Runs a non-query statement and returns the affected row count, retrying on every
		/// exception; after all attempts fail it shows the last error with the SQL and returns 0.
		/// The connection is left open.
		/// </summary>
		public static int ExecuteCommand(string SQLCommand, ref OleDbConnection rCNin)
		{
			int retValue = 0;

			// x doubles as the attempt counter and the success flag: success sets it to 100000,
			// which ends the loop.
			int x = 1;
			Exception rError = null;

			OleDbCommand rCmdIn = new OleDbCommand();
			// A failure in Open is not caught here and reaches the caller.
			if (rCNin.State != ConnectionState.Open)
			{
				try
				{
					rCNin.Close();
				}
				catch (Exception ex)
				{
				}

				rCNin.Open();
			}
			while (x < LOCK_TIMEOUT)
			{
				try
				{
					rCmdIn.Connection = rCNin;
					rCmdIn.CommandText = SQLCommand;
					retValue = rCmdIn.ExecuteNonQuery();
					x = 100000;
				}
				catch (Exception e)
				{
					// Each failed try puts the SQL text on the clipboard.
					Clipboard.SetDataObject(SQLCommand);
					rError = e;
					x = x + 1;
				}
			}
			// Only a loop that ran out of attempts leaves x below 100000; for example after 1999
			// failures x is 2000.
			if (x < 100000)
			{
				Interaction.MsgBox(rError.ToString() + "\r\n\r\n" + SQLCommand, MsgBoxStyle.OkOnly);
				retValue = 0;
			}
			return retValue;

		}
		/// <summary>
		/// One attempt only: on failure the error text and SQL go to the clipboard, no message is
		/// shown, and 0 is returned.
		/// </summary>
		public static int ExecuteCommandNoLoop(string SQLCommand, ref OleDbConnection rCNin)
		{

			int retValue = 0;
			OleDbCommand rCmdIn = new OleDbCommand();

			if (rCNin.State != ConnectionState.Open)
			{
				try
				{
					rCNin.Close();
				}
				catch (Exception ex)
				{
				}

				rCNin.Open();
			}

			rCmdIn.Connection = rCNin;
			rCmdIn.CommandText = SQLCommand;
			try
			{
				retValue = rCmdIn.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Clipboard.SetDataObject(e.ToString() + "\r\n\r\n" + SQLCommand);
			}
			return retValue;
		}

		/// <summary>
		/// Builds a quoted table path, adding a backslash only when sPath lacks one: "C:\data" with
		/// "cust" gives "\"C:\data\cust\"".
		/// </summary>
		public static string TableLoc(string sPath, string sTable)
		{
			string retString;
			if (Strings.Right(sPath, 1) == "\\")
			{
				retString = "\"" + sPath + sTable + "\"";
			}
			else
			{
				retString = "\"" + sPath + "\\" + sTable + "\"";
			}
			return retString;
		}

		/// <summary>
		/// Prepares text to sit inside FoxPro [ ] string delimiters: brackets become apostrophes, ?
		/// becomes |, ; becomes ¦, and line breaks become spaces, so "a[b]" gives "a'b'".
		/// </summary>
		public static string RemoveBracs(string SQLString)
		{

			SQLString = Strings.Replace(SQLString, "?", "|", 1, -1, CompareMethod.Binary);
			SQLString = Strings.Replace(SQLString, "[", "'", 1, -1, CompareMethod.Binary);
			SQLString = Strings.Replace(SQLString, "]", "'", 1, -1, CompareMethod.Binary);
			SQLString = Strings.Replace(SQLString, ";", "¦", 1, -1, CompareMethod.Binary);
			SQLString = Strings.Replace(SQLString, "\r", " ", 1, -1, CompareMethod.Binary);
			SQLString = Strings.Replace(SQLString, "\n", " ", 1, -1, CompareMethod.Binary);
			SQLString = Strings.Replace(SQLString, Constants.vbCrLf, " ", 1, -1, CompareMethod.Binary);

			return SQLString;
		}

		/// <summary>
		/// Applies the same stripping of ? and ; that SetFoxDataSet applies to its message text.
		/// </summary>
		public static string RemoveInvChars(string SQLString)
		{
			string innerStr = SQLString;
			innerStr = Strings.Replace(innerStr, "?", "", 1, -1, CompareMethod.Binary);
			innerStr = Strings.Replace(innerStr, ";", "", 1, -1, CompareMethod.Binary);

			return innerStr;

		}

		public static string CNString(string sPath)
		{
			string returnString = "Provider=vfpoledb;Data Source=" + sPath;
			return returnString;

		}

		/// <summary>
		/// Inserts every row of SrcTable.Tables[0] into sDestTable under sPath, using each column's
		/// Caption as the field name. Values become FoxPro literals: DBNull becomes .NULL., dates
		/// become {^yyyy-MM-dd}, strings become [text], and booleans become .T. or .F.
		/// </summary>
		public static void FillTable(ref DataSet SrcTable, ref string sDestTable, string sPath, ref OleDbConnection rCNin, ProgressBar pbIn = null)
		{
			int iRow;
			string sValue = "";
			// Tables[0] must exist; an empty table returns before the progress bar is touched.
			if (SrcTable.Tables[0].Rows.Count == 0)
				return;

			if (pbIn != null)
			{
				pbIn.Maximum = SrcTable.Tables[0].Rows.Count;

			}
			for (iRow = 0; iRow < SrcTable.Tables[0].Rows.Count; iRow++)
			{
				string strInsert;
				string strValues = "";
				string strFields = "";
				int iCol;
				for (iCol = 0; iCol < SrcTable.Tables[0].Columns.Count; iCol++)
				{
					if ((SrcTable.Tables[0].Rows[iRow][iCol] == DBNull.Value))
					{
						sValue = ".NULL.";
					}
					else if ((Strings.LCase(SrcTable.Tables[0].Columns[iCol].DataType.ToString()) == "system.datetime"))
					{
						// FoxDate keeps only year, month and day, so any time of day is dropped.
						sValue = "{^" + FoxDate(Conversions.ToString(SrcTable.Tables[0].Rows[iRow][iCol])) + "}";
					}
					else if ((Strings.LCase(SrcTable.Tables[0].Columns[iCol].DataType.ToString()) == "system.string"))
					{
						sValue = "[" + RemoveBracs(Conversions.ToString(SrcTable.Tables[0].Rows[iRow][iCol])) + "]";
					}
					else if ((Strings.LCase(SrcTable.Tables[0].Columns[iCol].DataType.ToString()) == "system.boolean"))
					{
						if ((Strings.LCase(Conversions.ToString(SrcTable.Tables[0].Rows[iRow][iCol])) == "true"))
						{
							sValue = ".T.";
						}
						else if ((Strings.LCase(Conversions.ToString(SrcTable.Tables[0].Rows[iRow][iCol])) == "false"))
						{
							sValue = ".F.";
						}

					}
					else
					{
						sValue = Conversions.ToString(SrcTable.Tables[0].Rows[iRow][iCol]);
					}
					strFields = strFields + "," + SrcTable.Tables[0].Columns[iCol].Caption;
					strValues = strValues + "," + Strings.Trim(sValue);

				}
				//now strip leading and trailing spaces off the field and value strings
				strFields = Strings.Trim(Strings.Mid(strFields, 2, Strings.Len(strFields)));
				strValues = Strings.Trim(Strings.Mid(strValues, 2, Strings.Len(strValues)));
				strInsert = "insert into " + TableLoc(sPath, sDestTable) + " (" + strFields + ") values(" + strValues + ")";
				// The row count is ignored; failures are retried and reported inside
				// ExecuteCommand, and the loop then moves on to the next row.
				ExecuteCommand(strInsert, ref rCNin);
				if (pbIn != null)
				{
					//Increment the progress bar along the way
					if (pbIn.Value < pbIn.Maximum)
					{
						pbIn.Value = pbIn.Value + 1;
					}
				}

			}
		}
		/// <summary>
		/// Parses the text as a date and reformats it; text that cannot be parsed as a date throws.
		/// </summary>
		public static string FoxDate(string sDate)
		{
			string returnString = Strings.Trim(Strings.Format(Conversions.ToDate(sDate), "yyyy-MM-dd"));
			return returnString;
		}
		public static void CreateXLS()
		{
		}
		public static void CreateFile()
		{
		}
		/// <summary>
		/// Appends one line per row to sFilePath, creating the file if needed, with column values
		/// joined without any separator. PB must not be null when rows exist.
		/// </summary>
		public static void CreateTextFile(ref DataSet tblTemp, ref OleDbConnection cnTemp, string sFilePath, ref ProgressBar PB)
		{
			int iRow;
			int iCol;
			int retValue;

			retValue = FileSystem.FreeFile();
			System.IO.StreamWriter sw = System.IO.File.AppendText(sFilePath);
			if (tblTemp.Tables[0].Rows.Count > 0)
			{
				PB.Maximum = tblTemp.Tables[0].Rows.Count;
				PB.Value = 0;
				for (iRow = 0; iRow < tblTemp.Tables[0].Rows.Count; iRow++)
				{
					string wrStr = "";
					for (iCol = 0; iCol < tblTemp.Tables[0].Columns.Count; iCol++)
					{
						wrStr = wrStr + Conversions.ToString(tblTemp.Tables[0].Rows[iRow][iCol]);
					}
					sw.WriteLine(wrStr);
					if (PB.Value < PB.Maximum)
					{
						PB.Value = PB.Value + 1;
					}
				}
			}
			sw.Close();
		}

		/// <summary>
		/// Swaps ?, [, ], ;, carriage return and line feed for substitute characters; AddIllegals
		/// maps them back.
		/// </summary>
		public static string RemoveIllegals(string stringIn)
		{
			stringIn = Strings.Replace(stringIn, "?", "Ø", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "[", "Ù", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "]", "Ú", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, ";", "¦", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "\r", "Ë", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "\n", "»", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "\r\n", "Ç", 1, -1, CompareMethod.Binary);

			return stringIn;
		}
		/// <summary>
		/// Reverses RemoveIllegals; since ¦ becomes ;, it also turns the ¦ produced by RemoveBracs
		/// into a semicolon.
		/// </summary>
		public static string AddIllegals(string stringIn)
		{
			stringIn = Strings.Replace(stringIn, "Ø", "?", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "Ù", "[", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "Ú", "]", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "¦", ";", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "Ë", "\r", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "»", "\n", 1, -1, CompareMethod.Binary);
			stringIn = Strings.Replace(stringIn, "Ç", "\r\n", 1, -1, CompareMethod.Binary);
			return stringIn;
		}

	}
}
