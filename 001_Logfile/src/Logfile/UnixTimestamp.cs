/*
 * Converts between DateTime values and whole seconds since the 1970 epoch, going through UTC in
 * both directions.
 */
using System;

namespace elberio
{
  public static class UnixTimestamp
  {
    private static readonly DateTime epoche = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    //  Sekunden seit dem 01.01.1970 UTC
    public static long VonDatum(DateTime datum)
    {
      // The cast drops fractional seconds toward zero.
      return (long)datum.ToUniversalTime().Subtract(epoche).TotalSeconds;
    }

    //  Lokale Zeit zum Zeitstempel
    public static DateTime InDatum(long zeitstempel)
    {
      return epoche.AddSeconds(zeitstempel).ToLocalTime();
    }
  }
}
