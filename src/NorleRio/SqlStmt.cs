using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Collections;

namespace NorleRio
{
    /// <summary>
    /// One command and at most one open reader over a SqlConn. Parameters added with Add apply to
    /// the next execution only.
    /// </summary>
    public class SqlStmt
    {
        private OleDbCommand cmd = null;
        private OleDbDataReader rdr = null;
        private ArrayList HashKeys = new ArrayList();
        private SqlConn fParent;
        public int RowsAffected = 0;
        private bool createdSqlConn = false;
        public string LastError = string.Empty;

        /// <summary>
        /// Shares the given connection without owning it. Closing this statement leaves the
        /// connection open.
        /// </summary>
        public SqlStmt(SqlConn conn)
        {
            // Register this command for the parents cleanup
            fParent = conn;
            fParent.AddStmt(this);
        }

        public bool Connected()
        {
            // Return state of Database connection, The conneciton state is 
            // considered to be owned by the connection object.
            return ((fParent.dbConnection != null) && (fParent.dbConnection.State == ConnectionState.Open));
        }

        public OleDbDataReader Reader
        {
            get
            {
                return rdr;
            }
        }

        /// <summary>
        /// The reader is returned without calling Read. Text with leading spaces, or text that does
        /// not begin with SELECT, runs as a non-query and returns null.
        /// </summary>
        public OleDbDataReader DoSQLnr(string selectStr)
        {
            // Return a datareader for the sql, in read format
            return DoSql(selectStr, selectStr.StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// For a query, the reader is advanced, and the result says whether a first row exists. For
        /// a non-query, the result is true only when some rows were affected.
        /// </summary>
        public bool DoSQL(string selectStr, bool select)
        {
            DoSql(selectStr, select);
            if (rdr != null)
            {
                return dbSkip();
            }
            else
            {
                return (!select) && (RowsAffected > 0);
            }
        }

        public bool DoSQL(string selectStr)
        {
            return DoSQL(selectStr, selectStr.StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase));
        }

        private OleDbDataReader DoSql(string selectStr, bool select)
        {
            try
            {
                LastError = string.Empty;

                // Closing the previous reader first matters because the command is reused for
                // every call.
                rdrClose();
                // An owned connection is reopened on every execution if it was closed.
                if (createdSqlConn)
                {
                    fParent.dbConnect();
                }

                // OLE DB binds '?' markers by position. Names are taken from the SQL text in order
                // of appearance, and each occurrence is recased to the caller's key so that the
                // case-sensitive Hashtable lookup below finds it.
                if (SQLParams.Count > 0)
                {
                    HashKeys.Clear();
                    selectStr = ParseKeys(selectStr, HashKeys);

                    // Adjust the keys to be the same lenght as sql keys above.
                    string keyNam = "";
                    int ix;
                    foreach (DictionaryEntry key in SQLParams)
                    {
                        keyNam = (string)key.Key;
                        ix = HashKeys.IndexOf(keyNam.ToLower());
                        while (ix >= 0)
                        {
                            HashKeys[ix] = keyNam;
                            ix = HashKeys.IndexOf(keyNam.ToLower(), ix + 1);
                        }
                    }
                }

                if (cmd == null)
                {
                    // Fix so that commands are only added as needed
                    if (fParent.dbConnection != null)
                    {
                        cmd = fParent.dbConnection.CreateCommand();
                    }
                }

                if (cmd != null)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = selectStr;
                    if (fParent.InTransaction()) { cmd.Transaction = fParent.GetTransaction(); }
                    if (SQLParams.Count > 0)
                    {
                        for (int index = 0; index < HashKeys.Count; index++)
                        {
                            cmd.Parameters.AddWithValue((string)HashKeys[index], SQLParams[(string)HashKeys[index]]);
                        }
                        // Pending parameters are cleared only once they have been bound. If there
                        // was no command, they stay for the next call.
                        SQLParams.Clear();
                    }

                    // 120 seconds for every statement.
                    cmd.CommandTimeout = 120;

                    RowsAffected = 0;
                    if (select)
                    {
                        rdr = cmd.ExecuteReader();
                    }
                    else
                    {
                        RowsAffected = cmd.ExecuteNonQuery();
                        rdr = null;
                    }
                }
                else
                {
                    throw new Exception("Not Connected to DataSource!");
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
            return rdr;
        }

        /// <summary>
        /// Params holds alternating name and value items. A trailing odd item is ignored.
        /// </summary>
        public bool DoSQL(string selectStr, ArrayList Params)
        {
            // Add parameters to the preprepared sql statment, then call the existing doSQL functoin.
            if (Params != null)
            {
                for (int param = 0; param + 1 < Params.Count; param += 2)
                {
                    Add(Params[param], Params[param + 1]);
                }
            }
            return DoSQL(selectStr);
        }

        /// <summary>
        /// For example, "O'Brien" becomes "O''Brien".
        /// </summary>
        public string FixQuote(string s)
        {
            // Return a string where all ' character are converted to ''
            return s.Replace("\'", "\'\'");
        }

        /// <summary>
        /// Returns false at the end of the results, when there is no reader, or when Read throws.
        /// </summary>
        public bool dbSkip()
        {
            bool more;
            if (rdr != null)
            {
                try
                {
                    // Fetch next record from database
                    more = rdr.Read();
                }
                catch
                {
                    more = false;
                }
            }
            else
            {
                return false;
            }
            return more;
        }

        private Hashtable SQLParams = new Hashtable();

        /// <summary>
        /// Keys are case-sensitive, and adding the same key twice throws.
        /// </summary>
        public void Add(object field, object data)
        {
            SQLParams.Add(field, data);
        }

        public void Clear()
        {
            // Remove all pending parameters
            SQLParams.Clear();
        }

        /// <summary>
        /// Returns null when the column is out of range or the value cannot be read, for example
        /// before the first Read.
        /// </summary>
        public object ofetch(int column)
        {
            // Return the value In	 the specified named field for the current
            // record in the selected recordset.
            object result;
            if (rdrColumn(column))
            {
                try
                {
                    result = rdr[column];
                }
                catch
                {
                    result = null;
                }
            }
            else
            {
                return null;
            }
            return result;
        }

        private List<string> frdrFields = new List<string>();

        public object ofetch(string field)
        {
            // Return the value In	 the specified named field for the current
            // record in the selected recordset.
            int column = rdrFieldToColumn(field);
            object result;
            if (column >= 0)
            {
                try
                {
                    result = rdr[column];
                }
                catch
                {
                    result = null;
                }
            }
            else
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// TrimEnd(null) removes trailing whitespace, such as padding in fixed-width char columns.
        /// </summary>
        public string fetch(string field)
        {
            // Return the value In	 the specified named field for the current
            // record in the selected recordset.
            return myConvert.ToString(ofetch(field)).TrimEnd(null);
        }

        public bool bfetch(string field)
        {
            // Return the value In	 the specified named field for the current
            // record in the selected recordset.
            return myConvert.ToBoolean(ofetch(field));
        }

        public double dfetch(string field)
        {
            // Return the value In	 the specified named field for the current
            // record in the selected recordset.
            return myConvert.ToDouble(ofetch(field));
        }

        /// <summary>
        /// Any nonzero integer counts as true.
        /// </summary>
        public bool tfetch(string field)
        {
            // Return the value In	 the specified named field for the current
            // record in the selected recordset.
            return ifetch(field) != 0;
        }

        public int ifetch(string field)
        {
            // Return the value In	 the specified named field for the current
            // record in the selected recordset.
            return myConvert.ToInt32(ofetch(field));
        }

        public DateTime dtfetch(string field)
        {
            // Return the value In	 the specified named field for the current
            // record in the selected recordset.
            return myConvert.ToDateTime(ofetch(field));
        }

        public Byte[] btfetch(string field)
        {
            // Return the value In	 the specified named field for the current
            // record in the selected recordset.
            return myConvert.ToByteArray(ofetch(field));
        }

        /// <summary>
        /// Cancelling the command first lets the reader close without reading the remaining rows.
        /// The cached field names are cleared so the next result set builds its own.
        /// </summary>
        public void rdrClose()
        {
            // Close the existing record stream
            if (rdr != null)
            {
                if (cmd != null)
                {
                    try
                    {
                        cmd.Cancel();
                    }
                    catch
                    {
                    }
                }

                if (!rdr.IsClosed)
                {
                    try
                    {
                        rdr.Close();
                    }
                    catch
                    {
                    }
                }

                rdr = null;
            }
            frdrFields.Clear();
        }

        /// <summary>
        /// Built once per result set from column 0 of the schema table, the column name,
        /// lowercased. With duplicate names, the lookup finds the first one.
        /// </summary>
        private void rdrGetFieldList()
        {
            // Buid a list of fields in this collection.
            try
            {
                if ((frdrFields.Count < 1) && (rdr != null))
                {
                    DataTable schema = rdr.GetSchemaTable();
                    if (schema != null)
                    {
                        foreach (DataRow sr in schema.Rows)
                        {
                            frdrFields.Add(sr[0].ToString().ToLower());
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public int rdrFieldToColumn(string field)
        {
            // Find the column for a field name.
            rdrGetFieldList();
            return frdrFields.IndexOf(field.ToLower());
        }

        public bool rdrColumn(int c)
        {
            // Return true if a speccific column Exist, else false.
            rdrGetFieldList();
            return ((c >= 0) && (c < frdrFields.Count));
        }

        public string[] rdrFields()
        {
            // Return a list of field names from this result set.
            rdrGetFieldList();
            return frdrFields.ToArray();
        }

        public string[] rdrTypes()
        {
            // Return a list of field types
            List<string> mTypes = new List<string>();
            try
            {
                if (rdr != null)
                {
                    DataTable schema = rdr.GetSchemaTable();
                    if (schema != null)
                    {
                        myDataRow mdr = new myDataRow();
                        foreach (DataRow sr in schema.Rows)
                        {
                            mdr.DataRow = sr;
                            mTypes.Add(mdr.fetch("DataType"));
                        }
                    }
                }
            }
            catch
            {
            }
            return mTypes.ToArray();
        }

        public string[][] rdrGetStructure()
        {
            string[][] structure = new string[0][];
            try
            {
                if (rdr != null)
                {
                    structure = myConvert.DataTableToStringArray(rdr.GetSchemaTable());
                }
            }
            catch
            {
            }
            return structure;
        }

        /// <summary>
        /// The statement is removed from the parent before an owned connection is closed, so the
        /// parent's Close skips it.
        /// </summary>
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
                // Remove the object from the parents register
                fParent.RemoveStmt(this);
            }

            if (createdSqlConn) { fParent.Close(); }
        }

        public void Close()
        {
            Close(true);
        }

        public SqlConn Conn
        {
            get
            {
                return fParent;
            }
        }

        /// <summary>
        /// configString names a configuration entry. This statement owns the connection it creates,
        /// reconnects it before each execution, and closes it in Close.
        /// </summary>
        public SqlStmt(string configString)
        {
            // Open the connection We need
            fParent = new SqlConn(configString);

            // Register this command for the parents cleanup
            fParent.AddStmt(this);

            createdSqlConn = true;
        }

        public SqlStmt()
        {
            // Open the default connection
            fParent = new SqlConn(string.Empty);

            // Register this command for the parents cleanup
            fParent.AddStmt(this);

            createdSqlConn = true;
        }

        /// <summary>
        /// The passed connection is not owned, so Close leaves it open.
        /// </summary>
        public SqlStmt(OleDbConnection connDb)
        {
            // Open the connection we are passed
            fParent = new SqlConn(connDb);

            // Register this command for the parents cleanup
            fParent.AddStmt(this);
        }
        
        public OleDbConnection dbConnection
        {
            get
            {
                return fParent.dbConnection;
            }
        }

        /// <summary>
        /// Only an owned connection is connected from here. A shared one returns false without
        /// trying.
        /// </summary>
        public bool dbConnect(string configString)
        {
            if (createdSqlConn)
            {
                // Is the dbconnect not already open in some other object.
                return fParent.dbConnect(configString);
            }
            else
            {
                return false;
            }
        }

        public bool dbConnect()
        {
            return dbConnect(string.Empty);
        }

        /// <summary>
        /// Setting this before the first connect replaces the configuration lookup.
        /// </summary>
        public string ConnectionData
        {
            get
            {
                return fParent.ConnectionData;
            }
            set
            {
                fParent.ConnectionData = value;
            }
        }

        public MessLog Mess
        {
            get
            {
                return fParent.Mess;
            }
            set
            {
                fParent.Mess = value;
            }
        }

        private static string ParseKeys(string select, ArrayList keys)
        {
            // Find all keynames in a sqlstmt, convert to lowercase,
            // and return sql statment in withouth keynames but with spaces
            keys.Clear();
            int at = -1;
            string key = string.Empty;
            int atTpos;
            try
            {
                while (true)
                {
                    at = select.IndexOf("@", at + 1);
                    if (at >= 0)
                    {
                        // Find the end of name
                        atTpos = at + 1;
                        for (; atTpos < select.Length; atTpos++)
                        {
                            if ((((select[atTpos] < 'A') && ((select[atTpos] < '0') || (select[atTpos] > '9'))) ||
                                    (select[atTpos] > 'z')) ||
                                    ((select[atTpos] != '_') && (select[atTpos] > 'Z') && (select[atTpos] < 'a'))
                                    )
                            {
                                break;
                            }
                        }

                        key = select.Substring(at, atTpos - at);

                        keys.Add(key);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch
            {
            }

            string returnValue = select;
            try
            {
                // Convert keys to ?
                ArrayList arrKeys = new ArrayList(keys);
                while (arrKeys.Count > 0)
                {
                    // Find longest item
                    int atPos = 0;
                    int atLen = 0;
                    for (int i = 0; i < arrKeys.Count; i++)
                    {
                        int l = arrKeys[i].ToString().Length;
                        if (l > atLen)
                        {
                            atLen = l;
                            atPos = i;
                        }
                    }

                    // Change it in statment
                    returnValue = returnValue.Replace(arrKeys[atPos].ToString(), "?");

                    // Remove the item
                    arrKeys.RemoveAt(atPos);
                }
            }
            catch
            {
            }

            for (int i = 0; i < keys.Count; i++)
            {
                // Make sure we use the lowercase version anyway
                keys[i] = keys[i].ToString().ToLower();
            }

            return returnValue;
        }
    }
}
