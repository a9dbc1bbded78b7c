// STAND-IN for the Visual FoxPro OLE DB provider (VFPOLEDB), which can't be had, and for Mono's
// System.Data.OleDb, which is not implemented. These classes carry the names the program uses;
// in namespace FlashBack they take precedence over `using System.Data.OleDb`, so the program's
// own ModFoxAdo calls reach them unchanged. A table is a DBF file on disk (FoxTable), addressed by
// its path as the SQL names it; the statement shapes the program sends run for real (FoxStatement).
using System;
using System.Collections.Generic;
using System.Data;

namespace FlashBack
{
	public sealed class OleDbConnection
	{
		// Tables are addressed by full path, so the connection string (its Data Source) is not needed.
		public OleDbConnection(string connectionString)
		{
		}

		public ConnectionState State { get; private set; } = ConnectionState.Closed;

		public void Open()
		{
			State = ConnectionState.Open;
		}

		public void Close()
		{
			State = ConnectionState.Closed;
		}

		// No connections are pooled: each statement opens and closes its table file.
		public static void ReleaseObjectPool()
		{
		}
	}

	public sealed class OleDbCommand : IDisposable
	{
		public OleDbCommand()
		{
		}

		public OleDbCommand(string commandText, OleDbConnection connection)
		{
			CommandText = commandText;
			Connection = connection;
		}

		public OleDbConnection Connection { get; set; }

		public string CommandText { get; set; }

		// Values for the statement's ? placeholders, in order.
		public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

		// Runs insert, delete or update; returns the number of rows affected.
		public int ExecuteNonQuery()
		{
			return FoxStatement.Execute(CommandText, null, Parameters.Values);
		}

		public void Dispose()
		{
		}
	}

	public sealed class OleDbParameterCollection
	{
		internal readonly List<object> Values = new List<object>();

		public void AddWithValue(string parameterName, object value)
		{
			Values.Add(value);
		}
	}

	public sealed class OleDbDataAdapter : IDisposable
	{
		private readonly OleDbCommand selectCommand;

		public OleDbDataAdapter(OleDbCommand selectCommand)
		{
			this.selectCommand = selectCommand;
		}

		// Runs the select into the DataSet's first table ("Table"); returns the number of rows added.
		public int Fill(DataSet dataSet)
		{
			DataTable table = dataSet.Tables.Contains("Table") ? dataSet.Tables["Table"] : dataSet.Tables.Add("Table");
			return FoxStatement.Execute(selectCommand.CommandText, table, selectCommand.Parameters.Values);
		}

		public void Dispose()
		{
		}
	}
}
