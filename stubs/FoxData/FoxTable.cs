// STAND-IN (part of the Visual FoxPro OLE DB provider's replacement, see FoxOleDb.cs): one table,
// a DBF file (dBase III or Visual FoxPro header) with C, L, N, F and D fields. Rows marked deleted
// are skipped; Save writes the header as it was read with the rows that are left.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;

namespace FlashBack
{
	internal sealed class FoxTable
	{
		internal sealed class Field
		{
			internal string Name;
			internal char Type;
			internal int Length;
			internal int Decimals;
		}

		/// <summary>
		/// Character fields are decoded and encoded as UTF-8 in this stub, whereas Visual FoxPro
		/// reads them in the table's code page.
		/// </summary>
		private static readonly Encoding Text = Encoding.UTF8;
		private readonly string path;
		private readonly byte[] header;
		internal readonly List<Field> Fields = new List<Field>();
		internal readonly List<object[]> Rows = new List<object[]>();

		internal FoxTable(string path)
		{
			this.path = path;
			byte[] data = File.ReadAllBytes(path);
			int count = BitConverter.ToInt32(data, 4);
			int headerLength = BitConverter.ToUInt16(data, 8);
			int recordLength = BitConverter.ToUInt16(data, 10);
			header = new byte[headerLength];
			Array.Copy(data, header, headerLength);
			for (int at = 32; data[at] != 0x0D; at += 32)
			{
				Fields.Add(new Field
				{
					Name = Encoding.ASCII.GetString(data, at, 11).TrimEnd('\0').ToLowerInvariant(),
					Type = (char)data[at + 11],
					Length = data[at + 16],
					Decimals = data[at + 17]
				});
			}
			for (int record = 0; record < count; record++)
			{
				int at = headerLength + record * recordLength;
				/// <summary>
				/// Rows marked deleted are not loaded, so the next Save leaves them out of the
				/// file; Visual FoxPro keeps deleted records in the file until the table is packed.
				/// </summary>
				if (data[at] == (byte)'*')
				{
					continue;
				}
				at++;
				var row = new object[Fields.Count];
				for (int i = 0; i < Fields.Count; i++)
				{
					row[i] = Read(Fields[i], Text.GetString(data, at, Fields[i].Length));
					at += Fields[i].Length;
				}
				Rows.Add(row);
			}
		}

		// A new row holds FoxPro's blank values: spaces, .F., 0 and an empty date.
		internal object[] NewRow()
		{
			var row = new object[Fields.Count];
			for (int i = 0; i < Fields.Count; i++)
			{
				row[i] = Read(Fields[i], "");
			}
			return row;
		}

		internal void Set(object[] row, string column, object value)
		{
			int index = Fields.FindIndex(field => string.Equals(field.Name, column, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
			{
				throw new InvalidOperationException("Variable '" + column + "' is not found.");
			}
			Type wanted = ClrType(Fields[index]);
			if (value != null && value.GetType() != wanted)
			{
				throw new InvalidOperationException("Data type mismatch: " + column);
			}
			row[index] = value == null ? Read(Fields[index], "") : value;
		}

		internal int Fill(DataTable table)
		{
			foreach (Field field in Fields)
			{
				if (!table.Columns.Contains(field.Name))
				{
					table.Columns.Add(field.Name, ClrType(field));
				}
			}
			foreach (object[] row in Rows)
			{
				DataRow added = table.NewRow();
				for (int i = 0; i < Fields.Count; i++)
				{
					added[Fields[i].Name] = row[i] ?? DBNull.Value;
				}
				table.Rows.Add(added);
			}
			return Rows.Count;
		}

		internal void Save()
		{
			using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				DateTime today = DateTime.Today;
				header[1] = (byte)(today.Year % 100);
				header[2] = (byte)today.Month;
				header[3] = (byte)today.Day;
				BitConverter.GetBytes(Rows.Count).CopyTo(header, 4);
				file.Write(header, 0, header.Length);
				foreach (object[] row in Rows)
				{
					file.WriteByte((byte)' ');
					for (int i = 0; i < Fields.Count; i++)
					{
						byte[] bytes = new byte[Fields[i].Length];
						byte[] value = Text.GetBytes(Write(Fields[i], row[i]));
						for (int b = 0; b < bytes.Length; b++)
						{
							bytes[b] = b < value.Length ? value[b] : (byte)' ';
						}
						file.Write(bytes, 0, bytes.Length);
					}
				}
				file.WriteByte(0x1A);
			}
		}

		private static Type ClrType(Field field)
		{
			switch (field.Type)
			{
				case 'L': return typeof(bool);
				case 'N':
				case 'F': return typeof(decimal);
				case 'D': return typeof(DateTime);
				default: return typeof(string);
			}
		}

		// Character fields come back padded to their width, as FoxPro returns them.
		private static object Read(Field field, string raw)
		{
			string value = raw.Trim();
			switch (field.Type)
			{
				case 'L':
					if (value == "" || value == "?")
					{
						return value == "" ? (object)false : null;
					}
					return "TtYy".IndexOf(value[0]) >= 0;
				case 'N':
				case 'F':
					return value == "" ? 0m : decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
				case 'D':
					return value == "" ? null : (object)DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture);
				default:
					return raw.PadRight(field.Length);
			}
		}

		private static string Write(Field field, object value)
		{
			switch (field.Type)
			{
				case 'L':
					return value == null ? "?" : (bool)value ? "T" : "F";
				case 'N':
				case 'F':
					return ((decimal)value).ToString("F" + field.Decimals, CultureInfo.InvariantCulture).PadLeft(field.Length);
				case 'D':
					return value == null ? "" : ((DateTime)value).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
				default:
					return (string)value;
			}
		}
	}
}
