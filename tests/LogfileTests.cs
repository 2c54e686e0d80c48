/*
 * Exercises Logfile in a fresh temp folder: the header line and entry format, renaming of a
 * previous day's log, size-based rollover into _old files, and deletion and counting of aged logs
 * that share the log's base name.
 */
using System;
using System.IO;
using elberio;
using Xunit;

namespace Tests
{
  public class LogfileTests
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string ordner = Hilfe.NeuerOrdner();
    private string Datei(string name) => Path.Combine(ordner, name);

    [Fact]
    public void KopfzeileUndEintraegeMitUndOhneZeitstempel()
    {
      Logfile log = new Logfile(ordner + "\\test.log");
      log.Schreiben(":INF:", "mit Zeitstempel");
      log.ZeitstempelAusgeben = false;
      log.Schreiben(":INF:", "ohne Zeitstempel");

      string[] zeilen = File.ReadAllLines(Datei("test.log"));
      // The header line plus the two entries.
      Assert.Equal(3, zeilen.Length);
      Assert.Matches("\t--> Hallo .+ v[0-9.]+ <--$", zeilen[0]);
      Assert.EndsWith("\t:INF:\tmit Zeitstempel", zeilen[1]);
      // With ZeitstempelAusgeben off, the line holds only the text, with no timestamp or level
      // columns before it.
      Assert.Equal("ohne Zeitstempel", zeilen[2]);
    }

    [Fact]
    public void LogVomVortagWirdUmbenannt()
    {
      new Logfile(ordner + "\\test.log").Schreiben(":INF:", "gestern");
      DateTime gestern = DateTime.Today.AddDays(-1);
      // Backdating the write time to yesterday makes the next Logfile treat the file as an earlier
      // day's log.
      File.SetLastWriteTime(Datei("test.log"), gestern.AddHours(12));

      new Logfile(ordner + "\\test.log").Schreiben(":INF:", "heute");

      // The archived name is the base name plus _yyyy-MM-dd taken from the old write time.
      Assert.Contains("gestern", File.ReadAllText(Datei("test_" + gestern.ToString("yyyy-MM-dd") + ".log")));
      Assert.DoesNotContain("gestern", File.ReadAllText(Datei("test.log")));
      Assert.Contains("heute", File.ReadAllText(Datei("test.log")));
    }

    [Fact]
    public void GroessenlimitLegtAltesLogAn()
    {
      Logfile log = new Logfile(ordner + "\\test.log");
      log.MaxDateigroesse = 1;
      //  128 Bytes je Eintrag: nach dem 9. ist 1 KB überschritten, der 10. beginnt eine neue Datei.
      for (int i = 1; i <= 12; i++)
      {
        log.Schreiben(":INF:", i.ToString().PadLeft(100, '0'));
      }

      // Entry 9 is the last one in the rolled-over file, and twelve writes cause only one
      // rollover.
      Assert.Contains(new string('0', 99) + "9", File.ReadAllText(Datei("test_old0001.log")));
      Assert.False(File.Exists(Datei("test_old0002.log")));
      // The header plus entries 10, 11 and 12.
      Assert.Equal(4, File.ReadAllLines(Datei("test.log")).Length);
    }

    [Fact]
    public void AlteLogsWerdenGeloeschtUndGezaehlt()
    {
      new Logfile(ordner + "\\test.log").Schreiben(":INF:", "heute");
      // Two names follow the log's own archive patterns, one is another log, and one has a
      // different extension; all are aged 20 days.
      foreach (string name in new[] { "test_2026-01-01.log", "test_old0001.log", "anderes.log", "test.exe" })
      {
        File.WriteAllText(Datei(name), "alt");
        File.SetLastWriteTime(Datei(name), DateTime.Today.AddDays(-20));
      }

      new Logfile(ordner + "\\test.log").Schreiben(":INF:", "danach");

      Assert.False(File.Exists(Datei("test_2026-01-01.log")));
      Assert.False(File.Exists(Datei("test_old0001.log")));
      // Only files named after test and ending in .log are removed.
      Assert.True(File.Exists(Datei("anderes.log")));
      Assert.True(File.Exists(Datei("test.exe")));
      string[] zeilen = File.ReadAllLines(Datei("test.log"));
      // The count line is second to last because the danach entry is written after it.
      Assert.EndsWith("\t:INF:\t2 logfiles deleted.", zeilen[zeilen.Length - 2]);
    }
  }
}
