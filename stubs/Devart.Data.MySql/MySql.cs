// Stand-in for Devart.Data.MySql (Devart's MySQL provider), which can't be had here. It holds only
// the members that NorleRio calls, and hands the work on to the MySqlConnector package against a
// real MySQL or MariaDB server.
using System;
using System.Collections.Generic;
using System.Data;
using Connector = MySqlConnector;

namespace Devart.Data.MySql
{
	public class MySqlConnection : IDisposable
	{
		internal Connector.MySqlConnection conn;

		public MySqlConnection(string connectionString)
		{
			conn = new Connector.MySqlConnection(connectionString);
		}

		public void Open() { conn.Open(); }
		public void Close() { conn.Close(); }
		public void Dispose() { conn.Dispose(); }
		public ConnectionState State { get { return conn.State; } }
		public string Database { get { return conn.Database; } }

		public MySqlTransaction BeginTransaction(IsolationLevel level)
		{
			return new MySqlTransaction(conn.BeginTransaction(level));
		}

		public MySqlCommand CreateCommand()
		{
			return new MySqlCommand(conn.CreateCommand());
		}

		// The schema collections answered here: the restriction positions, the information_schema
		// query, and the column each restriction filters.
		private static readonly Dictionary<string, string[]> collections = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Tables", new[] { "SELECT TABLE_NAME AS NAME, TABLE_SCHEMA, TABLE_TYPE FROM information_schema.TABLES WHERE TABLE_TYPE <> 'VIEW'", "TABLE_SCHEMA", "TABLE_TYPE", "TABLE_NAME" } },
			{ "Views", new[] { "SELECT TABLE_NAME AS NAME, TABLE_SCHEMA, TABLE_TYPE FROM information_schema.TABLES WHERE TABLE_TYPE = 'VIEW'", "TABLE_SCHEMA", "TABLE_TYPE", "TABLE_NAME" } },
			{ "Columns", new[] { "SELECT COLUMN_NAME, ORDINAL_POSITION, DATA_TYPE, TABLE_SCHEMA, TABLE_NAME FROM information_schema.COLUMNS WHERE 1=1", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME" } },
			{ "IndexColumns", new[] { "SELECT INDEX_NAME, COLUMN_NAME, SEQ_IN_INDEX AS ORDINAL_POSITION, TABLE_SCHEMA, TABLE_NAME FROM information_schema.STATISTICS WHERE 1=1", "TABLE_SCHEMA", "TABLE_NAME", "INDEX_NAME" } },
			{ "Indexes", new[] { "SELECT DISTINCT INDEX_NAME, NON_UNIQUE, TABLE_SCHEMA, TABLE_NAME FROM information_schema.STATISTICS WHERE 1=1", "TABLE_SCHEMA", "TABLE_NAME", "INDEX_NAME" } },
		};

		public DataTable GetSchema(string collectionName)
		{
			return GetSchema(collectionName, new string[0]);
		}

		/// <summary>
		/// "Restrictions" lists, per collection, each restriction's name and position from 0. A null
		/// or empty restriction does not filter.
		/// </summary>
		public DataTable GetSchema(string collectionName, string[] restrictionValues)
		{
			DataTable table = new DataTable(collectionName);
			if (string.Compare(collectionName, "Restrictions", true) == 0)
			{
				table.Columns.Add("CollectionName");
				table.Columns.Add("RestrictionName");
				table.Columns.Add("RestrictionNumber", typeof(int));
				foreach (KeyValuePair<string, string[]> c in collections)
				{
					for (int i = 1; i < c.Value.Length; i++)
					{
						table.Rows.Add(c.Key, c.Value[i], i - 1);
					}
				}
				return table;
			}
			string[] query;
			if (!collections.TryGetValue(collectionName, out query))
			{
				throw new ArgumentException("The collection " + collectionName + " is not known.");
			}
			using (Connector.MySqlCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = query[0];
				for (int i = 0; (i < restrictionValues.Length) && (i + 1 < query.Length); i++)
				{
					if (!string.IsNullOrEmpty(restrictionValues[i]))
					{
						cmd.CommandText += " AND " + query[i + 1] + " = @r" + i;
						cmd.Parameters.AddWithValue("@r" + i, restrictionValues[i]);
					}
				}
				using (Connector.MySqlDataReader rdr = cmd.ExecuteReader())
				{
					table.Load(rdr);
				}
			}
			return table;
		}
	}

	public class MySqlTransaction : IDisposable
	{
		internal Connector.MySqlTransaction trans;

		internal MySqlTransaction(Connector.MySqlTransaction t)
		{
			trans = t;
		}

		public void Commit() { trans.Commit(); }
		public void Rollback() { trans.Rollback(); }
		public void Dispose() { trans.Dispose(); }
	}

	public class MySqlCommand : IDisposable
	{
		private Connector.MySqlCommand cmd;

		internal MySqlCommand(Connector.MySqlCommand c)
		{
			cmd = c;
		}

		public string CommandText
		{
			get { return cmd.CommandText; }
			set { cmd.CommandText = value; }
		}

		/// <summary>
		/// This stub has only a setter, while Devart's MySqlCommand, a DbCommand, also lets the
		/// transaction be read.
		/// </summary>
		public MySqlTransaction Transaction
		{
			set { cmd.Transaction = (value == null) ? null : value.trans; }
		}

		public int CommandTimeout
		{
			get { return cmd.CommandTimeout; }
			set { cmd.CommandTimeout = value; }
		}

		public MySqlDataReader ExecuteReader() { return new MySqlDataReader(cmd.ExecuteReader()); }
		public int ExecuteNonQuery() { return cmd.ExecuteNonQuery(); }
		public void Cancel() { cmd.Cancel(); }
		public void Dispose() { cmd.Dispose(); }
	}

	/// <summary>
	/// This stub has only Read, IsClosed, Close, reading by position and GetSchemaTable, while
	/// Devart's reader, a DbDataReader, also reads by column name and can be disposed.
	/// </summary>
	public class MySqlDataReader
	{
		private Connector.MySqlDataReader rdr;

		internal MySqlDataReader(Connector.MySqlDataReader r)
		{
			rdr = r;
		}

		public bool Read() { return rdr.Read(); }
		public bool IsClosed { get { return rdr.IsClosed; } }
		public void Close() { rdr.Close(); }
		public object this[int i] { get { return rdr[i]; } }
		public DataTable GetSchemaTable() { return rdr.GetSchemaTable(); }
	}
}
