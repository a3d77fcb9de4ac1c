// Stand-in for Microsoft.Office.Interop.Excel: Excel is a host program reached through COM, and
// there is no COM here. It holds only the members that the Reporting program calls, and reads the
// real .xls/.xlsx file through the ExcelDataReader package.
using System;
using System.Collections.Generic;
using System.IO;
using ExcelDataReader;

namespace Microsoft.Office.Interop.Excel
{
  public class Application
  {
    public Workbooks Workbooks = new Workbooks();
    public bool ScreenUpdating { get; set; }
    public void Quit() { }
  }

  public class ApplicationClass : Application
  {
  }

  public class Workbooks
  {
    public Workbook Open(string fileName, object updateLinks, object readOnly, object format, object password,
      object writeResPassword, object ignoreReadOnlyRecommended, object origin, object delimiter, object editable,
      object notify, object converter, object addToMru)
    {
      Workbook book = new Workbook();
      using (FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
      using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
      {
        do
        {
          List<object[]> rows = new List<object[]>();
          while (reader.Read())
          {
            object[] row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
              row[i] = reader.GetValue(i);
            rows.Add(row);
          }
          book.sheets.Add(new Worksheet(rows));
        } while (reader.NextResult());
      }
      return book;
    }
  }

  public class Workbook
  {
    internal List<Worksheet> sheets = new List<Worksheet>();

    /// <summary>
    /// Sheets are numbered from 1, as in Excel.
    /// </summary>
    public Worksheets Worksheets { get { return new Worksheets(sheets); } }

    public void Close(object saveChanges, object fileName, object routeWorkbook) { }
  }

  public class Worksheets
  {
    private List<Worksheet> sheets;

    internal Worksheets(List<Worksheet> s)
    {
      sheets = s;
    }

    public object this[object index] { get { return sheets[Convert.ToInt32(index) - 1]; } }
  }

  public class Worksheet
  {
    private List<object[]> rows;

    internal Worksheet(List<object[]> r)
    {
      rows = r;
    }

    /// <summary>
    /// Cells[row, column], numbered from 1; a cell past the used range is empty.
    /// </summary>
    public Worksheet Cells { get { return this; } }

    public object this[object row, object column]
    {
      get
      {
        int r = Convert.ToInt32(row) - 1, c = Convert.ToInt32(column) - 1;
        object value = (r < rows.Count && c < rows[r].Length) ? rows[r][c] : null;
        return new Range(value is DBNull ? null : value);
      }
    }
  }

  public class Range
  {
    internal Range(object value)
    {
      Value2 = value;
    }

    /// <summary>
    /// Numbers as double, text as string, null for an empty cell.
    /// </summary>
    public object Value2 { get; set; }
  }
}
