/*
 * A bar of controls sits above a read-only grid that shows the table from the last action. Report
 * asks Process for the production report of the FON text and then stores that FON. Import loads a
 * chosen spreadsheet into the grid, and Export hands the grid's table, the FON and the ship-to
 * number to Process.ImportFromGrid. The FON box starts with the value of Process.GetFON.
 */
using System;
using System.Data;
using System.Windows.Forms;
using NorleRio;

namespace Reporting
{
  /// <summary>
  /// The main window: the production report for a FON, and the import of a spreadsheet of orders
  /// and their export to the orders file.
  /// </summary>
  public class MainForm : Form
  {
    private TextBox fonBox = new TextBox();
    private TextBox shipToBox = new TextBox();
    private DataGridView grid = new DataGridView();

    public MainForm()
    {
      Text = "Reporting";
      Width = 1000;
      Height = 600;
      FlowLayoutPanel bar = new FlowLayoutPanel();
      bar.Dock = DockStyle.Top;
      bar.Height = 34;
      bar.Controls.Add(new Label { Text = "FON", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
      bar.Controls.Add(fonBox);
      bar.Controls.Add(NewButton("Production Report", ReportClick));
      bar.Controls.Add(NewButton("Import Spreadsheet", ImportClick));
      bar.Controls.Add(new Label { Text = "Ship To", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
      bar.Controls.Add(shipToBox);
      bar.Controls.Add(NewButton("Export Orders", ExportClick));
      grid.Dock = DockStyle.Fill;
      grid.ReadOnly = true;
      grid.AllowUserToAddRows = false;
      // The grid is added before the bar, so the bar docks to the top first and the grid fills the
      // space left below it.
      Controls.Add(grid);
      Controls.Add(bar);
      fonBox.Text = Process.GetFON().ToString();
    }

    private static Button NewButton(string text, EventHandler click)
    {
      Button b = new Button { Text = text, AutoSize = true };
      b.Click += click;
      return b;
    }

    private void ReportClick(object sender, EventArgs e)
    {
      DataTable report = new DataTable();
      Process.ProductionReport(ref report, fonBox.Text);
      grid.DataSource = report;
      // The FON is stored only after the report has run, converted from the same text the report
      // was given.
      Process.SetFON(myConvert.ToInt32(fonBox.Text));
    }

    private void ImportClick(object sender, EventArgs e)
    {
      OpenFileDialog dlg = new OpenFileDialog();
      dlg.Filter = "Excel files (*.xls;*.xlsx)|*.xls;*.xlsx";
      if (dlg.ShowDialog() == DialogResult.OK)
      {
        DataTable dt = new DataTable();
        Process.ImportToGrid(dlg.FileName, ref dt);
        grid.DataSource = dt;
      }
    }

    private void ExportClick(object sender, EventArgs e)
    {
      // Export sends whatever table the grid shows, whether it came from the report or from an
      // import.
      Process.ImportFromGrid((DataTable)grid.DataSource, myConvert.ToInt32(fonBox.Text), myConvert.ToInt32(shipToBox.Text));
    }
  }
}
