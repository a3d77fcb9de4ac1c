using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorleRio
{
    /// <summary>
    /// Collects field names and values and builds the SQL text that writes them, with each value
    /// written in as a literal of the database's dialect.
    /// </summary>
    public class SqlHelper
    {
        public enum dbType { DBF }

        private List<string> fFields = new List<string>();
        private List<object> fValues = new List<object>();

        /// <summary>
        /// DBF is the only dialect there is, so the type chooses nothing yet.
        /// </summary>
        public SqlHelper(dbType type)
        {
        }

        public void Add(string field, object value)
        {
            fFields.Add(field);
            fValues.Add(value);
        }

        /// <summary>
        /// Replaces the value of a field added before; a field not added yet is added.
        /// </summary>
        public void Change(string field, object value)
        {
            int ix = fFields.FindIndex(delegate(string f) { return string.Compare(f, field, true) == 0; });
            if (ix < 0)
            {
                Add(field, value);
            }
            else
            {
                fValues[ix] = value;
            }
        }

        /// <summary>
        /// Only the INSERT command is built: nothing tells what else a false insert would build.
        /// For example, "INSERT INTO orders (name,rush) VALUES ('O''Brien',.T.)".
        /// </summary>
        public string BuildCmd(string table, bool insert)
        {
            string values = string.Join(",", fValues.ConvertAll<string>(Literal).ToArray());
            return "INSERT INTO " + table + " (" + string.Join(",", fFields.ToArray()) + ") VALUES (" + values + ")";
        }

        private static string Literal(object value)
        {
            // DBF literals: strings in single quotes with quotes doubled, logicals .T./.F.
            if ((value == null) || (value is DBNull))
            {
                return "NULL";
            }
            if (value is bool)
            {
                return ((bool)value) ? ".T." : ".F.";
            }
            if (value is string)
            {
                return "'" + ((string)value).Replace("'", "''") + "'";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
