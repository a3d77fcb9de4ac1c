using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Odbc;
using Devart.Data.MySql;

namespace NorleRio
{
  /// <summary>
  /// Lenient converters: every failure is caught and turned into the given default (empty string,
  /// false, 0 or DateTime.MinValue), so callers never see a conversion exception.
  /// </summary>
  public static class myConvert
  {
    /// <summary>
    /// Convert an object to a string.  If unable to convert, return an empty string.
    /// </summary>
    /// <param name="o">Object to convert</param>
    /// <returns></returns>
    public static string ToString(object o)
    {
      return ToString(o, string.Empty);
    }

    /// <summary>
    /// Convert an object to a string.  If unable to convert, return the specified value.
    /// </summary>
    /// <param name="o">Object to convert</param>
    /// <param name="def">Default to return</param>
    /// <returns></returns>
    public static string ToString(object o, string def)
    {
      try
      {
        return Convert.ToString(o);
      }
      catch
      {
        return def;
      }
    }

    /// <summary>
    /// Convert an object to a bool
    /// </summary>
    /// <param name="o">Object to convert</param>
    /// <returns>False if unable to convert</returns>
    public static bool ToBoolean(object o)
    {
      return ToBoolean(o, false);
    }

    /// <summary>
    /// Convert an object to a bool
    /// </summary>
    /// <param name="o">Object to convert</param>
    /// <param name="def">Default to use.</param>
    /// <returns></returns>
    public static bool ToBoolean(object o, bool def)
    {
      try
      {
        if ((o is string) || (o is char))
        {
          bool b;
          // A char is parsed as a one-character string, so 'T' gives the default while "True"
          // parses.
          string s = o is char ? ((char)o).ToString() : (string)o;
          if (!bool.TryParse(s, out b)) 
            b = def;
          return b;
        }
        else if (o is DateTime) 
          return def;
        else
          return Convert.ToBoolean(o);
      }
      catch
      {
        return def;
      }
    }

    /// <summary>
    /// Convert an object to a double
    /// </summary>
    /// <param name="o">Object to convert</param>
    /// <returns>0 if unable to convert</returns>
    public static double ToDouble(object o)
    {
      return ToDouble(o, 0);
    }

    /// <summary>
    /// Convert an object to a real
    /// </summary>
    /// <param name="o">Object to convert</param>
    /// <param name="def">Default to use if unable to convert, or null passed in</param>
    /// <returns></returns>
    public static double ToDouble(object o, double def)
    {
      double d;

      try
      {
        if ((o is string) || (o is char))
        {
          string s = o is char ? ((char)o).ToString() : (string)o;
          if (!double.TryParse(s, out d))
            d = def;
          return d;
        }
        else if (o is DateTime)
          return ((DateTime)o).Ticks / TimeSpan.TicksPerMillisecond;
        else if (o == null)
          return def;
        else
          return Convert.ToDouble(o);
      }
      catch
      {
        return def;
      }
    }

    public static int ToInt32(object o)
    {
      return ToInt32(o, 0);
    }

    /// <summary>
    /// Convert an object to an Integer.
    /// </summary>
    /// <param name="o">The object to convert</param>
    /// <param name="def">The value to use if o is null</param>
    /// <returns>Integer value of object</returns>
    public static int ToInt32(object o, int def)
    {
      int i;
      string s;
      double d;

      try
      {
        if ((o is string) || (o is char))
        {
          s = o is char ? ((char)o).ToString() : (string)o;
          // int.TryParse rejects decimals, so the string "12.5" gives def while the double 12.5 is
          // rounded by Convert.
          if (!int.TryParse(s, out i))
            i = def;
          return i;
        }
        else if (o is DateTime)
          return (int)(((DateTime)o).Ticks / TimeSpan.TicksPerMinute);
        else if (o == null)
          return def;
        else if (o is double)
        {
          d = (double)o;
          // Out-of-range doubles are clamped instead of letting Convert.ToInt32 throw
          // OverflowException. In-range values are rounded to even, so 2.5 gives 2. NaN fails both
          // tests and ends in the catch as def.
          if (d >= int.MaxValue)
            return int.MaxValue;
          else if (d <= int.MinValue)
            return int.MinValue;
        }
        return Convert.ToInt32(o);
      }
      catch
      {
        return def;
      }
    }

    /// <summary>
    /// Convert an object to a DateTime.  If unable to convert, return Min DateTime
    /// </summary>
    /// <param name="o">Object to convert</param>
    /// <returns></returns>
    public static DateTime ToDateTime(object o)
    {
      return ToDateTime(o, DateTime.MinValue, string.Empty);
    }

    /// <summary>
    /// Convert an object to a DateTime.  If unable to convert, return the specified value
    /// </summary>
    /// <param name="o">Object to convert</param>
    /// <param name="def">Value to return if not able to convert</param>
    /// <returns></returns>
    public static DateTime ToDateTime(object o, DateTime def)
    {
      return ToDateTime(o, def, string.Empty);
    }

    /// <summary>
    /// Convert an object to a DateTime.  If unable to convert, return the specified value
    /// </summary>
    /// <param name="o">Object to convert</param>
    /// <param name="def">Value to return if not able to convert</param>
    /// <param name="fmt">Format to check string against</param>
    /// <returns></returns>
    public static DateTime ToDateTime(object o, DateTime def, string fmt)
    {
      try
      {
        if (o is string)
        {
          DateTime dt;
          if (!string.IsNullOrEmpty(fmt))
          {
            // NoCurrentDateDefault makes a time-only format get the date 0001-01-01 rather than
            // today.
            if (!DateTime.TryParseExact((string)o, fmt, null, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dt))
              dt = def;
          }
          else
          {
            // Without a format the current culture decides how day and month are read.
            if (!DateTime.TryParse((string)o, out dt))
              dt = def;
          }
          return dt;
        }
        else if (o is double)
          return DateTime.MinValue.AddMilliseconds((double)o);
        else if (o is int)
          return DateTime.MinValue.AddMinutes((int)o);
        else if (o is DateTime)
          return (DateTime)o;
        return def;
      }
      catch
      {
        return def;
      }
    }

    public static byte[] ToByteArray(object o)
    {
      if (o != null)
      {
        try
        {
          // Only a real byte[] passes the cast. Anything else gives null, the same as a null
          // input.
          return (byte[])o;
        }
        catch
        {
          return null;
        }
      }
      else return null;
    }

    public static int StrToIntDef(string s, int def)
    {
      return ToInt32(s, def);
    }

    public static double StrToFloatDef(string s, double def)
    {
      return ToDouble(s, def);
    }

    public static DateTime StrToDate(string s)
    {
      return ToDateTime(s, DateTime.MinValue, string.Empty);
    }

    public static DateTime StrToDate(string s, string fmt)
    {
      return ToDateTime(s, DateTime.MinValue, fmt);
    }

    /// <summary>
    /// abData must not be null. Each byte becomes two uppercase hex digits, e.g. {0x0A, 0xFF} gives
    /// "0AFF".
    /// </summary>
    public static string ByteArrayToString(byte[] abData)
    {
      StringBuilder sb = new StringBuilder(abData.Length * 2);
      for (int i = 0; i < abData.Length; i++)
        sb.AppendFormat("{0:X2}", abData[i]);
      return sb.ToString();
    }

    /// <summary>
    /// Element 0 holds the column names. Each later element is one row, in the same column order.
    /// </summary>
    public static string[][] DataTableToStringArray(DataTable dt)
    {
      List<string[]> lst = new List<string[]>();

      if (dt != null)
      {
        // =============================
        // Write out header information
        // =============================
        List<string> hdr = new List<string>();
        foreach (DataColumn dc in dt.Columns)
          hdr.Add(dc.ColumnName);
        lst.Add(hdr.ToArray());

        // ========================
        // Write out data rows
        // ========================
        List<string> ara = new List<string>();
        foreach (DataRow dr in dt.Rows)
        {
          ara.Clear();
          // write out data columns
          foreach (string cname in hdr)
          {
            try
            {
              // Database nulls arrive as DBNull, whose ToString gives an empty string.
              if (dr[cname] != null)
              {
                try
                {
                  ara.Add(dr[cname].ToString());
                }
                catch (Exception e)
                {
                  // The exception text stands in the cell so the row keeps one entry per header
                  // column.
                  ara.Add(e.Message);
                }
              }
              else
                ara.Add("");
            }
            catch
            {
              // protects against a column name that doesn't exist in the table
            }
          }
          // ToArray copies the buffer, so clearing ara for the next row leaves this row intact.
          lst.Add(ara.ToArray());
        }
      }

      return lst.ToArray();
    }
  }
}
