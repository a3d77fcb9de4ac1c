/*
 * Integration tests for the NorleRio data layer. They cover the OTS and MySQL connections and
 * statements, the DBF literal writer and the lenient converters in myConvert. Each database test
 * calls dbConnect before it builds a statement on the connection, and closes the connection at the
 * end. The Fixture base class supplies the Ots and MySql helpers that add views, indexes or side
 * statements.
 */
using System;
using System.Data;
using System.Linq;
using NorleRio;
using Xunit;

namespace Reporting.Tests
{
  public class NorleRioTests : Fixture
  {
    [Fact]
    public void SqlStmtBindsNamedParametersInsideATransaction()
    {
      SqlConn conn = new SqlConn("OTS");
      Assert.True(conn.dbConnect());
      SqlStmt stmt = new SqlStmt(conn);
      conn.StartTransaction();
      Assert.True(conn.InTransaction());
      // Keys bind by their place in the text, whatever their case, order added or shared prefix.
      stmt.Add("@Name2", "Best");
      stmt.Add("@name", "ACME");
      stmt.Add("@ship", 200);
      // The text uses @name first and @name2 second, so ACME goes into the first SELECT and Best
      // with 200 into the second, which inserts two rows.
      Assert.True(stmt.DoSQL("INSERT INTO customer (name, ship_to) SELECT @name, 100 UNION ALL SELECT @name2, @ship"));
      Assert.Equal(2, stmt.RowsAffected);
      conn.EndTransaction();
      Assert.False(conn.InTransaction());

      // A key used twice in the text binds at both places.
      stmt.Add("@Ship", 150);
      // @Ship replaces the earlier @ship value, so both places read 150 and the filter keeps
      // ship_to between 150 and 250: Best at 200 matches and ACME at 100 does not.
      Assert.True(stmt.DoSQL("SELECT name, ship_to, ship_to * 1.5 AS half FROM customer WHERE ship_to > @ship AND ship_to < @SHIP + 100"));
      // fetch finds the column whatever the case of the name it is given.
      Assert.Equal("Best", stmt.fetch("NAME"));
      Assert.Equal(200, stmt.ifetch("ship_to"));
      Assert.Equal(300.0, stmt.dfetch("half"));
      Assert.Equal(new[] { "name", "ship_to", "half" }, stmt.rdrFields());
      Assert.Equal(new[] { "System.String", "System.Int32", "System.Double" }, stmt.rdrTypes());
      // Only one row matched, so there is no next row to move to.
      Assert.False(stmt.dbSkip());

      // A failing statement returns false and leaves its message in LastError instead of throwing.
      Assert.False(stmt.DoSQL("SELECT nothing FROM nowhere"));
      Assert.NotEqual(string.Empty, stmt.LastError);
      conn.Close();
      Assert.False(conn.Connected());
      // Closing the connection also leaves the statement with no reader.
      Assert.Null(stmt.Reader);
    }

    [Fact]
    public void SqlConnReadsTheStructureOfTheOtsTables()
    {
      Ots("CREATE VIEW big_orders AS SELECT * FROM orders WHERE no_cases > 100");
      Ots("CREATE INDEX by_fon ON orders (f_o_n, seq)");
      SqlConn conn = new SqlConn("OTS");
      Assert.True(conn.dbConnect());
      Assert.Subset(new[] { "controll", "customer", "mspec", "orders" }.ToHashSet(), conn.GetTableNames().ToHashSet());
      Assert.DoesNotContain("big_orders", conn.GetTableNames());
      // Passing true lists the views in place of the tables.
      Assert.Equal(new[] { "big_orders" }, conn.GetTableNames(true));
      Assert.Equal(new[] { "name", "ship_to" }, conn.FieldList("customer"));
      // A name may carry its owner and brackets, and field names match whatever their case.
      Assert.True(conn.FieldExist("[dbo].[Orders]", "ORDER_LINK"));
      Assert.False(conn.FieldExist("orders", "machine"));
      // The result is a header row of column names followed by one row per index column, so
      // positions are looked up by name in row 0.
      string[][] index = conn.GetSchemasa("orders", true);
      int name = Array.IndexOf(index[0], "INDEX_NAME"), column = Array.IndexOf(index[0], "COLUMN_NAME");
      // Each column of by_fon gives one row, and the first comes back as F_O_N rather than in the
      // lower case written in CREATE INDEX.
      Assert.Equal(new[] { "by_fon F_O_N", "by_fon seq" }, index.Skip(1).Select(r => r[name] + " " + r[column]));
      conn.Close();
    }

    [Fact]
    public void MySqlConnAndStmtRunSqlAndReadTheStructure()
    {
      NorleRio.MySql.SqlConn conn = new NorleRio.MySql.SqlConn("MySQL");
      Assert.True(conn.dbConnect());
      NorleRio.MySql.SqlStmt stmt = new NorleRio.MySql.SqlStmt(conn);
      conn.StartTransaction();
      Assert.True(stmt.DoSQL("INSERT INTO action VALUES (42, 5, 99, 1001, 80), (42, 5, 99, 1002, 15)"), stmt.LastError);
      conn.EndTransaction();
      // The two inserted rows make one group per product: 1001 with 80 cases and 1002 with 15.
      Assert.True(stmt.DoSQL("select pro_duct, sum(cas_es) as qty from action group by pro_duct order by pro_duct"), stmt.LastError);
      Assert.Equal("1001", stmt.fetch("PRO_DUCT"));
      Assert.Equal(80, stmt.ifetch("qty"));
      // An unknown column reads as an empty string.
      Assert.Equal(string.Empty, stmt.fetch("missing"));
      Assert.True(stmt.dbSkip());
      Assert.False(stmt.dbSkip());
      // No action row has f_o_n 0, and a statement that changes no row counts as a failure.
      Assert.False(stmt.DoSQL("DELETE FROM action WHERE f_o_n = 0"));
      Assert.False(stmt.DoSQL("SELECT * FROM nowhere"));
      Assert.Contains("nowhere", stmt.LastError);

      Assert.Equal(new[] { "action", "effic" }, conn.GetTableNames().OrderBy(t => t));
      Assert.Empty(conn.GetTableNames(true));
      // The third argument puts the schema name in front of each table name.
      Assert.Contains("reporting.effic", conn.GetTableNames(false, string.Empty, true));
      Assert.Equal("reporting", conn.GetOwner("effic"));
      Assert.Equal(new[] { "f_o_n", "machine", "act_ion", "pro_duct", "cas_es" }, conn.FieldList("reporting.action"));
      // Field names match without regard to case, and effic has no m30 column.
      Assert.True(conn.FieldExist("effic", "M29"));
      Assert.False(conn.FieldExist("effic", "m30"));

      // A commit that fails, here on a connection dropped by the server, is told in LastError.
      conn.StartTransaction();
      Assert.True(stmt.DoSQL("SELECT CONNECTION_ID() AS id"), stmt.LastError);
      // The session's own id builds a KILL statement, which the fixture's MySql helper runs to end
      // this connection while its transaction is still open.
      string kill = "KILL " + stmt.ifetch("id");
      Assert.True(stmt.DoSQL("INSERT INTO action VALUES (44, 5, 99, 1001, 1)"), stmt.LastError);
      MySql(kill);
      conn.EndTransaction();
      Assert.NotEqual(string.Empty, conn.LastError);
      // The connection stops counting as in a transaction even though the commit failed.
      Assert.False(conn.InTransaction());
      conn.Close();
      Assert.False(conn.Connected());
    }

    [Fact]
    public void SqlHelperWritesDbfLiterals()
    {
      SqlHelper q = new SqlHelper(SqlHelper.dbType.DBF);
      q.Add("name", "O'Brien");
      q.Add("rush", true);
      q.Add("done", false);
      q.Add("weight", 1.5);
      // Change overwrites weight in place and appends seq, which was never added, at the end.
      q.Change("weight", 2.25);
      q.Change("seq", 3);
      // The apostrophe is doubled, booleans become .T. and .F., and the columns keep the order in
      // which they were first added.
      Assert.Equal("INSERT INTO orders (name,rush,done,weight,seq) VALUES ('O''Brien',.T.,.F.,2.25,3)", q.BuildCmd("orders", true));
    }

    [Fact]
    public void MyConvertFallsBackToItsDefaults()
    {
      // A decimal string does not convert to an int and gives 0.
      Assert.Equal(0, myConvert.ToInt32("12.5"));
      Assert.Equal(7, myConvert.ToInt32(DBNull.Value, 7));
      Assert.Equal(7, myConvert.StrToIntDef(null, 7));
      Assert.Equal(1.5, myConvert.StrToFloatDef(null, 1.5));
      // A value beyond the int range clamps to int.MaxValue.
      Assert.Equal(int.MaxValue, myConvert.ToInt32(1e12));
      Assert.Equal(2, myConvert.ToInt32(2.5));
      // The char 'T' gives false, while the string "True" gives true.
      Assert.False(myConvert.ToBoolean('T'));
      Assert.True(myConvert.ToBoolean("True"));
      Assert.Equal(0.0, myConvert.ToDouble("abc"));
      Assert.Equal(DateTime.MinValue, myConvert.ToDateTime("not a date"));
      // Each byte becomes two upper-case hex digits.
      Assert.Equal("0AFF", myConvert.ByteArrayToString(new byte[] { 0x0A, 0xFF }));

      DataTable dt = new DataTable();
      dt.Columns.Add("a");
      dt.Columns.Add("b", typeof(int));
      dt.Rows.Add("x", DBNull.Value);
      // Row 0 holds the column names, and each later row holds the values as text, with DBNull as
      // an empty string.
      string[][] rows = myConvert.DataTableToStringArray(dt);
      Assert.Equal(new[] { "a", "b" }, rows[0]);
      Assert.Equal(new[] { "x", "" }, rows[1]);
    }
  }
}
