/*
 * Wraps one Devart MySQL connection with at most one transaction, a registry of statement objects
 * and schema lookups. dbConnect resolves a named connection string from the application
 * configuration and opens the connection. StartTransaction and EndTransaction manage a single
 * ReadCommitted transaction, which is committed when it is ended. Table, column and index queries
 * go through GetRestrictions, which lazily builds a restriction array for each schema collection
 * from the provider's "Restrictions" collection and puts the caller's filter in its last slot.
 * Close commits any transaction, closes registered statements and disposes the connection. Many
 * methods catch exceptions and report them through LastError or Mess instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using NorleRio;
using Devart.Data.MySql;

namespace NorleRio.MySql
{
	public class SqlConn
	{
		/// <summary>
		/// Stays null until dbConnect or the MySqlConnection constructor sets it, and Close sets it
		/// back to null.
		/// </summary>
		private MySqlConnection connDb = null;
		private MySqlTransaction trans = null;
		public MessLog Mess = null;
		/// <summary>
		/// Resolved connection string, cached so a later dbConnect with an empty argument reuses
		/// it; GetUser also parses it.
		/// </summary>
		public string ConnectionData = string.Empty;
		public string LastError = string.Empty;
		/// <summary>
		/// Configuration entry name given to the constructor; it is resolved only when dbConnect is
		/// called with an empty string and nothing is cached.
		/// </summary>
		private string ConfigStr = string.Empty;
		/// <summary>
		/// Slots become null after RemoveStmt rather than being removed, and AddStmt refills them,
		/// so the list can hold null entries.
		/// </summary>
		private List<SqlStmt> stmts = new List<SqlStmt>();
		/// <summary>
		/// Restrictions holds the collection's restriction names at the positions given by
		/// RestrictionNumber, with null in the slots before them.
		/// </summary>
		private class schemaLayout
		{
			public string schemaName;
			public System.Collections.ArrayList Restrictions;
		}
		/// <summary>
		/// Filled on demand by SetupRestrictions the first time GetRestrictions finds it empty.
		/// </summary>
		private List<schemaLayout> SchemaGet = new List<schemaLayout>();
		public SqlConn(string connStr)
		{
			this.ConfigStr = connStr;
		}
		
		public MySqlConnection dbConnection
		{
			get { return connDb; }
		}

		public void StartTransaction()
		{
			// Commits any open transaction first, so calling this twice commits the first one.
			// With no connection, trans stays null.
			EndTransaction();
			if (connDb != null)
			{
				try
				{
					trans = connDb.BeginTransaction(IsolationLevel.ReadCommitted);
				}
				catch (Exception e)
				{
					if (Mess != null)
					{
						Mess.Flush("StartTransaction: " + e.Message);
					}
				}
			}
		}

		public void EndTransaction()
		{
			if (trans != null)
			{
				try
				{
					// If Commit or Dispose throws, a rollback is attempted and any error from it
					// is swallowed.
					trans.Commit();
					trans.Dispose();
				}
				catch (Exception e)
				{
					LastError = e.Message;
					if (Mess != null)
					{
						Mess.Flush("EndTransaction: " + e.Message);
					}
					// A failed commit is rolled back, so the connection can start a new transaction.
					try
					{
						trans.Rollback();
					}
					catch
					{
					}
					trans.Dispose();
				}
				// Cleared on both paths, so InTransaction reports false even after a failed
				// commit.
				trans = null;
			}
		}
		public bool InTransaction()
		{
			return (trans != null);
		}
		public MySqlTransaction GetTransaction()
		{
			return trans;
		}
		public void AddStmt(SqlStmt stmt)
		{
			// Reuses the first null slot. For example, after removing b from [a,b,c], the next add
			// goes to index 1.
			bool added = false;
			for (int i = 0; i < stmts.Count; i++)
			{
				if (stmts[i] == null)
				{
					stmts[i] = stmt;
					added = true;
					break;
				}
			}
			if (!added)
			{
				stmts.Add(stmt);
			}
		}
		public void RemoveStmt(SqlStmt stmt)
		{
			// Only the first slot matching by == is cleared, and the list keeps its length.
			for (int i = 0; i < stmts.Count; i++)
			{
				if (stmts[i] == stmt)
				{
					stmts[i] = null;
					return;
				}
			}
		}
		public bool dbConnect(string configString)
		{
			// With no connection object yet, an empty argument uses the cached ConnectionData or
			// resolves ConfigStr, and a non-empty argument resolves that name and replaces the
			// cache.
			if (connDb == null)
			{
				try
				{
					if (configString.Length == 0)
					{
						if (ConnectionData.Length == 0)
						{
							ConnectionData = GetConnectionString(ConfigStr);
						}
					}
					else
					{
						ConnectionData = GetConnectionString(configString);
					}
					// If Open throws, connDb stays assigned but not open, so the next call takes
					// the else branch and only retries Open.
					connDb = new MySqlConnection(ConnectionData);
					connDb.Open();
				}
				catch (Exception e)
				{
					LastError = e.Message;
					if (Mess != null)
					{
						Mess.Flush("dbConnect: " + e.Message);
					}
				}
			}
			else
			{
					// check that connection didn't disappear
					try
					{
						if (connDb.State != System.Data.ConnectionState.Open)
						{
							connDb.Open();
						}
					}
					catch (Exception e)
					{
						LastError = e.Message;
						if (Mess != null)
						{
							Mess.Flush("dbConnect: " + e.Message);
						}
					}
			}
			// Returns true only when a connection exists and is open; failures show up in
			// LastError and the return value.
			bool result = false;
			if (connDb != null)
			{
				result = (connDb.State == ConnectionState.Open);
			}
			return result;
		}
		public bool dbConnect()
		{
			return dbConnect(String.Empty);
		}
		public bool Connected()
		{
			return ((connDb != null) && (connDb.State == ConnectionState.Open));
		}
		public void Close()
		{
			// The transaction is committed before the statements are closed and the connection is
			// disposed.
			EndTransaction();
			foreach (SqlStmt s in stmts)
			{
				if (s != null)
				{
					s.Close(false);
				}
			}
			stmts.Clear();

			if (connDb != null)
			{
				connDb.Close();
				connDb.Dispose();
				connDb = null;
			}
		}
		/// <summary>
		/// Keeps the text after the first dot unless the dot is the first character, then drops
		/// square brackets. For example, "[dbo].[Orders]" becomes "[Orders]" and then "Orders", and
		/// "a.b.c" becomes "b.c".
		/// </summary>
		public string FixUpTable(string tableName)
		{
			string fixTableName = tableName;
			int i = fixTableName.IndexOf(".");
			if (i > 0)
			{
				fixTableName = fixTableName.Substring(i + 1);
			}
			fixTableName = fixTableName.Replace("[", "").Replace("]", "");
			return fixTableName;
		}

		/// <summary>
		/// The CollectionName and RestrictionName values from the provider are lower-cased and
		/// matched against these lists. The first pair serves table and view listing, and the
		/// detail pair serves column and index lookups.
		/// </summary>
		private static string[] fCollectionNames = { "tables", "views" };
		private static string[] fRestrictionNames = { "owner", "table_schema", "table_schem", "databasename" };

		private static string[] fDetailCollectionNames = { "columns", "indexcolumns", "indexes" };
		private static string[] fDetailRestrictionNames = { "table", "tablename", "table_name" };

		private static Predicate<schemaLayout> ByName(string name)
		{
			// Matches collection names without regard to case.
			return delegate(schemaLayout sl) { return (String.Compare(sl.schemaName, name, true)==0); };
		}

		public void SetupRestrictions()
		{
			SchemaGet.Clear();
            // Needs an open connection, because dbConnection is used without a null check and any
            // exception propagates.
            System.Data.DataTable dAll = dbConnection.GetSchema("Restrictions");
            if (dAll != null)
            {
                List<string> lCheckRestrictions = new List<string>(fRestrictionNames);
                List<string> lCheckCollections = new List<string>(fCollectionNames);
                List<string> lCheckDetailRestrictions = new List<string>(fDetailRestrictionNames);
                List<string> lCheckDetailCollections = new List<string>(fDetailCollectionNames);
                foreach (System.Data.DataRow d in dAll.Rows)
                {
                    myDataRow mdr = new myDataRow();
                    mdr.DataRow = d;

                    // are we checking restrictions?
                    string CollName = mdr.fetch("CollectionName").ToLower();
                    for (int Loop = 0; Loop < 2; Loop++)
                    {
                        List<string> lCheckC;
                        List<string> lCheckR;
                        if (Loop == 0)
                        {
                            lCheckC = lCheckCollections;
                            lCheckR = lCheckRestrictions;
                        }
                        else
                        {
                            lCheckC = lCheckDetailCollections;
                            lCheckR = lCheckDetailRestrictions;
                        }
                        if (lCheckC.Contains(CollName))
                        {
                            string restName = mdr.fetch("RestrictionName").ToLower();
                            if (lCheckR.Contains(restName))
                            {
                                int i = SchemaGet.FindIndex(ByName(CollName));
                                if (i < 0)
                                {
                                    schemaLayout sl = new schemaLayout();
                                    sl.schemaName = CollName;
                                    sl.Restrictions = new System.Collections.ArrayList();
                                    SchemaGet.Add(sl);
                                    i = SchemaGet.FindIndex(ByName(CollName));
                                }
                                // Appends RestrictionNumber nulls and then the name. For a new
                                // entry, number 2 gives [null, null, "table_name"].
                                int x = mdr.ifetch("RestrictionNumber");
                                for (int k = 0; k < x; k++)
                                {
                                    SchemaGet[i].Restrictions.Add(null);
                                }
                                SchemaGet[i].Restrictions.Add(restName);
                                // Stops after the first list pair that matches, so a row is
                                // recorded at most once.
                                break;
                            }
                        }
                    }
                }
                dAll = null;
            }
		}
		string[] GetRestrictions(ref string sname, string rest)
		{
			string s = string.Empty;
			return GetRestrictions(ref sname, rest, ref s);
		}

		/// <summary>
		/// sname is passed by ref because it may change to "Indexes" when no "IndexColumns" entry
		/// exists (exact-case check), and the caller then queries under the new name.
		/// </summary>
		string[] GetRestrictions(ref string sname, string rest, ref string rname)
		{
			if (SchemaGet.Count == 0)
			{
				SetupRestrictions();
			}

			string[] result = { };
			rname = string.Empty;
			int i = SchemaGet.FindIndex(ByName(sname));
			if ((i < 0) && (sname == "IndexColumns"))
			{
				// if not found maybe have to use Indexes instead
				sname = "Indexes";
				i = SchemaGet.FindIndex(ByName(sname));
			}
			if (i >= 0)
			{
				// get number of restrictions
				System.Collections.ArrayList restrictions = new System.Collections.ArrayList(SchemaGet[i].Restrictions);
				if (restrictions.Count > 0)
				{
					// rname returns the replaced restriction name, which GetTableNames uses as the
					// column to read a prefix from.
					rname = restrictions[restrictions.Count - 1].ToString();
					restrictions[restrictions.Count - 1] = rest;
					result = (string[])restrictions.ToArray(typeof(string));
					// An empty first slot becomes the current database. For example, stored [null,
					// null, "table_name"] with rest "orders" yields [database, null, "orders"].
					// When only one slot exists, an empty rest is itself replaced by the database.
					if ((result.Length > 0) && (String.IsNullOrEmpty(result[0])))
					{
						result[0] = dbConnection.Database;
					}
				}
			}
			return result;
		}

		public string[] GetTableNames()
		{
			return GetTableNames(false, String.Empty, false);
		}
		public string[] GetTableNames(bool view)
		{
			return GetTableNames(view, String.Empty, false);
		}
		public string[] GetTableNames(string owner)
		{
			return GetTableNames(false, owner, false);
		}
		public string[] GetTableNames(bool view,string owner)
		{
			return GetTableNames(view, owner, false);
		}

		/// <summary>
		/// Uses an unfiltered query when all is set or no restrictions are known, and otherwise
		/// filters by owner. With all set, each name gets a prefix from the column named by the
		/// restriction, as in "shop.orders". If an exception occurs, the names collected so far are
		/// returned.
		/// </summary>
		public string[] GetTableNames(bool view, string owner, bool all)
		{
            List<string> al = new List<string>();
			try
			{
                System.Data.DataTable dAll = null;
				string name = view ? "Views" : "Tables";
				string schema = string.Empty;
				string[] restr = GetRestrictions(ref name, owner, ref schema);
				if (all || (restr.Length == 0))
				{
					dAll = dbConnection.GetSchema(name);
				}
				else
				{
					dAll = dbConnection.GetSchema(name, restr);
				}
				myDataRow mdr = new myDataRow();
				foreach (System.Data.DataRow d in dAll.Rows)
				{
					mdr.DataRow = d;
					string prefix;
					if (all)
					{
						prefix = mdr.sfetch(schema);
						if (prefix.Length > 0)
						{
							prefix += ".";
						}
					}
					else
					{
						prefix = string.Empty;
					}
					al.Add(prefix + mdr.sfetch("NAME"));
				}
				dAll = null;
			}
			catch (Exception e)
			{
				LastError = e.Message;
				if (Mess != null)
				{
					Mess.Flush("GetTableNames: " + e.Message);
				}
			}
			return al.ToArray();
		}
		public string GetOwner(string tableName)
		{
			string result = string.Empty;
			// The table name goes in the third restriction slot, and the result is the second
			// column of the first row. Exceptions are not caught here; GetSchema's handler catches
			// those raised through it.
			string[] rest = { null, null, tableName };
			DataTable table = this.dbConnection.GetSchema("Tables", rest);
			if ((table.Rows.Count > 0) && (!Convert.IsDBNull(table.Rows[0][1])))
			{
				result = myConvert.ToString(table.Rows[0][1]);
			}
			return result;

		}		

		public DataTable GetSchema(string tableName)
		{
			return GetSchema(tableName, false);
		}
		public string[][] GetSchemasa(string tableName)
		{
			return myConvert.DataTableToStringArray(GetSchema(tableName, false));
		}
		public string[][] GetSchemasa(string tableName,bool index)
		{
			return myConvert.DataTableToStringArray(GetSchema(tableName, index));
		}
		private string GetUser()
		{
			System.Data.Common.DbConnectionStringBuilder dCon = new System.Data.Common.DbConnectionStringBuilder();
			dCon.ConnectionString = ConnectionData;
			foreach (string k in dCon.Keys)
			{
				// Key names are compared without regard to case, and an empty string is returned
				// if neither key is present.
				if ((k.ToLower() == "user id") || (k.ToLower() == "uid"))
				{
					return (string)dCon[k];
				}
			}
			return string.Empty;
		}

		public DataTable GetSchema(string tableName, bool index)
		{
			DataTable table = new DataTable();
			try
			{
				// Owner prefixes and brackets are stripped before the name is used as a
				// restriction.
				tableName = FixUpTable(tableName);
				string name = (!index) ? "Columns" : "IndexColumns";
				string[] rest = GetRestrictions(ref name, tableName);
				if (rest.Length > 0)
				{
					table = dbConnection.GetSchema(name, rest);
				}
				// When the index query returns nothing, it retries the "Indexes" collection with
				// the table's owner in the second-to-last slot. This needs at least two
				// restriction slots.
				if ((index) && (table.Rows.Count == 0) && (rest.Length > 1))
				{
					string owner = GetOwner(tableName);
					if (owner.Length > 0)
					{
						rest[rest.Length - 2] = owner;
						table = dbConnection.GetSchema("Indexes", rest);
					}
				}
				// A sort failure is ignored and leaves the table unsorted. Any other failure
				// returns an empty DataTable, so callers never receive null.
				try
				{
					// sort by field position
					if (table.Columns.Contains("ORDINAL_POSITION"))
					{
						if (index)
						{
							table.DefaultView.Sort = "INDEX_NAME,ORDINAL_POSITION";
						}
						else
						{
							table.DefaultView.Sort = "ORDINAL_POSITION";
						}
						table = table.DefaultView.ToTable();
					}
					
				}
				catch { }
			}
			catch (Exception e)
			{
				if (Mess != null)
				{
					Mess.Flush("FieldList: " + e.Message);
				}
				table = new DataTable();
			}
			return table;
		}
		public string[] FieldList(string Table)
		{
			List<string> al = new List<string>();
			DataTable schData = GetSchema(Table, false);
			try
			{
				foreach (DataRow d in schData.Rows)
				{
					// Names are lower-cased. If COLUMN_NAME is absent, the error is swallowed and
					// the names gathered so far are returned.
					al.Add(d["COLUMN_NAME"].ToString().ToLower());
				}
			}
			catch { }
			return al.ToArray();
		}
				
		public bool FieldExist(string Table, string Field)
		{
			bool result = false;
			DataTable schData = GetSchema(Table, false);
			myDataRow mdr = new myDataRow();
			foreach (DataRow d in schData.Rows)
			{
				mdr.DataRow = d;
				// Compares the field name without regard to case and stops at the first match.
				if (mdr.sfetch("COLUMN_NAME").ToLower() == Field.ToLower())
				{
					result = true;
					break;
				}
			}
			return result;
		}
		private string GetConnectionString()
		{
			return GetConnectionString(String.Empty);
		}
		private string GetConnectionString(Boolean mobil)
		{
			if (mobil)
			{
				return GetConnectionString("MobileDataConnectionString");
			}
			return GetConnectionString("LocalSqlServer");
		}
		private string GetConnectionString(string ConnectName)
		{
			// An empty name defaults to "MobileDataConnectionString". If there is no exact match,
			// the first entry whose name contains the text (case-sensitive) is used, searching the
			// exe configuration and then ConfigurationManager. If nothing is found, the result is
			// an empty string.
			if (ConnectName.Length == 0)
			{
				ConnectName = "MobileDataConnectionString";
			}
			System.Configuration.ConnectionStringSettings con
					= System.Configuration.ConfigurationManager.ConnectionStrings[ConnectName];
			// look harder for connection string
			if (con == null)
			{
				// find first entry containing "ConnectName" string
				System.Configuration.Configuration cConfig
					= System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
				for (int i = 0; i < cConfig.ConnectionStrings.ConnectionStrings.Count; i++)
				{
					if (cConfig.ConnectionStrings.ConnectionStrings[i].Name.Contains(ConnectName))
					{
						con = cConfig.ConnectionStrings.ConnectionStrings[i];
						break;
					}
				}

				if (con == null)
				{
					for (int i = 0; i < System.Configuration.ConfigurationManager.ConnectionStrings.Count; i++)
					{
						if (System.Configuration.ConfigurationManager.ConnectionStrings[i].Name.Contains(ConnectName))
						{
							con = System.Configuration.ConfigurationManager.ConnectionStrings[i];
							break;
						}
					}
				}

			}
			if (con != null)
			{
				return con.ConnectionString;
			}
			return string.Empty;
		}

		public SqlConn(MySqlConnection cDb)
		{
			// ConfigStr stays empty, and because connDb is already set, dbConnect only reopens
			// this connection. Close will dispose it.
			connDb = cDb;
		}
	}
}
