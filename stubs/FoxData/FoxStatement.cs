// STAND-IN (part of the Visual FoxPro OLE DB provider's replacement, see FoxOleDb.cs): runs the
// statement shapes the program sends, with FoxPro's literals .T. .F. .NULL. [text] {^yyyy-MM-dd}
// and numbers:
//   select * from <table>
//   insert into <table> (col, ...) values (literal, ...)
//   delete from <table>
//   update <table> set col = literal, ...
// A ? in place of a literal takes the command's next parameter value.
// <table> is a path, quoted or not; a doubled backslash counts as one and a name without an
// extension gets ".dbf", as FoxPro does.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace FlashBack
{
	internal static class FoxStatement
	{
		private const string TablePattern = "(?<table>\"[^\"]*\"|[^\\s(]+)";
		private static readonly Regex SelectAll = new Regex(@"^select\s+\*\s+from\s+" + TablePattern + @"\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex InsertInto = new Regex(@"^insert\s+into\s+" + TablePattern + @"\s*\((?<columns>[^)]*)\)\s*values\s*\((?<values>.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex DeleteFrom = new Regex(@"^delete\s+from\s+" + TablePattern + @"\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex UpdateSet = new Regex(@"^update\s+" + TablePattern + @"\s+set\s+(?<sets>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		// A select fills `result`; the others change the table file. Returns the rows read or changed.
		internal static int Execute(string sql, DataTable result, IList<object> parameters)
		{
			var next = new Queue<object>(parameters);
			string text = sql.Trim();
			Match match;
			if ((match = SelectAll.Match(text)).Success && result != null)
			{
				return Open(match).Fill(result);
			}
			if ((match = InsertInto.Match(text)).Success)
			{
				FoxTable table = Open(match);
				string[] columns = match.Groups["columns"].Value.Split(',');
				List<object> values = ReadList(match.Groups["values"].Value, ',', next);
				if (columns.Length != values.Count)
				{
					throw new InvalidOperationException("Must specify additional parameters: " + sql);
				}
				object[] row = table.NewRow();
				for (int i = 0; i < columns.Length; i++)
				{
					table.Set(row, columns[i].Trim(), values[i]);
				}
				table.Rows.Add(row);
				table.Save();
				return 1;
			}
			if ((match = DeleteFrom.Match(text)).Success)
			{
				FoxTable table = Open(match);
				int count = table.Rows.Count;
				table.Rows.Clear();
				table.Save();
				return count;
			}
			if ((match = UpdateSet.Match(text)).Success)
			{
				FoxTable table = Open(match);
				foreach (string assignment in SplitTopLevel(match.Groups["sets"].Value, ','))
				{
					int equals = assignment.IndexOf('=');
					if (equals < 0)
					{
						throw new InvalidOperationException("Syntax error: " + sql);
					}
					object value = ReadLiteral(assignment.Substring(equals + 1).Trim(), next);
					foreach (object[] row in table.Rows)
					{
						table.Set(row, assignment.Substring(0, equals).Trim(), value);
					}
				}
				table.Save();
				return table.Rows.Count;
			}
			throw new InvalidOperationException("Command contains unrecognized phrase/keyword: " + sql);
		}

		private static FoxTable Open(Match match)
		{
			string path = match.Groups["table"].Value.Trim('"');
			while (path.Contains("\\\\"))
			{
				path = path.Replace("\\\\", "\\");
			}
			// A Windows path on a host whose separator is '/': E:\fb.ini is E:/fb.ini there.
			path = path.Replace('\\', Path.DirectorySeparatorChar);
			if (Path.GetExtension(path) == "")
			{
				path += ".dbf";
			}
			return new FoxTable(path);
		}

		private static List<object> ReadList(string text, char separator, Queue<object> parameters)
		{
			var values = new List<object>();
			foreach (string item in SplitTopLevel(text, separator))
			{
				values.Add(ReadLiteral(item.Trim(), parameters));
			}
			return values;
		}

		// Splits at separators that are outside [..] and {..}.
		private static List<string> SplitTopLevel(string text, char separator)
		{
			var parts = new List<string>();
			char close = '\0';
			int start = 0;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (close != '\0')
				{
					if (c == close)
					{
						close = '\0';
					}
				}
				else if (c == '[' || c == '{')
				{
					close = c == '[' ? ']' : '}';
				}
				else if (c == separator)
				{
					parts.Add(text.Substring(start, i - start));
					start = i + 1;
				}
			}
			parts.Add(text.Substring(start));
			return parts;
		}

		private static object ReadLiteral(string literal, Queue<object> parameters)
		{
			if (literal == "?")
			{
				return parameters.Dequeue();
			}
			string upper = literal.ToUpperInvariant();
			if (upper == ".T." || upper == ".F.")
			{
				return upper == ".T.";
			}
			if (upper == ".NULL.")
			{
				return null;
			}
			if (literal.Length >= 2 && literal[0] == '[' && literal[literal.Length - 1] == ']')
			{
				return literal.Substring(1, literal.Length - 2);
			}
			if (literal.StartsWith("{^") && literal.EndsWith("}"))
			{
				return DateTime.ParseExact(literal.Substring(2, literal.Length - 3).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
			}
			decimal number;
			if (decimal.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			{
				return number;
			}
			throw new InvalidOperationException("Syntax error: " + literal);
		}
	}
}
