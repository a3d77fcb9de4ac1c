using System;
using System.Collections.Generic;
using System.Data;
using Devart.Data.MySql;

namespace NorleRio.MySql
{
	/// <summary>
	/// One command and at most one open reader over a MySql.SqlConn, the twin of NorleRio.SqlStmt.
	/// </summary>
	public class SqlStmt
	{
		private MySqlCommand cmd = null;
		private MySqlDataReader rdr = null;
		private SqlConn fParent;
		private int RowsAffected = 0;
		public string LastError = string.Empty;
		private List<string> frdrFields = new List<string>();

		public SqlStmt(SqlConn conn)
		{
			// Register this command for the parents cleanup
			fParent = conn;
			fParent.AddStmt(this);
		}

		public SqlConn Conn
		{
			get { return fParent; }
		}

		/// <summary>
		/// Text that begins with SELECT runs as a query, and the result says whether a first row
		/// exists. Anything else runs as a non-query, and the result says whether rows were affected.
		/// </summary>
		public bool DoSQL(string selectStr)
		{
			bool select = selectStr.StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase);
			try
			{
				LastError = string.Empty;
				rdrClose();
				if ((cmd == null) && (fParent.dbConnection != null))
				{
					cmd = fParent.dbConnection.CreateCommand();
				}
				if (cmd == null)
				{
					throw new Exception("Not Connected to DataSource!");
				}
				cmd.CommandText = selectStr;
				// Runs inside the connection's transaction, or in none once it has ended.
				cmd.Transaction = fParent.GetTransaction();
				cmd.CommandTimeout = 120;
				RowsAffected = 0;
				if (select)
				{
					rdr = cmd.ExecuteReader();
				}
				else
				{
					RowsAffected = cmd.ExecuteNonQuery();
				}
			}
			catch (Exception e)
			{
				if (fParent.Mess != null)
				{
					fParent.Mess.Flush("SQL Error - " + selectStr);
					fParent.Mess.Flush("            " + e.Message);
				}
				LastError = e.Message;
				rdrClose();
			}
			if (rdr != null)
			{
				return dbSkip();
			}
			return (!select) && (RowsAffected > 0);
		}

		public bool dbSkip()
		{
			if (rdr == null)
			{
				return false;
			}
			try
			{
				return rdr.Read();
			}
			catch
			{
				return false;
			}
		}

		private object ofetch(string field)
		{
			if (rdr == null)
			{
				return null;
			}
			try
			{
				if (frdrFields.Count < 1)
				{
					foreach (DataRow sr in rdr.GetSchemaTable().Rows)
					{
						frdrFields.Add(sr[0].ToString().ToLower());
					}
				}
				int column = frdrFields.IndexOf(field.ToLower());
				return (column >= 0) ? rdr[column] : null;
			}
			catch
			{
				return null;
			}
		}

		public string fetch(string field)
		{
			// Trailing blanks are trimmed, as fixed-width char columns pad them.
			return myConvert.ToString(ofetch(field)).TrimEnd(null);
		}

		public int ifetch(string field)
		{
			return myConvert.ToInt32(ofetch(field));
		}

		private void rdrClose()
		{
			if (rdr != null)
			{
				try
				{
					cmd.Cancel();
					if (!rdr.IsClosed)
					{
						rdr.Close();
					}
				}
				catch
				{
				}
				rdr = null;
			}
			frdrFields.Clear();
		}

		public void Close(bool Remove)
		{
			rdrClose();
			if (cmd != null)
			{
				cmd.Dispose();
				cmd = null;
			}
			if (Remove)
			{
				fParent.RemoveStmt(this);
			}
		}

		public void Close()
		{
			Close(true);
		}
	}
}
