using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Data.Common;
using System.Configuration;

namespace NorleRio
{
    /// <summary>
    /// Wraps one OLE DB connection, an optional transaction and the statements registered on it, so
    /// Close can shut all of them down together.
    /// </summary>
    public class SqlConn
    {
        private OleDbConnection connDb = null;
        private OleDbTransaction trans = null;
        public MessLog Mess;
        public string ConnectionData = string.Empty;
        public string LastError = string.Empty;
        private string ConfigStr = string.Empty;
        private List<SqlStmt> stmts = new List<SqlStmt>();

        /// <summary>
        /// connStr is the name of a connection-string entry in the configuration file. dbConnect
        /// resolves it, and nothing connects here.
        /// </summary>
        public SqlConn(string connStr)
        {
            ConfigStr = connStr;
        }

        /// <summary>
        /// Adopts an existing connection as it is. dbConnect then only reopens it and never looks
        /// up configuration.
        /// </summary>
        public SqlConn(OleDbConnection cDb)
        {
            // Use the connection we are passed
            connDb = cDb;
        }

        public OleDbConnection dbConnection
        {
            get
            {
                return connDb;
            }
        }

        /// <summary>
        /// Any open transaction is committed before the new one starts. If BeginTransaction fails,
        /// for example because the connection is not open, the error is logged and InTransaction
        /// stays false.
        /// </summary>
        public void StartTransaction()
        {
            // Close old transaction is exist
            EndTransaction();

            // Do we have a conenction to an open database
            if (connDb != null)
            {
                try
                {
                    // Start a new transaction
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

        /// <summary>
        /// Ending a transaction commits it. When Commit throws, the error goes to LastError and the
        /// log, and the transaction is rolled back, so the connection can start a new one.
        /// </summary>
        public void EndTransaction()
        {
            if (trans != null)
            {
                try
                {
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
                    try
                    {
                        trans.Rollback();
                    }
                    catch
                    {
                    }
                    trans.Dispose();
                }
                trans = null;
            }
        }

        public bool InTransaction()
        {
            // Are we in a transaction
            return trans != null;
        }

        public OleDbTransaction GetTransaction()
        {
            // Return current transaction object.
            return trans;
        }

        /// <summary>
        /// Reuses a slot that RemoveStmt left null before growing the list, so the list does not
        /// grow as statements come and go.
        /// </summary>
        public void AddStmt(SqlStmt stmt)
        {
            // Add this statment object to our owner lists
            // Check if an oder object has been deleted, if so use it.
            bool added = false;
            for (int i = 0; i < stmts.Count; i++)
            {
                // Is the slot empty
                if (stmts[i] == null)
                {
                    // Yes, then use it
                    stmts[i] = stmt;
                    added = true;
                    break;
                }
            }

            // Was it used then extend the array with the object
            if (!added) { stmts.Add(stmt); }
        }

        /// <summary>
        /// The slot is set to null rather than removed. AddStmt fills these null slots, and Close
        /// skips them.
        /// </summary>
        public void RemoveStmt(SqlStmt stmt)
        {
            // Remove this statment object from teh owner lists
            for (int i = 0; i < stmts.Count; i++)
            {
                // Have we found our superclass
                if (stmts[i] == stmt)
                {
                    // Remove it from parents list
                    stmts[i] = null;
                    break;
                }
            }
        }

        /// <summary>
        /// With an empty name, the entry given to the constructor is looked up only while
        /// ConnectionData is still empty, so a value set earlier takes precedence. A non-empty name
        /// is always looked up again. Failures are reported in LastError and the log, and the
        /// return value is the real connection state.
        /// </summary>
        public bool dbConnect(string configString)
        {
            if (connDb == null)
            {
                try
                {
                    // Do we have a provided connection string
                    if (configString.Length == 0)
                    {
                        // No, Use the Mobiledata connection string if we don't have on yet
                        if (ConnectionData.Length == 0) { ConnectionData = GetConnectionString(ConfigStr); }
                    }
                    else
                    {
                        // Use the provided connection name
                        ConnectionData = GetConnectionString(configString);
                    }

                    // Adds the provider when the text has no "provider" anywhere, in any case. For
                    // example, "Data Source=x;Initial Catalog=y" becomes "Provider=SQLOLEDB;Data
                    // Source=x;Initial Catalog=y".
                    if (ConnectionData.ToLower().IndexOf("provider") < 0) { ConnectionData = "Provider=SQLOLEDB;" + ConnectionData; }

                    // Try to connect to the desires database
                    connDb = new OleDbConnection(ConnectionData);

                    // Open the connection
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
                // An existing connection is only reopened, and configString is ignored. A
                // connection whose first Open failed also ends up here on the next call.
                try
                {
                    if (connDb.State != ConnectionState.Open)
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

            bool done = false;
            if (connDb != null)
            {
                done = (connDb.State == ConnectionState.Open);
            }

            return done;
        }

        public bool dbConnect()
        {
            return dbConnect(string.Empty);
        }

        public bool Connected()
        {
            // Are we still connected
            return ((connDb != null) && (connDb.State == ConnectionState.Open));
        }

        /// <summary>
        /// Commits any open transaction before the statements and the connection are closed.
        /// </summary>
        public void Close()
        {
            // Make sure we have closed any old transaction
            EndTransaction();

            // Close the database statements before this connection, if any
            foreach (SqlStmt stmt in stmts)
            {
                // Have we found our superclass
                if (stmt != null)
                {
                    // Close it from parents list
                    stmt.Close(false);
                }
            }

            // No more re-connection if we got here
            stmts.Clear();

            // Close the database
            if (connDb != null)
            {
                connDb.Close();
                connDb.Dispose();
                connDb = null;
            }
        }

        /// <summary>
        /// Only the part up to the first dot is stripped, and then the brackets. For example,
        /// "[dbo].[Orders]" gives "Orders" and "a.b.c" gives "b.c". A leading dot at index 0 is
        /// kept.
        /// </summary>
        public string FixUpTable(string tableName)
        {
            // Return a fixed up tablename, i.e remove shool if any
            string t = tableName;
            // See if we have a school at the start of the table, if so remove it
            int index = t.IndexOf(".");
            if (index > 0) { t = t.Substring(index + 1); }

            // Remove [] if any
            t = t.Replace("[", "").Replace("]", "");

            return t;
        }

        // Add functions for schemaInfo
        private class schemaLayout
        {
            public string schemaName;
            public System.Collections.ArrayList Restrictions;
        }

        /// <summary>
        /// Tables and views are restricted by owner or schema, and columns and indexes by table
        /// name. The lists hold the spellings different providers use.
        /// </summary>
        private static string[] fCollectionNames = {"tables", "views"};
        private static string[] fRestrictionNames = { "owner", "table_schema", "table_schem", "databasename" };
        private static string[] fDetailCollectionNames = { "columns", "indexcolumns", "indexes" };
        private static string[] fDetailRestrictionNames = { "table", "tablename", "table_name" };

        private List<schemaLayout> SchemaGet = new List<schemaLayout>();

        /// <summary>
        /// Case-insensitive, so "Tables" finds the stored "tables".
        /// </summary>
        private static System.Predicate<schemaLayout> ByName(string name)
        {
            return delegate(schemaLayout sl)
            {
                return string.Compare(sl.schemaName, name, true) == 0;
            };
        }

        /// <summary>
        /// Reads the provider's "Restrictions" metadata and records, for each collection of
        /// interest, which restriction position filters it. GetRestrictions calls this lazily while
        /// SchemaGet is empty.
        /// </summary>
        public void SetupRestrictions()
        {
            // Fill in the restrictions for a table, if there are any
            SchemaGet.Clear();

            DataTable rt = dbConnection.GetSchema("Restrictions");
            if (rt != null)
            {
                List<string> restrictionNames = new List<string>(fRestrictionNames);
                List<string> collectionNames = new List<string>(fCollectionNames);
                List<string> restrictionDetailNames = new List<string>(fDetailRestrictionNames);
                List<string> collectionDetailNames = new List<string>(fDetailCollectionNames);

                List<string> collectionNamesA;
                List<string> restrictionNamesA;

                myDataRow mdr = new myDataRow();

                foreach (DataRow dr in rt.Rows)
                {
                    mdr.DataRow = dr;
                    string collNam = mdr.fetch("CollectionName").ToLower();

                    // Pass 0 checks the table and view collections, and pass 1 checks the detail
                    // collections. The break stops after the first list that names the collection.
                    for (int doPass = 0; doPass < 2; doPass++)
                    {
                        if (doPass == 0)
                        {
                            collectionNamesA = collectionNames;
                            restrictionNamesA = restrictionNames;
                        }
                        else
                        {
                            collectionNamesA = collectionDetailNames;
                            restrictionNamesA = restrictionDetailNames;
                        }

                        // Get the list of collections in this database
                        if (collectionNamesA.Contains(collNam))
                        {
                            // Are we part of the restriction names
                            string restNam = mdr.fetch("RestrictionName").ToLower();
                            if (restrictionNamesA.Contains(restNam))
                            {
                                int ix = SchemaGet.FindIndex(ByName(collNam));
                                if (ix < 0)
                                {
                                    // New object.
                                    schemaLayout sl = new schemaLayout();
                                    sl.schemaName = collNam;
                                    sl.Restrictions = new System.Collections.ArrayList();
                                    SchemaGet.Add(sl);
                                    ix = SchemaGet.FindIndex(ByName(collNam));
                                }
                                // Pads with nulls so the name lands at RestrictionNumber - 1. For
                                // example, number 3 gives [null, null, name]. The nulls are
                                // appended to whatever the entry already holds.
                                int pos = mdr.ifetch("RestrictionNumber");
                                pos--;
                                for (int ii = 0; ii < pos; ii++)
                                {
                                    SchemaGet[ix].Restrictions.Add(null);
                                }

                                SchemaGet[ix].Restrictions.Add(restNam);
                            }
                            break;
                        }
                    }
                }
                rt = null;
            }
        }

        private string[] GetRestrictions(ref string sname, string rest)
        {
            string dm = string.Empty;
            return GetRestrictions(ref sname, rest, ref dm);
        }

        /// <summary>
        /// Returns a copy of the stored restrictions with the last entry replaced by rest, and
        /// gives back in rname the column that entry filtered on. For example, [null,
        /// "table_schema"] with rest "dbo" gives [null, "dbo"] and rname "table_schema". An unknown
        /// collection gives an empty array.
        /// </summary>
        private string[] GetRestrictions(ref string sname, string rest, ref string rname)
        {
            // Return a set of restrictions that could be use with Owner/shoolno
            // on Table schema.
            if (SchemaGet.Count == 0) { SetupRestrictions(); }
            string[] ret = new string[0];

            // Get the schema Name
            rname = string.Empty;
            int index = SchemaGet.FindIndex(ByName(sname));
            if (index < 0)
            {
                // We may have a secondary handling
                if (sname == "IndexColumns")
                {
                    // Yes
                    sname = "Indexes";
                    index = SchemaGet.FindIndex(ByName(sname));
                }
            }

            if (index >= 0)
            {
                System.Collections.ArrayList tmpRe = new System.Collections.ArrayList(SchemaGet[index].Restrictions);
                if (tmpRe.Count > 0)
                {
                    // Make a copy as we shoul not change it
                    rname = tmpRe[tmpRe.Count - 1].ToString();
                    tmpRe[tmpRe.Count - 1] = rest;
                    ret = (string[])tmpRe.ToArray(typeof(string));
                }
            }
            return ret;
        }

        public string[] GetTableNames()
        {
            return GetTableNames(false, string.Empty, false);
        }

        public string[] GetTableNames(bool view)
        {
            return GetTableNames(view, string.Empty, false);
        }

        public string[] GetTableNames(string owner)
        {
            return GetTableNames(false, owner, false);
        }

        public string[] GetTableNames(bool view, string owner)
        {
            return GetTableNames(view, owner, false);
        }

        /// <summary>
        /// all ignores owner, fetches unrestricted, and prefixes each name with the value of the
        /// rname column, as in "dbo.Orders". Any error yields the names gathered so far, and goes
        /// to LastError and the log.
        /// </summary>
        public string[] GetTableNames(bool view, string owner, bool all)
        {
            // Return the list of all tables in the database.
            List<string> tables = new List<string>();
            try
            {
                DataTable tempTable = null;
                string collection = (view ? "Views" : "Tables");
                string rname = string.Empty;
                string[] restr = GetRestrictions(ref collection, owner, ref rname);
                if (all || (restr.Length == 0))
                {
                    tempTable = dbConnection.GetSchema(collection);
                }
                else
                {
                    tempTable = dbConnection.GetSchema(collection, restr);
                }

                string prefix;
                myDataRow mdr = new myDataRow();
                foreach (DataRow dr in tempTable.Rows)
                {
                    mdr.DataRow = dr;
                    if (all)
                    {
                        prefix = mdr.sfetch(rname);
                        if (prefix.Length > 0) { prefix += "."; }
                    }
                    else
                    {
                        prefix = string.Empty;
                    }

                    bool add = true;
                    // The Tables collection can include views, so rows whose TABLE_TYPE is view
                    // are dropped unless views were asked for.
                    if (!view)
                    {
                        add = mdr.sfetch("TABLE_TYPE").ToLower() != "view";
                    }
                    if (add)
                    {
                        tables.Add(prefix + mdr.sfetch("TABLE_NAME"));
                    }
                }
                tempTable = null;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                if (Mess != null)
                {
                    Mess.Flush("GetTableNames: " + e.Message);
                }
            }
            return tables.ToArray();
        }

        /// <summary>
        /// tableName goes in the third restriction, and the owner is read from the second column of
        /// the first row. If the name exists under several owners, the first row wins. Errors from
        /// GetSchema are not caught here.
        /// </summary>
        public string GetOwner(string tableName)
        {
            // Return table owner based on table name only
            string owner = string.Empty;
            string[] restr = new string[] { null, null, tableName };
            DataTable tempTable = dbConnection.GetSchema("Tables", restr);
            if (tempTable.Rows.Count > 0)
            {
                if (!Convert.IsDBNull(tempTable.Rows[0][1]))
                {
                    owner = myConvert.ToString(tempTable.Rows[0][1]);
                }
            }
            return owner;
        }

        public DataTable GetSchema(string tableName)
        {
            return GetSchema(tableName, false);
        }

        public string[][] GetSchemasa(string tableName)
        {
            return myConvert.DataTableToStringArray(GetSchema(tableName, false));
        }

        public string[][] GetSchemasa(string tableName, bool index)
        {
            return myConvert.DataTableToStringArray(GetSchema(tableName, index));
        }

        private string GetUser()
        {
            // Find the user Id in the connection string, if any
            DbConnectionStringBuilder scsb = new DbConnectionStringBuilder();
            scsb.ConnectionString = ConnectionData;

            foreach (string key in scsb.Keys)
            {
                if ((key.ToLower() == "user id") || (key.ToLower() == "uid"))
                {
                    return (string)scsb[key];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The schema prefix is removed, so tables with the same bare name under different owners
        /// are listed together. Any failure returns an empty DataTable, so callers can always loop
        /// over Rows.
        /// </summary>
        public DataTable GetSchema(string tableName, bool index)
        {
            // Return the singe schema with this tablename in files order
            // with a row for each file

            DataTable tempTable = new DataTable();
            try
            {
                tableName = FixUpTable(tableName);

                string collection = (index ? "IndexColumns" : "Columns");
                string[] restr = GetRestrictions(ref collection, tableName);

                if (restr.Length > 0)
                {
                    // Buid the query to get a list of file ordered to match the tablename
                    tempTable = dbConnection.GetSchema(collection, restr);
                }

                // Index lookups that return nothing are retried against Indexes, with the owner
                // from GetOwner in the second-to-last restriction slot. This needs at least two
                // slots.
                if ((index) && (tempTable.Rows.Count == 0) && (restr.Length > 1))
                {
                    // Maybe we in sql-server the owner is the schem owner not the object owner
                    string owner = GetOwner(tableName);
                    if (owner.Length > 0)
                    {
                        restr[restr.Length - 2] = owner;
                        tempTable = dbConnection.GetSchema("Indexes", restr);
                    }
                }

                try
                {
                    // Sorting gives columns in definition order, and index rows grouped by index
                    // name. A sort error keeps the table unsorted.
                    if (tempTable.Columns.Contains("ORDINAL_POSITION"))
                    {
                        if (index)
                        {
                            tempTable.DefaultView.Sort = "INDEX_NAME,ORDINAL_POSITION";
                        }
                        else
                        {
                            tempTable.DefaultView.Sort = "ORDINAL_POSITION";
                        }
                        tempTable = tempTable.DefaultView.ToTable();
                    }
                }
                catch
                {
                }
            }
            catch (Exception e)
            {
                if (Mess != null)
                {
                    Mess.Flush("FieldList: " + e.Message);
                }
                tempTable = new DataTable();
            }
            return tempTable;
        }

        /// <summary>
        /// Names are lowercased, so callers should compare against lowercase names.
        /// </summary>
        public string[] FieldList(string Table)
        {
            // Return fieldnames from the Directory File
            List<string> fields = new List<string>();
            DataTable tempTable = GetSchema(Table, false);
            try
            {
                foreach (DataRow dr in tempTable.Rows)
                {
                    fields.Add(dr["COLUMN_NAME"].ToString().ToLower());
                }
            }
            catch
            {
            }
            return fields.ToArray();
        }

        public bool FieldExist(string Table, string Field)
        {
            // Does a field exist in a sql dictonary file.
            bool exist = false;
            DataTable tempTable = GetSchema(Table, false);
            myDataRow mdr = new myDataRow();
            // The comparison ignores case.
            foreach (DataRow dr in tempTable.Rows)
            {
                mdr.DataRow = dr;
                if (mdr.sfetch("COLUMN_NAME").ToLower() == Field.ToLower())
                {
                    exist = true;
                    break;
                }
            }
            return exist;
        }

        private string GetConnectionString()
        {
            return GetConnectionString(string.Empty);
        }

        private string GetConnectionString(bool mobil)
        {
            if (mobil)
            {
                return GetConnectionString("MobileDataConnectionString");
            }
            else
            {
                return GetConnectionString("LocalSqlServer");
            }
        }

        /// <summary>
        /// An empty name means MobileDataConnectionString. The exact name is tried first. Then the
        /// first entry whose name contains it is used, searching the exe configuration and then the
        /// loaded connection strings; this contains check is case-sensitive. If nothing is found
        /// the result is empty, and dbConnect's Open then fails.
        /// </summary>
        private string GetConnectionString(string ConnectName)
        {
            if (ConnectName.Length == 0)
            {
                ConnectName = "MobileDataConnectionString";
            }
            ConnectionStringSettings css = ConfigurationManager.ConnectionStrings[ConnectName];
            if (css == null)
            {
                // Try to find it in another place
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                for (int i = 0; i < config.ConnectionStrings.ConnectionStrings.Count; i++)
                {
                    if (config.ConnectionStrings.ConnectionStrings[i].Name.Contains(ConnectName))
                    {
                        css = config.ConnectionStrings.ConnectionStrings[i];
                        break;
                    }
                }
            }
            if (css == null)
            {
                // Try to find it in another place
                for (int i = 0; i < ConfigurationManager.ConnectionStrings.Count; i++)
                {
                    if (ConfigurationManager.ConnectionStrings[i].Name.Contains(ConnectName))
                    {
                        css = ConfigurationManager.ConnectionStrings[i];
                        break;
                    }
                }
            }

            if (css != null)
            {
                return css.ConnectionString;
            }
            return string.Empty;
        }
    }
}
