using System;
using System.IO;
using NorleRio;
using MySql = NorleRio.MySql;

namespace Reporting
{
  /// <summary>
  /// The program's shared connections to the OTS data and to MySQL, and the record lock that
  /// keeps the order numbers unique while they are handed out.
  /// </summary>
  static class DataFuncs
  {
    private static SqlConn OTSConn = null;
    public static MySql.SqlConn MySQLConn = null;
    private static SqlStmt lockStmt = null;
    private static string lockTable = string.Empty;
    private static int lockRecno = 0;

    private static MessLog Log()
    {
      return new MessLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reporting.log"));
    }

    /// <summary>
    /// Hands out a statement on the shared OTS connection, even when the connect fails, so its
    /// Conn can tell the error.
    /// </summary>
    public static bool ConnectToOTS(ref SqlStmt stmt)
    {
      if (OTSConn == null)
      {
        OTSConn = new SqlConn("OTS");
        OTSConn.Mess = Log();
      }
      stmt = new SqlStmt(OTSConn);
      return OTSConn.dbConnect();
    }

    public static void DisconnectFromOTS()
    {
      if (OTSConn != null)
      {
        OTSConn.Close();
        OTSConn = null;
      }
    }

    /// <summary>
    /// The statement stays null when the connect fails; MySQLConn then tells the error.
    /// </summary>
    public static bool ConnectToMySQL(ref MySql.SqlStmt stmt)
    {
      if (MySQLConn == null)
      {
        MySQLConn = new MySql.SqlConn("MySQL");
        MySQLConn.Mess = Log();
      }
      bool ok = MySQLConn.dbConnect();
      if (ok)
      {
        stmt = new MySql.SqlStmt(MySQLConn);
      }
      return ok;
    }

    public static void DisconnectFromMySQL()
    {
      if (MySQLConn != null)
      {
        MySQLConn.Close();
        MySQLConn = null;
      }
    }

    /// <summary>
    /// Starts a transaction on the shared OTS connection and takes the write lock of the record by
    /// writing its first field back unchanged. False when the record is not there or another
    /// program holds the lock.
    /// </summary>
    public static bool LockRecord(string table, int recno)
    {
      lockStmt = new SqlStmt(OTSConn);
      lockTable = table;
      lockRecno = recno;
      OTSConn.StartTransaction();
      lockStmt.Add("@recno", recno);
      if (lockStmt.DoSQL("SELECT * FROM " + table + " WHERE RECNO()=@recno"))
      {
        string field = lockStmt.rdrFields()[0];
        lockStmt.Add("@recno", recno);
        if (lockStmt.DoSQL("UPDATE " + table + " SET " + field + "=" + field + " WHERE RECNO()=@recno"))
        {
          return true;
        }
      }
      ReleaseLocks();
      return false;
    }

    public static int getLockData(string field)
    {
      lockStmt.Add("@recno", lockRecno);
      lockStmt.DoSQL("SELECT " + field + " FROM " + lockTable + " WHERE RECNO()=@recno");
      return lockStmt.ifetch(field);
    }

    public static void setLockData(string field, int value)
    {
      lockStmt.Add("@value", value);
      lockStmt.Add("@recno", lockRecno);
      lockStmt.DoSQL("UPDATE " + lockTable + " SET " + field + "=@value WHERE RECNO()=@recno");
    }

    /// <summary>
    /// Commits what was written under the lock and lets it go.
    /// </summary>
    public static void ReleaseLocks()
    {
      if (lockStmt != null)
      {
        lockStmt.Close();
        lockStmt = null;
      }
      if (OTSConn != null)
      {
        OTSConn.EndTransaction();
      }
    }
  }
}
