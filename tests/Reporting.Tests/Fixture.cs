/*
 * Base for the Reporting tests. It builds a temporary OTS database and empties the MySQL tables
 * before each test, and restores the working folder afterwards. Its helpers run SQL and fail the
 * test on any error, close the message boxes a job shows, and write spreadsheets to import.
 * Parallel runs are turned off because the current directory and the MySQL tables are shared by
 * the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using NorleRio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Reporting.Tests
{
  /// <summary>
  /// Fresh data for each test: an OTS file made from the program's schema in a folder of its own
  /// (the connection string names ots.db there), and empty MySQL tables.
  /// </summary>
  public abstract class Fixture : IDisposable
  {
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own new folder.
    /// </summary>
    protected readonly string dir = Path.Combine(Path.GetTempPath(), "ots-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This is read by the field initializer before the constructor changes the directory, so
    /// Dispose can go back to it.
    /// </summary>
    private readonly string home = Environment.CurrentDirectory;

    protected Fixture()
    {
      Directory.CreateDirectory(dir);
      Environment.CurrentDirectory = dir;
      File.WriteAllBytes("ots.db", new byte[0]);
      // The script is read from the test output folder, because the current directory is now the
      // temporary one.
      Ots(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema", "ots.sql")));
      // The MySQL tables are not per folder, so they are emptied rather than made anew.
      MySql("DELETE FROM action");
      MySql("DELETE FROM effic");
    }

    public void Dispose()
    {
      Environment.CurrentDirectory = home;
      Directory.Delete(dir, true);
    }

    /// <summary>
    /// Runs SQL on the OTS data; for a query, gives column 0 of each row.
    /// </summary>
    protected static List<string> Ots(string sql)
    {
      SqlStmt stmt = new SqlStmt("OTS");
      List<string> rows = new List<string>();
      // The loop reads rows only while the statement holds a reader, so a non-query that reports
      // true adds nothing.
      for (bool ok = stmt.DoSQL(sql); ok && stmt.Reader != null; ok = stmt.dbSkip())
        rows.Add(stmt.fetch(stmt.rdrFields()[0]));
      Assert.Equal(string.Empty, stmt.LastError);
      stmt.Close();
      return rows;
    }

    protected static void MySql(string sql)
    {
      NorleRio.MySql.SqlConn conn = new NorleRio.MySql.SqlConn("MySQL");
      Assert.True(conn.dbConnect(), conn.LastError);
      NorleRio.MySql.SqlStmt stmt = new NorleRio.MySql.SqlStmt(conn);
      // The result is not checked, because a DELETE that affects no rows gives false; LastError
      // alone tells whether it failed.
      stmt.DoSQL(sql);
      Assert.Equal(string.Empty, stmt.LastError);
      conn.Close();
    }

    /// <summary>
    /// Runs the job and closes each message box it shows, giving their texts.
    /// </summary>
    protected static List<string> Messages(Action job)
    {
      List<string> texts = new List<string>();
      // A Windows Forms timer ticks only while messages are pumped, such as in the modal loop of a
      // message box the job opens.
      Timer timer = new Timer();
      timer.Interval = 50;
      timer.Tick += delegate
      {
        // The forms are copied first, because closing one changes Application.OpenForms during the
        // loop.
        List<Form> forms = new List<Form>();
        foreach (Form f in Application.OpenForms)
          forms.Add(f);
        foreach (Form f in forms)
        {
          // Forms without this private field are left open, and so are hidden ones.
          FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
          if (text != null && f.Visible)
          {
            texts.Add((string)text.GetValue(f));
            f.Close();
          }
        }
      };
      timer.Start();
      try
      {
        job();
      }
      finally
      {
        // The timer is disposed even when the job throws, so no tick outlives the test.
        timer.Dispose();
      }
      return texts;
    }

    /// <summary>
    /// Writes the smallest .xlsx that holds these rows: numbers as numbers, text inline.
    /// </summary>
    protected static void WriteXlsx(string path, object[][] rows)
    {
      const string ns = "http://schemas.openxmlformats.org/";
      StringBuilder sheet = new StringBuilder("<worksheet xmlns=\"" + ns + "spreadsheetml/2006/main\"><sheetData>");
      foreach (object[] row in rows)
      {
        sheet.Append("<row>");
        foreach (object cell in row)
          sheet.Append(cell is string ? "<c t=\"inlineStr\"><is><t>" + cell + "</t></is></c>" : "<c><v>" + cell + "</v></c>");
        sheet.Append("</row>");
      }
      sheet.Append("</sheetData></worksheet>");
      // This is the start of a relationships part; the two entries below complete it with their
      // type and target.
      string rel = "<Relationships xmlns=\"" + ns + "package/2006/relationships\"><Relationship Id=\"r1\" Type=\"" + ns + "officeDocument/2006/relationships/";
      // The archive is written out fully only when the using ends and the archive is disposed.
      using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
      {
        Entry(zip, "[Content_Types].xml", "<Types xmlns=\"" + ns + "package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
          + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
          + "<Override PartName=\"/xl/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Entry(zip, "_rels/.rels", rel + "officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Entry(zip, "xl/workbook.xml", "<workbook xmlns=\"" + ns + "spreadsheetml/2006/main\" xmlns:r=\"" + ns + "officeDocument/2006/relationships\"><sheets><sheet name=\"Orders\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
        Entry(zip, "xl/_rels/workbook.xml.rels", rel + "worksheet\" Target=\"sheet1.xml\"/></Relationships>");
        Entry(zip, "xl/sheet1.xml", sheet.ToString());
      }
    }

    private static void Entry(ZipArchive zip, string name, string text)
    {
      // Disposing the writer flushes the text into the entry and closes the entry.
      using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open()))
        w.Write(text);
    }
  }
}
