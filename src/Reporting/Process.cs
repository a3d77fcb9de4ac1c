/*
 * Builds a production report from orders, machine specs and MySQL action and efficiency data,
 * loads order lines from an Excel sheet into a grid, and inserts grid rows into the orders table.
 * Each public database entry point opens its own DBF connection, and ProductionReport also opens a
 * MySQL one. In finally blocks it closes the statements and disconnects, so a failed connect still
 * gets cleaned up. An import is meant to run in two steps: ImportToGrid fills a three-column table
 * (product code, order number, quantity), and ImportFromGrid reads those same column positions
 * back when writing orders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Drawing;
using System.Reflection;
using Excel = Microsoft.Office.Interop.Excel;
using NorleRio;
using MySql = NorleRio.MySql;

namespace Reporting
{
  static class Process
  {
    /// <summary>
    /// Predicate for finding a customer in a customer list
    /// </summary>
    /// <param name="shipTo">ship to to search for</param>
    /// <returns>bool</returns>
    private static Predicate<custData> byShipTo(int shipTo)
    {
      // The closure captures shipTo. List.Find returns the first customer with that ship-to, or
      // null when none matches.
      return delegate(custData cd)
      {
        return cd.cShipTo == shipTo;
      };
    }
    /// <summary>
    /// Create the data for the Production Report
    /// </summary>
    /// <param name="Report">DataTable for report</param>
    /// <param name="FON">Foward Order Number</param>
    public static void ProductionReport(ref DataTable Report,string FON)
    {
      // MySQL is only tried after the DBF connection succeeds. Each connection is closed in its
      // own finally, so both are released even if DoProdRep throws.
      SqlStmt stmt = null;

      try
      {
        if (DataFuncs.ConnectToOTS(ref stmt))
        {
          MySql.SqlStmt Mstmt = null;
          try
          {
            if (DataFuncs.ConnectToMySQL(ref Mstmt))
            {
              DoProdRep(ref Report, FON, stmt, Mstmt);
            }
            else
              ShowConnectionError(Mstmt);
          }
          finally
          {
            if (Mstmt != null) { Mstmt.Close(); Mstmt = null; }
            DataFuncs.DisconnectFromMySQL();
          }
        }
        else
          ShowConnectionError(stmt);
      }
      finally
      {
        if (stmt != null) { stmt.Close(); stmt = null; }
        DataFuncs.DisconnectFromOTS();
      }
    }

    private static string SpanToString(TimeSpan t)
    {
      // Days are folded into the hour count so spans over a day stay readable. For example, 1 day
      // 2 h 5 min gives "26:05".
      int hrs = t.Hours + (t.Days * 24);
      return hrs.ToString() + ":" + t.Minutes.ToString("D2");
    }

    /// <summary>
    /// Main process for Production Report
    /// </summary>
    /// <param name="Report">DataTable for report</param>
    /// <param name="FON">Forward Order Numbe</param>
    /// <param name="stmt"></param>
    /// <param name="Mstmt"></param>
    private static void DoProdRep(
      ref DataTable Report
     ,string FON
     ,SqlStmt stmt
     ,MySql.SqlStmt Mstmt
    )
    {
      List<custData> cdata = new List<custData>();
      custData cd = new custData();

      // Entry 0 is a catch-all for orders whose ship_to has no customer row. The lookup below
      // falls back to index 0.
      cd.cName = "Unknown";
      cd.cShipTo = 0;
      cd.cCases = 0;
      cdata.Add(cd);
      // DoSQL returning true means a current row exists. dbSkip advances and reports whether
      // another row is there, so this loop reads every customer.
      bool ok = stmt.DoSQL("select * from customer");
      while (ok)
      {
        cd = new custData();
        cd.cName = stmt.fetch("name");
        cd.cShipTo = stmt.ifetch("ship_to");
        cd.cCases = 0;
        cdata.Add(cd);
        ok = stmt.dbSkip();
      }

      StringBuilder sql = 
        new StringBuilder(
          "select o.*,m.* from orders o left join mspec m on o.prod_code=m.prod_code");
      // The FON text goes through ToInt32, so non-numeric input becomes 0. For example, "12a"
      // produces "where o.f_o_n=0".
      if (FON != string.Empty)
        sql.AppendFormat(" where o.f_o_n={0}", myConvert.ToInt32(FON));
      // The leading loop below collects rows whose machine number is not positive and stops at the
      // first positive one. The grouping loop only sums adjacent rows with the same product code
      // and machine.
      sql.Append(" order by m.mach_no,o.seq,m.flv_int,m.bld_no,m.gri_nd,m.inn_er,m.prod_code,m.pack_wt");
      ok = stmt.DoSQL(sql.ToString());
      // get all the orders with no machine specification
      List<object[]> invalidOrders = new List<object[]>();
      while (ok)
      {
        if (stmt.ifetch("mach_no") > 0)
          break;
        else
          invalidOrders.Add(
            new object[10] {
             null,stmt.fetch("order_no"),stmt.fetch("prod_code"),null,null,null,stmt.fetch("no_cases"),null,null,null
            }
          );
        ok = stmt.dbSkip();
      }
      // If no row with a positive machine number remains, no columns or rows are added at all.
      // This includes the invalid orders.
      if (ok)
      {
        Report.Columns.Add("Seq");
        Report.Columns.Add("Order No");
        Report.Columns.Add("Prod Code");
        Report.Columns.Add("Product Description");
        Report.Columns.Add("Pkg Size");
        Report.Columns.Add("Lbs/PC");
        Report.Columns.Add("Cases/PC");
        Report.Columns.Add("Blend #");
        Report.Columns.Add("Run Time");
        Report.Columns.Add("Qty Prod");
        Hashtable htActual = new Hashtable();
        // -99 never equals a real machine, so the first group always writes a machine header. The
        // mach > 0 test below keeps totals from being written before that first header.
        int mach = -99;
        int tcases = 0;
        TimeSpan ttime = TimeSpan.Zero;
        int cmade = 0;
        while (ok)
        {
          int machine = stmt.ifetch("mach_no");
          // The ten slots line up with the ten columns added above. Slot 5 starts as the case
          // weight and is multiplied later. Slots 6, 8 and 9 are placeholders filled after the
          // group is summed.
          object[] row = new object[10] {
                 stmt.fetch("seq") 
                ,stmt.fetch("order_no")
                ,stmt.fetch("prod_code")
                ,stmt.fetch("prod_desc")
                ,stmt.fetch("pack_size")
                ,stmt.dfetch("case_wgt")
                ,0
                ,stmt.fetch("bld_no")
                ,0
                ,0
              };
          int cases = 0;
          int code = stmt.ifetch("prod_code");
          // Sums consecutive rows sharing product code and machine. This relies on the order by
          // placing them next to each other. Per-customer cases build up in cdata as the rows are
          // read.
          while (ok && code == stmt.ifetch("prod_code") && machine == stmt.ifetch("mach_no"))
          {
            int idx = -1;
            cd = cdata.Find(byShipTo(stmt.ifetch("ship_to")));
            if (cd != null)
              idx = cdata.IndexOf(cd);
            if (idx < 0)
              idx = 0;
            cdata[idx].cCases += stmt.ifetch("no_cases");
            cases += stmt.ifetch("no_cases");
            ok = stmt.dbSkip();
            // Keeps the UI responsive while rows are read.
            Application.DoEvents();
          }
          // A group with no cases writes nothing and does not trigger a machine change either. Its
          // customers still hold zero cases, so nothing carries over.
          if (cases > 0)
          {
            // On a machine change it does four things in order: writes the previous machine's
            // totals, resets the running totals, writes a header, and reloads the actual
            // quantities for the new machine.
            if (mach != machine)
            {
              if (mach > 0)
              {
                Report.Rows.Add(new object[10] { "\u00B7", null, null, "Total Cases Scheduled", null, tcases, null, null, null, null });
                Report.Rows.Add(new object[10] { "\u00B7", null, null, "Total Run Time"       , null, SpanToString(ttime), null, null, null, null });
                Report.Rows.Add(new object[10] { "\u00B7", null, null, "Total Cases Made"      , null, cmade, null, null, null, null });
              }
              tcases = 0;
              ttime = TimeSpan.Zero;
              cmade = 0;
              Report.Rows.Add( new object[10] { "\u00A0", null, null, "MachNo " + machine.ToString(), null, null, null, null, null, null });
              mach = machine;
              htActual.Clear();
              // Sums cases with act_ion 99 per product for this FON (every FON, as the orders,
              // when none is given) and machine. The group by gives one row per product, so
              // Hashtable.Add cannot meet a duplicate key.
              bool more = Mstmt.DoSQL(
                string.Format(
                  "SELECT sum(cas_es) as qty,pro_duct FROM action WHERE {0}machine={1} and act_ion=99 group by pro_duct",
                  (FON != string.Empty) ? "f_o_n=" + myConvert.ToInt32(FON) + " and " : string.Empty,machine
                )
              );
              while (more)
              {
                htActual.Add(
                  Mstmt.fetch("pro_duct"),
                  Mstmt.ifetch("qty")
                );
                more = Mstmt.dbSkip();
              }
            }
            // Gives pounds for the group. For example, 40 cases at a case weight of 25.5 gives
            // 1020.
            row[5] = cases * (double)row[5];
            row[6] = cases;
            tcases += cases;
            int cpm = 0, pcount = 0;
            // Reads the first effic row for the product. If none is found, cpm stays 0 and no run
            // time is computed.
            if (Mstmt.DoSQL(string.Format("select * from effic where prod_code={0}",row[2])))
            {
              int mno;
              // Machines numbered 30 and above share the columns of the lower numbers. For
              // example, machine 32 reads column m2.
              if ((mno = machine) >= 30)
                mno -= 30;
              cpm = Mstmt.ifetch("m" + mno.ToString());
              pcount = Mstmt.ifetch("pack_count");
            }
            if (cpm > 0)
            {
              // The division is integer, so minutes are truncated before conversion. For example,
              // 10 cases × 3 / 4 = 7 minutes, not 7.5.
              TimeSpan mins = TimeSpan.FromMinutes(cases * pcount / cpm);
              row[8] = SpanToString(mins);
              ttime += mins;
            }
            // Product codes are matched as Hashtable keys. A hit needs row[2] to equal the key
            // fetched from action.
            if(htActual.ContainsKey(row[2]))
            {
              row[9] = htActual[row[2]];
              cmade += (int)htActual[row[2]];
            }
            Report.Rows.Add(row);
            // Writes one line per customer that ordered in this group, under the product line.
            // Each count is then cleared so the next group starts at zero.
            foreach (custData cinfo in cdata)
            {
              if (cinfo.cCases > 0)
              {
                row = new object[10] {"\u00B7",null,null,null,null,null,null,null,null,null};
                row[3] = cinfo.cName;
                row[6] = cinfo.cCases;
                Report.Rows.Add(row);
                cinfo.cCases = 0;
              }
            }
            // A one-element row leaves every other column at its default, giving a blank spacer
            // line.
            Report.Rows.Add(new object[1]);
          }
        }
        // Totals for the last machine, which the machine-change branch never reaches.
        if (tcases > 0 || ttime > TimeSpan.Zero || cmade > 0)
        {
          Report.Rows.Add(new object[10] { "\u00B7", null, null, "Total Cases Scheduled", null, tcases, null, null, null, null });
          Report.Rows.Add(new object[10] { "\u00B7", null, null, "Total Run Time", null, SpanToString(ttime), null, null, null, null });
          Report.Rows.Add(new object[10] { "\u00B7", null, null, "Total Cases Made", null, cmade, null, null, null, null });
        }
        // Orders without a positive machine number are listed last under their own header. Only
        // the order number, product code and case count are filled in.
        if (invalidOrders.Count > 0)
        {
          Report.Rows.Add(new object[10] { "\u00A0", null, null, "INVALID ORDERS", null, null, null, null, null, null });
          foreach (object[] row in invalidOrders)
            Report.Rows.Add(row);
        }
      }
    }
    /// <summary>
    /// Release an Excel Object
    /// </summary>
    /// <param name="obj"></param>
    private static void releaseObject(object obj)
    {
      try
      {
        // ReleaseComObject drops the runtime wrapper's reference so Excel can exit. GC.Collect
        // runs on every call, whether or not the release threw.
        if (obj != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
        obj = null;
      }
      catch
      {
        obj = null;
      }
      finally
      {
        GC.Collect();
      }
    }
    /// <summary>
    /// Load a datatable with an excel spreadsheet.
    /// </summary>
    /// <param name="FileName">Path and name of spreadsheet to load</param>
    /// <param name="dt">DataTable to load into</param>
    /// <returns></returns>
    public static bool ImportToGrid(string FileName, ref DataTable dt)
    {
      object missing = Missing.Value;
      bool rc = false;
      // Excel is started here and quit in the outer finally, even when opening or reading fails.
      Excel.Application App = new Excel.ApplicationClass();
      
      try
      {
        Excel.Workbook book = null;
        try
        {
          // Missing.Value fills every optional COM parameter of Workbooks.Open.
          book = App.Workbooks.Open(FileName, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing);
          App.ScreenUpdating = false;

          dt.Columns.Add("Product Code");
          dt.Columns.Add("Order #");
          dt.Columns.Add("Quantity");

          // Worksheet indexes are 1-based, so this is the first sheet.
          Excel.Worksheet sheet = (Excel.Worksheet)book.Worksheets[1];
          try
          {
            Excel.Range r = null;
            // Reading starts at row 2 and takes columns 1–3 as product code, order number and
            // quantity.
            for (int irow=2; irow <= 65535; irow++)
            {
              object[] row = new object[3];
              for (int icol = 1; icol < 4; icol++)
              {
                r = (Excel.Range)sheet.Cells[irow, icol];
                if (r != null)
                  if (r.Value2 != null)
                    row[icol - 1] = r.Value2;
              }
              // Only rows with a positive quantity are kept. A text quantity that does not parse
              // counts as 0 and is skipped.
              if (row[2] != null && myConvert.ToInt32(row[2]) > 0)
                dt.Rows.Add(row);
              // Stops once six rows in total, not necessarily consecutive, have been skipped. For
              // example, with 19 good rows at sheet rows 2–20, the loop breaks at row 26, when 19
              // < 20.
              if (dt.Rows.Count < (irow - 6)) break;
              Application.DoEvents();
            }
          }
          finally
          {
            releaseObject(sheet);
          }
          App.ScreenUpdating = true;
          // Closes without saving. rc is set only if every step ran, and there is no catch, so
          // exceptions reach the caller after cleanup.
          book.Close(false,missing,missing);
          rc = true;
        }
        finally
        {
          releaseObject(book);
        }
      }
      finally
      {
        App.Quit();
        releaseObject(App);
      }

      return rc;
    }

    /// <summary>
    /// Get the Last Used F_O_N
    /// </summary>
    /// <returns></returns>
    public static int GetFON()
    {
      return Properties.Settings.Default.last_fon;
    }

    public static void SetFON(int fon)
    {
      // The setting is written through the indexer and then saved, so the next GetFON returns this
      // value.
      Properties.Settings.Default["last_fon"] = fon;
      AppSetting.SaveSettings(Properties.Settings.Default);
    }
    /// <summary>
    /// Take the contents of datatable and export to the orders file
    /// </summary>
    /// <param name="dt"></param>
    /// <param name="fon"></param>
    /// <param name="shipTo"></param>
    /// <returns></returns>
    public static bool ImportFromGrid(DataTable dt, int fon, int shipTo)
    {
      bool rc = false;

      SqlStmt Stmt = null;
      try
      {
        if (DataFuncs.ConnectToOTS(ref Stmt))
        {
          // Record 1 of controll is locked before the order_link counter is read. This keeps
          // concurrent exports from handing out the same link numbers.
          if (DataFuncs.LockRecord("controll", 1))
          {
            int cnt = 0;
            string err = string.Empty;
            try
            {
              // Each inserted order takes the next link number. The counter is written back only
              // if at least one insert succeeded.
              int order_link = DataFuncs.getLockData("order_link");
              SqlHelper q = new SqlHelper(SqlHelper.dbType.DBF);
              // Fields shared by every order are added once. The per-row fields below are updated
              // with Change on each pass before BuildCmd.
              q.Add("F_O_N", fon);
              q.Add("ship_to", shipTo);
              q.Add("seq", 1);
              q.Add("glb_code", "");
              q.Add("rush", false);
              q.Add("priority", false);
              q.Add("done", false);
              q.Add("sort_it", 0);
              myDataRow dr = new myDataRow();
              foreach (DataRow row in dt.Rows)
              {
                dr.DataRow = row;
                // Column positions 2, 1 and 0 match the quantity, order number and product code
                // layout built by ImportToGrid.
                int cases = dr.ifetch(2);
                if (cases > 0)
                {
                  q.Change("no_cases", cases);
                  q.Change("order_no", dr.fetch(1));
                  q.Change("prod_code", dr.ifetch(0));
                  q.Change("order_link", ++order_link);
                  string sql = q.BuildCmd("orders", true);
                  // The first failed insert stops the loop. Orders already inserted stay, and
                  // their link numbers are still saved.
                  if (!Stmt.DoSQL(sql))
                  {
                    err = Stmt.LastError + "\n" + sql;
                    break;
                  }
                  cnt++;
                }
                Application.DoEvents();
              }
              if (cnt > 0)
                DataFuncs.setLockData("order_link", order_link);
              rc = cnt > 0;
            }
            finally
            {
              // Locks are released before any message box is shown, so a dialog left open does not
              // hold the lock.
              DataFuncs.ReleaseLocks();
            }
            if (err.Length > 0) MessageBox.Show(err);
            MessageBox.Show("Exported " + cnt.ToString() + " orders...");
          }
          else
            MessageBox.Show("Problem locking controll file.  Please Retry...");
        }
        else
          ShowConnectionError(Stmt);
      }
      finally
      {
        if (Stmt != null) { Stmt.Close(); Stmt = null; }
        DataFuncs.DisconnectFromOTS();
      }
      return rc;
    }

    public static void ShowConnectionError(MySql.SqlStmt stmt)
    {
      string err = ConnectionError(stmt);
      if (err != string.Empty) err = "\n" + err;
      MessageBox.Show("Cannot connect to MySQL!" + err);
    }

    public static string ConnectionError(MySql.SqlStmt stmt)
    {
      string rc = string.Empty;
      if (stmt != null)
      {
        // The connection's error is preferred, and the statement's is used only when that is
        // empty. A null statement falls back to the shared MySQL connection.
        if (stmt.Conn != null) rc = stmt.Conn.LastError;
        if (rc == string.Empty) rc = stmt.LastError;
      }
      else if (DataFuncs.MySQLConn != null) rc = DataFuncs.MySQLConn.LastError;
      return rc;
    }

    public static void ShowConnectionError(SqlStmt stmt)
    {
      string err = ConnectionError(stmt);
      if (err != string.Empty) err = "\n" + err;
      MessageBox.Show("Cannot connect to DBF's!" + err);
    }

    public static string ConnectionError(SqlStmt stmt)
    {
      // Unlike the MySQL version, a null statement gives an empty string, so only the generic
      // message is shown.
      string rc = string.Empty;
      if (stmt != null)
      {
        if (stmt.Conn != null) rc = stmt.Conn.LastError;
        if (rc == string.Empty) rc = stmt.LastError;
      }
      return rc;
    }
    #region Nested Classes
    /// <summary>
    /// A class rather than a struct, so the foreach in DoProdRep can reset cCases on the stored
    /// entries.
    /// </summary>
    private class custData
    {
      public string cName;
      public int cShipTo;
      public int cCases;
      public custData() { }
    }
    #endregion
  }
}
