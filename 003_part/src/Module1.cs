using System;
using System.Diagnostics;
using System.Globalization;

/// <summary>
/// The sync program's log, and its date text: yyyy-MM-dd HH:mm:ss, lists separated by tabs.
/// </summary>
internal static class Module1
{
    private const string DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

    public static void SellazaLogWrite(string sMessage)
    {
      Trace.WriteLine(sMessage);
    }

    public static void SellazaErrorLogWrite(string sMessage)
    {
      Trace.TraceError(sMessage);
    }

    public static void SellazaErrorLogWrite(string sMessage, Exception ex)
    {
      // Callers pass the exception's text as the message already.
      Trace.TraceError(sMessage);
    }

    public static string DateTimeToSellazaString(DateTime dtValue)
    {
      return dtValue.ToString(DATETIME_FORMAT, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Empty entries, such as stray tabs at either end, are skipped.
    /// </summary>
    public static DateTime[] StringToDateTimeArray(string sDates)
    {
      string[] saDates = sDates.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
      DateTime[] dtaDates = new DateTime[saDates.Length];

      for (int iIndex = 0; iIndex < saDates.Length; iIndex++)
      {
        dtaDates[iIndex] = DateTime.ParseExact(saDates[iIndex], DATETIME_FORMAT, CultureInfo.InvariantCulture);
      }

      return dtaDates;
    }
}
