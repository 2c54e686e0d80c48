using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace elberio
{
  public static class Franks
  {
    public static string VerzeichnisPruefen(string zielordner)
    {
      //  Pfade wie %ProgramData%\\meinordner müssen geändert werden
      StringBuilder pfad = new StringBuilder();
      if (zielordner.StartsWith("%"))
      {
        pfad.Append(Environment.ExpandEnvironmentVariables(zielordner.Substring(0, zielordner.LastIndexOf("%") + 1)));
        pfad.Append(zielordner.Substring(zielordner.LastIndexOf("%") + 1));
        zielordner = pfad.ToString();
        pfad.Clear();
      }

      if (zielordner.Substring(1, 1) == ":")
      {
        pfad.Append(zielordner.Substring(0, 2));
        zielordner = zielordner.Substring(3);
      }
      else if (zielordner.StartsWith("/"))
      {
        //  Pfade ohne Laufwerk wie /tmp/meinordner
        zielordner = zielordner.Substring(1);
      }
      string[] f = zielordner.Split('\\');
      foreach (string p in f)
      {
        pfad.Append("\\" + p);
        //  Nach jedem "\\" wird geprüft, ob der Ordner existiert, falls nicht, angelegt.
        if (!Directory.Exists(pfad.ToString()))
        {
          Directory.CreateDirectory(pfad.ToString());
        }
      }
      return pfad.ToString();
    }

    /// <summary>
    /// Sucht das Update-Paket Update\&lt;Anwendung&gt;.zip im Programmordner und übergibt es dem Updater.
    /// </summary>
    /// <returns>true, wenn ein Update ausgeführt wird und die Anwendung sich beenden muss.</returns>
    public static bool CheckForUpdate(Logfile log)
    {
      Assembly vAssembly = Assembly.GetEntryAssembly();
      string vProgrammordner = Path.GetDirectoryName(vAssembly.Location);
      string vUpdatePaket = vProgrammordner + "\\Update\\" + vAssembly.GetName().Name + ".zip";

      if (!File.Exists(vUpdatePaket))
      {
        return false;
      }

      //  Das Update-Paket verschieben, damit es nach dem Neustart nicht erneut ausgeführt wird.
      Guid g = Guid.NewGuid();
      string vVerschoben = vUpdatePaket + "." + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString().PadLeft(2, '0') + "-" + DateTime.Now.Day.ToString().PadLeft(2, '0') + ".(" + g.ToString() + ")";
      File.Move(vUpdatePaket, vVerschoben);
      log.Schreiben(":INF:", "Update-Paket " + vUpdatePaket + " nach " + vVerschoben + " verschoben.");

      log.Schreiben(":INF:", "Updater wird gestartet...");
      Process.Start(Path.Combine(vProgrammordner, "Updater.exe"), "\"-u:" + vVerschoben + "\" \"-z:" + vProgrammordner + "\" \"-a:" + Path.GetFileName(vAssembly.Location) + "\"");
      return true;
    }
  }
}
