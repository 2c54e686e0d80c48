using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
  //  Kopiert die Ausgabe eines Programms in einen neuen Ordner und startet es dort wie ein Benutzer mit mono.
  static class Hilfe
  {
    public static string NeuerOrdner()
    {
      string ordner = Path.Combine(Path.GetTempPath(), "elberio-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(ordner);
      return ordner;
    }

    //  projekt: Ordner des Projekts ab der Wurzel, z. B. 001_Logfile/src/Updater
    public static string Kopie(string projekt)
    {
      DirectoryInfo test = new DirectoryInfo(Path.GetDirectoryName(typeof(Hilfe).Assembly.Location));
      string quelle = Path.Combine(test.Parent.Parent.Parent.Parent.FullName, projekt, "bin", test.Parent.Name, test.Name);
      string ziel = NeuerOrdner();
      //  Nur das Programm selbst und seine Vorlagen, keine Logs oder Daten früherer Läufe
      foreach (string datei in Directory.GetFiles(quelle, "*", SearchOption.AllDirectories))
      {
        string name = datei.Substring(quelle.Length + 1);
        if ((!name.Contains("/") && !name.EndsWith(".log")) || name.StartsWith("Deploy/"))
        {
          Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(ziel, name)));
          File.Copy(datei, Path.Combine(ziel, name));
        }
      }
      return ziel;
    }

    //  Liest eine Datei, die ein laufendes Programm noch schreiben kann
    public static string Lies(string datei)
    {
      if (!File.Exists(datei))
      {
        return "";
      }
      using (StreamReader sr = new StreamReader(new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
      {
        return sr.ReadToEnd();
      }
    }

    public static void Starte(string ordner, string programm, params string[] argumente)
    {
      ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(ordner, programm) + "\" " + string.Join(" ", argumente));
      info.UseShellExecute = false;
      info.WorkingDirectory = ordner;
      info.EnvironmentVariables["MONO_IOMAP"] = "all";
      using (Process p = Process.Start(info))
      {
        Assert.True(p.WaitForExit(120000), programm + " endet nicht.");
      }
    }
  }
}
