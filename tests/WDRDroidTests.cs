/*
 * Runs a copied WDRDroid.exe under mono against a local HTTPS server named in its settings file,
 * then checks the log and the downloaded files. The scenarios are a first run that collects and
 * downloads, a repeat run that finds nothing new, a later page where only new links count,
 * separate collect and download runs, copying of the settings template when none exists, and
 * handing an update package to the updater before any other work.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
  //  WDRDroid gegen den Stand-in der Mediathek (stubs/mediathek/server.py auf https://localhost:8443/)
  public class WDRDroidTests
  {
    /// <summary>
    /// Field initialisers run for each test, so every test starts from a fresh copy without Data,
    /// logs or MP3s.
    /// </summary>
    private readonly string programm = Hilfe.Kopie("002_WDRDroid/src");
    private string Log => Hilfe.Lies(Path.Combine(programm, "Logs", "WDRDroid.log"));
    /// <summary>
    /// Downloads are expected in a subfolder named after the current day as yyyy-MM-dd.
    /// </summary>
    private string MP3Ordner => Path.Combine(programm, "MP3s", DateTime.Now.ToString("yyyy-MM-dd"));

    //  Schreibt die Vorlage aus Deploy mit der Adresse des Stand-ins (oder eines Unterordners seiner Seite) nach ordner
    private void Einstellungen(string ordner, string unterordner = "")
    {
      string vorlage = File.ReadAllText(Path.Combine(programm, "Deploy", "WDRDroid.Settings.txt"));
      // The target folder, such as Data, does not exist yet in a fresh copy.
      Directory.CreateDirectory(Path.Combine(programm, ordner));
      // The multiline regex rewrites only lines starting with url = ; the rest of the template
      // stays unchanged.
      File.WriteAllText(Path.Combine(programm, ordner, "WDRDroid.Settings.txt"), Regex.Replace(vorlage, "(?m)^url = .*$", "url = https://localhost:8443/" + unterordner));
    }

    [Fact]
    public void ErsterLaufSammeltUndLaedtHerunterZweiterLaufNichts()
    {
      Einstellungen("Data");
      Hilfe.Starte(programm, "WDRDroid.exe");

      // The first run logs two insert counts, 2 and 1, which together match the three files
      // checked below.
      Assert.Contains("2 MP3-URLs in die Datenbank eingefügt.", Log);
      Assert.Contains("1 MP3-URLs in die Datenbank eingefügt.", Log);
      Assert.Equal(new[] { "drei.mp3", "eins.mp3", "zwei.mp3" }, Directory.GetFiles(MP3Ordner).Select(Path.GetFileName).OrderBy(n => n));
      // The file holds exactly the bytes the server sent.
      Assert.Equal("ID3 eins", File.ReadAllText(Path.Combine(MP3Ordner, "eins.mp3")));

      Hilfe.Starte(programm, "WDRDroid.exe");

      // The second run finds the first URL already stored, inserts none and so has nothing to
      // download.
      Assert.Contains("https://localhost:8443/audio/eins.mp3 wurde bereits früher hinzugefügt.", Log);
      Assert.Contains("0 MP3-URLs in die Datenbank eingefügt.", Log);
      Assert.Contains("Es stehen keine MP3s zum Download bereit.", Log);

      //  Später stehen zwei neue Links vorn, die bekannten auf den Seiten 2 und 3: nur die neuen werden eingetragen.
      int bisher = Log.Length;
      Einstellungen("Data", "spaeter/");
      Hilfe.Starte(programm, "WDRDroid.exe");

      // Only log text after bisher belongs to the third run, so its checks look at that part
      // alone; the error check covers all three runs.
      Assert.Contains("https://localhost:8443/audio/eins.mp3 wurde bereits früher hinzugefügt.", Log.Substring(bisher));
      Assert.Contains("2 MP3s werden heruntergeladen...", Log.Substring(bisher));
      Assert.DoesNotContain(":ERR:", Log);
    }

    [Fact]
    public void CollectSammeltNurDownloadLaedtDanach()
    {
      Einstellungen("Data");
      Hilfe.Starte(programm, "WDRDroid.exe", "collect");

      Assert.Contains("1 MP3-URLs in die Datenbank eingefügt.", Log);
      // collect stores URLs but downloads nothing, so today's MP3 folder is never created.
      Assert.False(Directory.Exists(MP3Ordner));

      Hilfe.Starte(programm, "WDRDroid.exe", "download");

      // The separate download run fetches all three stored URLs.
      Assert.Contains("3 MP3s werden heruntergeladen...", Log);
      Assert.Equal(3, Directory.GetFiles(MP3Ordner).Length);
    }

    [Fact]
    public void OhneEinstellungenWirdDieVorlageKopiert()
    {
      // Settings go only into Deploy, with the url rewritten, so the program must copy that
      // template into Data by itself.
      Einstellungen("Deploy");
      Hilfe.Starte(programm, "WDRDroid.exe", "collect");

      Assert.Equal(File.ReadAllText(Path.Combine(programm, "Deploy", "WDRDroid.Settings.txt")), File.ReadAllText(Path.Combine(programm, "Data", "WDRDroid.Settings.txt")));
      // The log shows the page at the template's url being loaded.
      Assert.Contains("https://localhost:8443/index.html wird geladen...", Log);
    }

    [Fact]
    public void UpdatePaketWirdDemUpdaterUebergeben()
    {
      Einstellungen("Data");
      Directory.CreateDirectory(Path.Combine(programm, "Update"));
      // The package name is the entry assembly name plus .zip, which is what CheckForUpdate looks
      // for under Update.
      using (ZipArchive zip = ZipFile.Open(Path.Combine(programm, "Update", "WDRDroid.zip"), ZipArchiveMode.Create))
      using (StreamWriter sw = new StreamWriter(zip.CreateEntry("neu.txt").Open()))
      {
        sw.Write("neu");
      }

      // Starte returns once WDRDroid exits, while the updater it launched is still running.
      Hilfe.Starte(programm, "WDRDroid.exe");

      //  Der Updater startet WDRDroid wieder; warten, bis auch dieser Lauf beendet ist.
      for (int i = 0; i < 600 && Regex.Matches(Log, "Bye bye").Count < 2; i++)
      {
        // Polls for at most 600 times 100 ms, one minute in total.
        Thread.Sleep(100);
      }
      // One Bye bye comes from WDRDroid quitting for the update, the other from the run the
      // updater restarted.
      Assert.Equal(2, Regex.Matches(Log, "Bye bye").Count);
      // The first exit must come before any database connection line, so the update check ran
      // before other work.
      Assert.True(Log.IndexOf("Bye bye") < Log.IndexOf("--> DBVerbinden"), "WDRDroid hat vor dem Update weitergearbeitet.");
      Assert.Equal("neu", File.ReadAllText(Path.Combine(programm, "neu.txt")));
      // The package was moved aside with a date and GUID suffix, so it cannot start a second
      // update.
      Assert.Matches(@"^WDRDroid\.zip\.\d{4}-\d\d-\d\d\.\(.+\)$", Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(programm, "Update")))));
      // The updater writes its own log in the program folder it updated.
      Assert.Contains("Update abgeschlossen.", Hilfe.Lies(Path.Combine(programm, "Updater.log")));
    }
  }
}
