/*
 * Integration tests for Process: the production report, the Excel import into a grid, the order
 * export from the grid, and the stored last f_o_n. Each test seeds OTS or MySQL tables through the
 * Fixture helpers and calls one Process method. It then checks the rows that come back, the
 * database afterwards, or the messages that Messages gathers from the call. Grid builds an import
 * table, and Row turns a DataRow into pipe-joined text, so whole tables compare as string lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using NorleRio;
using Xunit;

namespace Reporting.Tests
{
  public class ProcessTests : Fixture
  {
    private static string Row(DataRow r)
    {
      // Convert.ToString turns both DBNull and null into empty strings, so blank cells show as
      // nothing between the pipes.
      return string.Join("|", r.ItemArray.Select(v => Convert.ToString(v)));
    }

    [Fact]
    public void ProductionReportShowsEachMachineWithSharesTotalsAndInvalidOrders()
    {
      // Customer 999 is not added, so order A103 shows as Unknown, and product 9999 is not in
      // mspec, so order A104 ends up under INVALID ORDERS.
      Ots("INSERT INTO customer VALUES ('ACME',100); INSERT INTO customer VALUES ('Best',200)");
      Ots("INSERT INTO mspec (prod_code,prod_desc,pack_size,case_wgt,bld_no,mach_no) VALUES (1001,'Crackers','12x8oz',6.5,'B12',5)");
      Ots("INSERT INTO mspec (prod_code,prod_desc,pack_size,case_wgt,bld_no,mach_no) VALUES (2001,'Pretzels','6x16oz',7,'B3',32)");
      // Also made on machine 5, where it comes last, next to its first row on machine 32.
      Ots("INSERT INTO mspec (prod_code,prod_desc,pack_size,case_wgt,bld_no,mach_no) VALUES (2001,'Pretzels','6x16oz',7,'B3',5)");
      Ots("INSERT INTO orders (f_o_n,ship_to,seq,no_cases,order_no,prod_code) VALUES (42,100,1,40,'A100',1001)");
      Ots("INSERT INTO orders (f_o_n,ship_to,seq,no_cases,order_no,prod_code) VALUES (42,200,1,60,'A101',1001)");
      Ots("INSERT INTO orders (f_o_n,ship_to,seq,no_cases,order_no,prod_code) VALUES (42,999,1,120,'A103',2001)");
      Ots("INSERT INTO orders (f_o_n,ship_to,seq,no_cases,order_no,prod_code) VALUES (42,100,2,15,'A104',9999)");
      // This order belongs to run 43 and must not appear in the report for run 42.
      Ots("INSERT INTO orders (f_o_n,ship_to,seq,no_cases,order_no,prod_code) VALUES (43,100,1,50,'B100',1001)");
      // Machine 32 reads m2; only act_ion 99 counts as made.
      MySql("INSERT INTO effic (prod_code,pack_count,m5,m2) VALUES (1001,12,70,0),(2001,10,0,40)");
      // For run 42, machine 5 made 80 + 15 = 95 of product 1001; the 999 row has act_ion 1 and the
      // 7 belongs to run 43, so neither counts.
      MySql("INSERT INTO action VALUES (42,5,99,1001,80),(42,5,99,1001,15),(42,5,1,1001,999),(42,32,99,2001,100),(43,5,99,1001,7)");

      DataTable report = new DataTable();
      // The report must be built without showing any message.
      Assert.Empty(Messages(() => Process.ProductionReport(ref report, "42")));

      // The expected values fit weight = cases × case_wgt (100 × 6.5 = 650, 120 × 7 = 840) and run
      // time = cases × pack_count / machine rate in minutes (100 × 12 / 70 ≈ 17 gives 0:17, 120 ×
      // 10 / 40 = 30 gives 0:30). Pretzels have rate 0 on machine 5 and show 0. Scheduled is 100 +
      // 120 = 220. Rows made only of separators compare as empty strings.
      Assert.Equal(new[] {
        "\u00A0|||MachNo 5||||||",
        "1|A100|1001|Crackers|12x8oz|650|100|B12|0:17|95",
        "\u00B7|||ACME|||40|||",
        "\u00B7|||Best|||60|||",
        "",
        "1|A103|2001|Pretzels|6x16oz|840|120|B3|0|0",
        "\u00B7|||Unknown|||120|||",
        "",
        "\u00B7|||Total Cases Scheduled||220||||",
        "\u00B7|||Total Run Time||0:17||||",
        "\u00B7|||Total Cases Made||95||||",
        "\u00A0|||MachNo 32||||||",
        "1|A103|2001|Pretzels|6x16oz|840|120|B3|0:30|100",
        "\u00B7|||Unknown|||120|||",
        "",
        "\u00B7|||Total Cases Scheduled||120||||",
        "\u00B7|||Total Run Time||0:30||||",
        "\u00B7|||Total Cases Made||100||||",
        "\u00A0|||INVALID ORDERS||||||",
        "|A104|9999||||15|||" }, report.Rows.Cast<DataRow>().Select(Row).Select(r => r.Trim('|') == "" ? "" : r));
    }

    [Fact]
    public void ProductionReportTellsWhyTheOtsDataCannotBeReached()
    {
      // Removing the OTS database file leaves the report nothing to connect to.
      File.Delete("ots.db");
      DataTable report = new DataTable();
      List<string> shown = Messages(() => Process.ProductionReport(ref report, "42"));
      Assert.StartsWith("Cannot connect to DBF's!\n", Assert.Single(shown));
      // The message holds more than the fixed heading, so a reason follows the newline.
      Assert.True(shown[0].Length > "Cannot connect to DBF's!\n".Length);
      Assert.Empty(report.Rows);
    }

    [Fact]
    public void ImportToGridKeepsTheRowsWithAQuantity()
    {
      // The row with quantity 0 is the one to drop, and the numeric 7003 puts a number in the
      // Order # column.
      WriteXlsx("orders.xlsx", new[] {
        new object[] { "Product Code", "Order #", "Quantity" },
        new object[] { 1001, "B200", 25 },
        new object[] { 1002, "B201", 0 },
        new object[] { 2001, "B202", 40 },
        new object[] { 1002, 7003, 10 } });
      DataTable dt = new DataTable();
      Assert.True(Process.ImportToGrid(Path.GetFullPath("orders.xlsx"), ref dt));
      Assert.Equal(new[] { "Product Code", "Order #", "Quantity" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
      Assert.Equal(new[] { "1001|B200|25", "2001|B202|40", "1002|7003|10" }, dt.Rows.Cast<DataRow>().Select(Row));
    }

    private static DataTable Grid(params object[][] rows)
    {
      DataTable dt = new DataTable();
      dt.Columns.Add("Product Code");
      dt.Columns.Add("Order #");
      dt.Columns.Add("Quantity");
      foreach (object[] row in rows)
        dt.Rows.Add(row);
      return dt;
    }

    [Fact]
    public void ImportFromGridNumbersTheOrdersAfterTheControlRecord()
    {
      Ots("UPDATE controll SET order_link=500");
      DataTable dt = Grid(new object[] { 1001, "O'Neil", 25 }, new object[] { 1002, "B201", 0 }, new object[] { 2001, "B202", 40 }, new object[] { 1002, "B203", 10 });
      bool rc = false;
      // The zero-quantity row is skipped, so three orders are written and numbered 501 to 503
      // after the control value 500, with O'Neil stored unchanged.
      Assert.Equal(new[] { "Exported 3 orders..." }, Messages(() => rc = Process.ImportFromGrid(dt, 43, 200)));
      Assert.True(rc);
      Assert.Equal(new[] { "501|43|200|1||0|0|0|0|25|O'Neil|1001", "502|43|200|1||0|0|0|0|40|B202|2001", "503|43|200|1||0|0|0|0|10|B203|1002" },
        Ots("SELECT order_link || '|' || f_o_n || '|' || ship_to || '|' || seq || '|' || glb_code || '|' || rush || '|' || priority || '|' || done || '|' || sort_it"
          + " || '|' || no_cases || '|' || order_no || '|' || prod_code FROM orders ORDER BY order_link"));
      // The control record ends on the last number used.
      Assert.Equal(new[] { "503" }, Ots("SELECT order_link FROM controll"));
    }

    [Fact]
    public void ImportFromGridStopsAtAFailedInsertAndKeepsTheNumbersUsed()
    {
      // The trigger aborts any insert whose order_no is BAD, which is the second grid row.
      Ots("CREATE TRIGGER refuse BEFORE INSERT ON orders WHEN NEW.order_no='BAD' BEGIN SELECT RAISE(ABORT,'refused'); END");
      DataTable dt = Grid(new object[] { 1001, "B200", 25 }, new object[] { 1002, "BAD", 5 }, new object[] { 2001, "B202", 40 });
      List<string> shown = Messages(() => Process.ImportFromGrid(dt, 43, 200));
      // One message names the refused insert with its quoted value, and a second gives the export
      // count.
      Assert.Equal(2, shown.Count);
      Assert.Contains("refused", shown[0]);
      Assert.Contains("'BAD'", shown[0]);
      Assert.Equal("Exported 1 orders...", shown[1]);
      // Only the first order was written; the row after the failure was not.
      Assert.Equal(new[] { "1" }, Ots("SELECT order_link FROM orders"));
      // The control record moves to 2, so the number given to the refused row is not reused.
      Assert.Equal(new[] { "2" }, Ots("SELECT order_link FROM controll"));
    }

    [Fact]
    public void ImportFromGridRefusesWhileAnotherProgramHoldsTheControlRecord()
    {
      // A second connection updates the control record inside an open transaction and so keeps it
      // locked.
      SqlConn other = new SqlConn("OTS");
      Assert.True(other.dbConnect());
      other.StartTransaction();
      SqlStmt hold = new SqlStmt(other);
      Assert.True(hold.DoSQL("UPDATE controll SET order_link=order_link"));
      DataTable dt = Grid(new object[] { 1001, "B200", 25 });
      Assert.Equal(new[] { "Problem locking controll file.  Please Retry..." }, Messages(() => Process.ImportFromGrid(dt, 43, 200)));
      other.Close();
      // Nothing was written, and the control record still reads 0.
      Assert.Empty(Ots("SELECT order_no FROM orders"));
      Assert.Equal(new[] { "0" }, Ots("SELECT order_link FROM controll"));
    }

    [Fact]
    public void TheLastFonIsThereAtTheNextStart()
    {
      Process.SetFON(77);
      // Reload re-reads the saved settings, so 77 comes back only if SetFON stored it rather than
      // just holding it in memory.
      Properties.Settings.Default.Reload();
      Assert.Equal(77, Process.GetFON());
    }
  }
}
