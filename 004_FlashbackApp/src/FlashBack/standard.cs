using System;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace FlashBack
{
	/// <summary>
	/// VB6-style helpers shared by the forms.
	/// </summary>
	[StandardModule]
	sealed class standard
	{
		/// <summary>
		/// The program's folder, without a trailing separator (callers append "\name").
		/// </summary>
		public static string AppPath()
		{
			return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
		}

		/// <summary>
		/// True when the file exists. The path is a Windows one (E:\fb.ini, AppPath + "\fb.dbf");
		/// where the separator is '/', its backslashes are taken as separators.
		/// </summary>
		public static bool FileExists(string sFile)
		{
			return File.Exists(sFile.Replace('\\', Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// The last part of a path: "C:\Docs" gives "Docs".
		/// </summary>
		public static string GetFileName(string sPath)
		{
			return Strings.Mid(sPath, sPath.LastIndexOfAny(new char[] { '\\', '/' }) + 2);
		}
	}
}
