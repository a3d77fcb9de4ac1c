// Stand-in for the OLE DB provider of the plant's DBF tables (System.Data.OleDb), which Mono does
// not implement. It holds only the members that NorleRio calls, and hands the work on to Mono's
// Mono.Data.Sqlite on an SQLite file that stands in for the DBF folder: the connection string's
// Data Source names that file, which must be there, and Provider is ignored. The DBF dialect the program sends is
// carried over: logical literals .T./.F. become 1/0 and RECNO() becomes rowid. A record locked by
// another connection fails at once instead of waiting.
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        internal SqliteConnection conn;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder csb = new DbConnectionStringBuilder();
            csb.ConnectionString = connectionString;
            csb.Remove("Provider");
            csb["FailIfMissing"] = "True";
            conn = new SqliteConnection(csb.ConnectionString);
        }

        public void Open() { conn.Open(); }
        public void Close() { conn.Close(); }
        public void Dispose() { conn.Dispose(); }
        public ConnectionState State { get { return conn.State; } }

        public OleDbTransaction BeginTransaction(IsolationLevel level)
        {
            return new OleDbTransaction(conn.BeginTransaction(level));
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand(conn.CreateCommand());
        }

        // This provider's own restrictions, numbered from 1, in the positions Mono.Data.Sqlite takes.
        private static readonly string[][] restrictions =
        {
            new[] { "Tables", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" },
            new[] { "Views", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME" },
            new[] { "Columns", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME" },
            new[] { "Indexes", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "INDEX_NAME" },
            new[] { "IndexColumns", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "INDEX_NAME", "COLUMN_NAME" },
        };

        public DataTable GetSchema(string collectionName)
        {
            return GetSchema(collectionName, new string[0]);
        }

        public DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            if (string.Compare(collectionName, "Restrictions", true) != 0)
            {
                return conn.GetSchema(collectionName, restrictionValues);
            }
            DataTable table = new DataTable(collectionName);
            table.Columns.Add("CollectionName");
            table.Columns.Add("RestrictionName");
            table.Columns.Add("RestrictionNumber", typeof(int));
            foreach (string[] r in restrictions)
            {
                for (int i = 1; i < r.Length; i++)
                {
                    table.Rows.Add(r[0], r[i], i);
                }
            }
            return table;
        }
    }

    public class OleDbTransaction : IDisposable
    {
        internal SqliteTransaction trans;

        internal OleDbTransaction(SqliteTransaction t)
        {
            trans = t;
        }

        public void Commit() { trans.Commit(); }
        public void Rollback() { trans.Rollback(); }
        public void Dispose() { trans.Dispose(); }
    }

    public class OleDbParameterCollection
    {
        private SqliteParameterCollection parms;

        internal OleDbParameterCollection(SqliteParameterCollection p)
        {
            parms = p;
        }

        public void Clear() { parms.Clear(); }

        /// <summary>
        /// As in OLE DB, the name is not used: the ? markers bind by position, in the order added.
        /// </summary>
        public void AddWithValue(string name, object value)
        {
            SqliteParameter p = new SqliteParameter();
            p.Value = value;
            parms.Add(p);
        }
    }

    public class OleDbCommand : IDisposable
    {
        private SqliteCommand cmd;

        internal OleDbCommand(SqliteCommand c)
        {
            cmd = c;
            // Mono.Data.Sqlite waits out the timeout for a lock; 0 makes a held lock fail at once.
            cmd.CommandTimeout = 0;
            Parameters = new OleDbParameterCollection(cmd.Parameters);
        }

        public OleDbParameterCollection Parameters { get; private set; }

        public string CommandText
        {
            get { return cmd.CommandText; }
            set { cmd.CommandText = Dialect(value); }
        }

        public OleDbTransaction Transaction
        {
            set { cmd.Transaction = (value == null) ? null : value.trans; }
        }

        public int CommandTimeout { get; set; }

        public OleDbDataReader ExecuteReader() { return new OleDbDataReader(cmd.ExecuteReader()); }
        public int ExecuteNonQuery() { return cmd.ExecuteNonQuery(); }
        public void Cancel() { cmd.Cancel(); }
        public void Dispose() { cmd.Dispose(); }

        private static readonly string[][] words = { new[] { ".T.", "1" }, new[] { ".F.", "0" }, new[] { "RECNO()", "rowid" } };

        /// <summary>
        /// Carries the DBF words over to SQLite outside quoted strings, e.g. "done=.F. and
        /// RECNO()=1" gives "done=0 and rowid=1".
        /// </summary>
        private static string Dialect(string sql)
        {
            StringBuilder sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < sql.Length; i++)
            {
                string[] word = null;
                if (sql[i] == '\'')
                {
                    quoted = !quoted;
                }
                else if (!quoted)
                {
                    word = Array.Find(words, delegate(string[] w) { return string.Compare(sql, i, w[0], 0, w[0].Length, true) == 0; });
                }
                if (word == null)
                {
                    sb.Append(sql[i]);
                }
                else
                {
                    sb.Append(word[1]);
                    i += word[0].Length - 1;
                }
            }
            return sb.ToString();
        }
    }

    public class OleDbDataReader
    {
        private SqliteDataReader rdr;

        internal OleDbDataReader(SqliteDataReader r)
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
