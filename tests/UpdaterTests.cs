/*
 * Runs a copied Updater.exe under mono against zip packages built for each test. The tests check
 * extraction into a target folder that does not exist yet, a target given through an environment
 * variable, refusal of an entry that climbs out of the target, and the error lines logged for
 * missing arguments.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Tests
{
  public class UpdaterTests
  {
    /// <summary>
    /// Each entry's content is its own name, so the assertions can tell which entry ended up where.
    /// </summary>
    private static string Paket(params string[] eintraege)
    {
      string paket = Path.Combine(Hilfe.NeuerOrdner(), "Paket.zip");
      using (ZipArchive zip = ZipFile.Open(paket, ZipArchiveMode.Create))
      {
        foreach (string eintrag in eintraege)
        {
          using (StreamWriter sw = new StreamWriter(zip.CreateEntry(eintrag).Open()))
          {
            sw.Write(eintrag);
          }
        }
      }
      return paket;
    }

    [Fact]
    public void PaketWirdInNeuenZielordnerEntpackt()
    {
      string updater = Hilfe.Kopie("001_Logfile/src/Updater");
      string ziel = Path.Combine(Hilfe.NeuerOrdner(), "Programm", "neu");

      // ohne/eintrag.txt has no directory entry of its own, unlike unter/, so the updater must
      // create that folder from the file path.
      Hilfe.Starte(updater, "Updater.exe", "-u:" + Paket("oben.txt", "unter/", "unter/unten.txt", "ohne/eintrag.txt"), "-z:" + ziel, "-a:Programm.exe", "-norestart");

      Assert.Equal("oben.txt", File.ReadAllText(Path.Combine(ziel, "oben.txt")));
      Assert.Equal("unter/unten.txt", File.ReadAllText(Path.Combine(ziel, "unter", "unten.txt")));
      Assert.Equal("ohne/eintrag.txt", File.ReadAllText(Path.Combine(ziel, "ohne", "eintrag.txt")));
      // The log lies next to Updater.exe in the copied folder, and its last two lines close the
      // run.
      string[] log = File.ReadAllLines(Path.Combine(updater, "Updater.log"));
      Assert.Equal("Update abgeschlossen.", log[log.Length - 2]);
      Assert.EndsWith("Bye bye.", log[log.Length - 1]);
    }

    [Fact]
    public void ZielordnerMitUmgebungsvariable()
    {
      string updater = Hilfe.Kopie("001_Logfile/src/Updater");
      string ordner = Hilfe.NeuerOrdner();
      Environment.SetEnvironmentVariable("ELBERIO_ZIEL", ordner);

      // The quotes keep the -z argument together on the mono command line; the child inherits
      // ELBERIO_ZIEL, so the %…% part resolves to the temp folder.
      Hilfe.Starte(updater, "Updater.exe", "-u:" + Paket("oben.txt"), "\"-z:%ELBERIO_ZIEL%\\neu\"", "-a:Programm.exe", "-norestart");

      Assert.Equal("oben.txt", File.ReadAllText(Path.Combine(ordner, "neu", "oben.txt")));
    }

    [Fact]
    public void EintragAusserhalbDesZielordnersWirdVerweigert()
    {
      string updater = Hilfe.Kopie("001_Logfile/src/Updater");
      string ziel = Path.Combine(Hilfe.NeuerOrdner(), "ziel");

      // The entry ../draussen.txt would resolve to a file beside the target folder.
      Hilfe.Starte(updater, "Updater.exe", "-u:" + Paket("../draussen.txt"), "-z:" + ziel, "-a:Programm.exe", "-norestart");

      // Nothing may be written there, and the refusal must be logged as an error.
      Assert.False(File.Exists(Path.Combine(ziel, "..", "draussen.txt")));
      Assert.Matches(":ERR:.*außerhalb des Zielordners", File.ReadAllText(Path.Combine(updater, "Updater.log")));
    }

    [Fact]
    public void FehlendeAngabenWerdenAlsFehlerProtokolliert()
    {
      string updater = Hilfe.Kopie("001_Logfile/src/Updater");
      // The package is built once and reused, so each of the runs below leaves out exactly one
      // argument.
      string paket = "-u:" + Paket("x.txt");
      string log = Path.Combine(updater, "Updater.log");

      // All four runs append to the same log, so each assertion searches the whole accumulated
      // text.
      Hilfe.Starte(updater, "Updater.exe", "-z:/tmp", "-a:Programm.exe");
      Assert.Matches(":ERR:.*Kein Update-Paket angegeben\\.", File.ReadAllText(log));
      // A package path that does not exist gets its own error message naming that path.
      Hilfe.Starte(updater, "Updater.exe", "-u:/gibt/es/nicht.zip", "-z:/tmp", "-a:Programm.exe");
      Assert.Matches(":ERR:.*Das Update-Paket /gibt/es/nicht.zip wurde nicht gefunden\\.", File.ReadAllText(log));
      Hilfe.Starte(updater, "Updater.exe", paket, "-a:Programm.exe");
      Assert.Matches(":ERR:.*Kein Zielordner angegeben\\.", File.ReadAllText(log));
      Hilfe.Starte(updater, "Updater.exe", paket, "-z:/tmp");
      Assert.Matches(":ERR:.*Keine Anwendung angegeben\\.", File.ReadAllText(log));
    }
  }
}
