/*
 * Turns database values, which may be null or DBNull, into typed values: a missing value gives 0,
 * false, an empty string or a chosen date, and any other value goes through Convert.
 */
namespace Dalmemex.Tools
{
  using System;

  /// <summary>
  /// Converts database and control values; null and DBNull give the type's empty value
  /// </summary>
  public class db
  {
    public static string GetString(object o)
    {
      // DBNull.Value is a single shared instance, so a reference comparison finds it.
      if (o == null || o == DBNull.Value)
        return string.Empty;
      return o.ToString();
    }

    public static int GetInt(object o)
    {
      if (o == null || o == DBNull.Value)
        return 0;
      // Convert parses strings and rounds fractions to even, so 2.5 gives 2, while "abc" throws
      // FormatException.
      return Convert.ToInt32(o);
    }

    public static long GetLong(object o)
    {
      if (o == null || o == DBNull.Value)
        return 0;
      return Convert.ToInt64(o);
    }

    public static double GetDouble(object o)
    {
      if (o == null || o == DBNull.Value)
        return 0;
      return Convert.ToDouble(o);
    }

    public static decimal GetDecimal(object o)
    {
      if (o == null || o == DBNull.Value)
        return 0;
      return Convert.ToDecimal(o);
    }

    public static byte GetByte(object o)
    {
      if (o == null || o == DBNull.Value)
        return 0;
      // Values outside 0 to 255, such as 300, throw OverflowException.
      return Convert.ToByte(o);
    }

    public static bool GetBool(object o)
    {
      if (o == null || o == DBNull.Value)
        return false;
      return Convert.ToBoolean(o);
    }

    public static DateTime GetDateTime(object o)
    {
      return GetDateTime(o, DateTime.MinValue);
    }

    /// <summary>
    /// A missing value gives defaultvalue; the one-argument overload passes DateTime.MinValue.
    /// </summary>
    public static DateTime GetDateTime(object o, DateTime defaultvalue)
    {
      if (o == null || o == DBNull.Value)
        return defaultvalue;
      return Convert.ToDateTime(o);
    }
  }
}
