using System;
using System.Data;

namespace NorleRio
{
    /// <summary>
    /// Reads the fields of one DataRow the way SqlStmt reads a result: as text, or leniently
    /// converted. A field the row lacks, or DBNull, gives the empty value.
    /// </summary>
    public class myDataRow
    {
        private DataRow fRow = null;

        public DataRow DataRow
        {
            get
            {
                return fRow;
            }
            set
            {
                fRow = value;
            }
        }

        private object ofetch(string field)
        {
            // Return the value of the named field, null when the row does not hold it
            if ((fRow == null) || !fRow.Table.Columns.Contains(field))
            {
                return null;
            }
            return fRow[field];
        }

        public string fetch(string field)
        {
            return myConvert.ToString(ofetch(field));
        }

        public string sfetch(string field)
        {
            return fetch(field);
        }

        public int ifetch(string field)
        {
            return myConvert.ToInt32(ofetch(field));
        }

        public string fetch(int column)
        {
            // Return the value of the column at this position, '' when out of range
            if ((fRow == null) || (column < 0) || (column >= fRow.Table.Columns.Count))
            {
                return string.Empty;
            }
            return myConvert.ToString(fRow[column]);
        }

        public int ifetch(int column)
        {
            if ((fRow == null) || (column < 0) || (column >= fRow.Table.Columns.Count))
            {
                return 0;
            }
            return myConvert.ToInt32(fRow[column]);
        }
    }
}
