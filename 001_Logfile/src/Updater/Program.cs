/*
 * Runs as a single-instance updater. It reads command-line flags that name a zip package, a target
 * folder, an application and an optional info file, waits for running copies of that application
 * to exit, and unpacks the package into the target folder. After that it can run a post-update
 * program found in the package and then rename it, open the info file, and restart the
 * application. Every step goes through one shared static Logfile, whose timestamp switch is turned
 * off after the first entry and back on for the error and closing entries.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using elberio;

namespace Updater
{
  internal class Program
  {
    /// <summary>
    /// Initialized before Main runs, so the Logfile constructor has already created the log
    /// directory and deleted Updater*.log files older than its day limit (14 by default). The path
    /// always contains a backslash, so the constructor does not prefix the current directory.
    /// </summary>
    private static Logfile oLog = new Logfile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Updater.log");
    static void Main(string[] args)
    {
      bool istAktiv;
      // The mutex is named and requested as initially owned, so istAktiv is true only for the
      // process that created it; a second instance skips straight to the warning.
      Mutex mutex = new Mutex(true, "UpdaterMutex", out istAktiv);
      if (istAktiv)
      {
        string vUpdatePaket = "";
        string vZielordner = "";
        string vStartAnwendung = "";
        string vInformationsdatei = "";
        string vPostUpdate = "";
        bool vStartAnwendungNachUpdate = true;

        // Any exception from validation, waiting, extraction or process start ends the whole
        // sequence and lands in the catch; files already extracted stay in place.
        try
        {
          // With no arguments nothing is done, and only the closing entry from finally is written.
          if (args.Length > 0)
          {
            oLog.Schreiben(":inf:", "Updater gestartet...");

            //  Log ohne Zeitstempel ausgeben
            oLog.ZeitstempelAusgeben = false;

            oLog.Schreiben(":INF:", args.Count().ToString() + " Argumente übergeben:");


            // Flags are matched case-insensitively by prefix, but the value after the
            // three-character prefix keeps its case, and a repeated flag overwrites the earlier
            // value.
            foreach (string argument in args)
            {
              oLog.Schreiben(":INF:", argument);
              if (argument.ToLower().StartsWith("-u:"))
              {
                //  Updatepaket
                vUpdatePaket = argument.Substring(3);
              }
              else if (argument.ToLower().StartsWith("-z:"))
              {
                //  Zielordner
                vZielordner = argument.Substring(3);
              }
              else if (argument.ToLower().StartsWith("-a:"))
              {
                //  Anwendung
                vStartAnwendung = argument.Substring(3);
              }
              else if (argument.ToLower().StartsWith("-h:"))
              {
                //  Hinweis-/Infodatei
                vInformationsdatei = argument.Substring(3);
              }
              else if (argument.ToLower().StartsWith("-norestart"))
              {
                //  nicht die Anwendung nach dem Update neu gestartet
                vStartAnwendungNachUpdate = false;
              }
            }

            oLog.Schreiben(":INF:", "Update-Paket: " + vUpdatePaket);
            oLog.Schreiben(":INF:", "Zielordner: " + vZielordner);
            oLog.Schreiben(":INF:", "Anwendung: " + vStartAnwendung);
            oLog.Schreiben(":INF:", "Informationsdatei: " + vInformationsdatei);
            oLog.Schreiben(":INF:", "Anwendung nach Update wieder starten: " + vStartAnwendungNachUpdate.ToString());


            // The checks run in order: package named, package exists, target named, application
            // named; the first failure throws.
            if (vUpdatePaket.Length == 0)
            {
              throw new Exception("Kein Update-Paket angegeben.");
            }

            if (!File.Exists(vUpdatePaket))
            {
              throw new FileNotFoundException("Das Update-Paket " + vUpdatePaket + " wurde nicht gefunden.");
            }

            if (vZielordner.Length == 0)
            {
              throw new Exception("Kein Zielordner angegeben.");
            }

            if (vStartAnwendung.Length == 0)
            {
              throw new Exception("Keine Anwendung angegeben.");
            }

            // The process name is the application file name up to its last dot, e.g. "App.exe"
            // gives "App"; a name without a dot makes Substring throw, which is logged as an
            // error.
            var vAnwendungsprozesse = Process.GetProcessesByName(vStartAnwendung.Substring(0, vStartAnwendung.LastIndexOf(".")));
            if (vAnwendungsprozesse.Length > 0)
            {
              oLog.Schreiben(":INF:", vAnwendungsprozesse.Length.ToString() + " Prozesse gefunden:");
              // Each matching process is waited on in turn, so the update blocks until all of them
              // have exited.
              foreach (var item in vAnwendungsprozesse)
              {
                oLog.Schreiben(":INF:", "Prozess:" + item.ProcessName + "\tID:" + item.Id);
                item.WaitForExit();
                oLog.Schreiben(":INF:", "Prozess beendet.");
              }
            }

            //  Zielordner prüfen und ggf. anlegen; entpackt wird in den Ordner mit aufgelösten %Variablen%.
            vZielordner = Environment.ExpandEnvironmentVariables(vZielordner);
            Franks.VerzeichnisPruefen(vZielordner);


            oLog.Schreiben(":INF:", "Update-Paket wird entpackt...");

            // The single trailing separator makes the prefix test exact: for target C:\Ziel, an
            // entry resolving to C:\Ziel2\x fails because it does not start with "C:\Ziel\".
            string vZielordnerVoll = Path.GetFullPath(vZielordner).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

            using (ZipArchive archive = ZipFile.OpenRead(vUpdatePaket))
            {
              foreach (ZipArchiveEntry entry in archive.Entries)
              {
                string vDatei = vZielordner + "\\" + entry.FullName;
                // An entry whose resolved path leaves the target folder, e.g. through "..", aborts
                // the whole extraction before anything is written for it.
                if (!Path.GetFullPath(vDatei).StartsWith(vZielordnerVoll, StringComparison.OrdinalIgnoreCase))
                {
                  throw new InvalidDataException("Der Eintrag " + entry.FullName + " liegt außerhalb des Zielordners " + vZielordner + ".");
                }

                // A name starting with "postupdate" in any case marks the post-update program, and
                // the last such entry wins; it is still extracted like any other file.
                if (entry.FullName.ToLower().StartsWith("postupdate"))
                {
                  vPostUpdate = entry.FullName;
                  oLog.Schreiben(":INF:", "Nach Update ausführen: " + vZielordner + "\\" + vPostUpdate);
                }

                // Zip directory entries end with "/", and that character is cut off before the
                // folder is created.
                if (vDatei.EndsWith("/"))
                {
                  //  Es handelt sich um ein Verzeichnis. Falls nicht schon vorhanden, anlegen.
                  if (!Directory.Exists(vDatei.Substring(0, vDatei.Length - 1)))
                  {
                    Directory.CreateDirectory(vDatei.Substring(0, vDatei.Length - 1));
                  }
                }
                else
                {
                  oLog.Schreiben(":INF:", "Entpacke " + vDatei + "...");

                  //  Ein Paket muss keine Ordnereinträge enthalten.
                  Directory.CreateDirectory(Path.GetDirectoryName(vDatei));
                  // Passing true overwrites files that already exist in the target folder.
                  entry.ExtractToFile(vDatei, true);
                  oLog.Schreiben(":INF:", "OK.");
                }
              }

            }
            oLog.Schreiben(":INF:", "Update-Paket wurde erfolgreich entpackt.");

            if (vPostUpdate.Length > 0)
            {
              if (File.Exists(vZielordner + "\\" + vPostUpdate))
              {
                oLog.Schreiben(":INF:", vZielordner + "\\" + vPostUpdate + " wird ausgeführt...");
                Process.Start(vZielordner + "\\" + vPostUpdate);

                // The program just started is looked up by name; if it has already exited, nothing
                // is found, so there is no wait and the file is not renamed.
                var vPostUpdateProzesse = Process.GetProcessesByName(vPostUpdate.Substring(0, vPostUpdate.LastIndexOf(".")));
                if (vPostUpdateProzesse.Length > 0)
                {
                  oLog.Schreiben(":INF:", vPostUpdateProzesse.Length.ToString() + " Prozesse gefunden:");
                  foreach (var item in vPostUpdateProzesse)
                  {
                    oLog.Schreiben(":INF:", "Prozess:" + item.ProcessName + "\tID:" + item.Id);
                    item.WaitForExit();
                    oLog.Schreiben(":INF:", "Prozess beendet.");
                    //  Das Programm PostUpdate verschieben, da es immer durch das Updatepaket überschrieben wird.
                    Guid g = Guid.NewGuid();
                    FileInfo fi = new FileInfo(vZielordner + "\\" + vPostUpdate);
                    // The new name adds the local date as year-month-day with padded month and
                    // day, plus a new GUID in parentheses, so several runs on one day give
                    // distinct names.
                    fi.MoveTo(vZielordner + "\\" + vPostUpdate + "." + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString().PadLeft(2, '0') + "-" + DateTime.Now.Day.ToString().PadLeft(2, '0') + ".(" + g.ToString() + ")");
                  }
                }

              }
            }

            if (vInformationsdatei.Length > 0)
            {
              if (File.Exists(vZielordner + "\\" + vInformationsdatei))
              {
                oLog.Schreiben(":INF:", "Informationsdatei " + vZielordner + "\\" + vInformationsdatei + " wird angezeigt...");
                Process.Start(vZielordner + "\\" + vInformationsdatei);
              }
              else
              {
                oLog.Schreiben(":WRN:", "Informationsdatei " + vZielordner + "\\" + vInformationsdatei + " nicht gefunden!");
              }
            }

            if (vStartAnwendung.Length > 0 && vStartAnwendungNachUpdate)
            {
              if (File.Exists(vZielordner + "\\" + vStartAnwendung))
              {
                oLog.Schreiben(":INF:", "Anwendung " + vZielordner + "\\" + vStartAnwendung + " wird wieder gestartet...");
                // The full path is passed so the start does not depend on the current directory.
                Process.Start(Path.GetFullPath(vZielordner + "\\" + vStartAnwendung));
              }
              else
              {
                oLog.Schreiben(":WRN:", "Anwendung " + vZielordner + "\\" + vStartAnwendung + " nicht gefunden!");
              }
            }
            if (!vStartAnwendungNachUpdate)
            {
              // The embedded newline splits this entry across two lines in the log.
              oLog.Schreiben(":INF:", vZielordner + "\\" + vStartAnwendung + " wird nicht gestartet.\nKommandozeilen-Parameter '-norestart' wurde angegeben.");
            }
            oLog.Schreiben(":INF:", "Update abgeschlossen.");

          }
        }
        catch (Exception ex)
        {
          // Timestamps are switched back on so the exception text is logged with time and entry
          // type.
          oLog.ZeitstempelAusgeben = true;
          oLog.Schreiben(":ERR:", ex.ToString());
        }
        finally
        {
          // Runs after success, after an error and after an empty argument list. The release is
          // reached only on the branch that owns the mutex.
          mutex.ReleaseMutex();
          oLog.ZeitstempelAusgeben = true;
          oLog.Schreiben(":INF:", "Bye bye.");
        }
      }
      else
      {
        oLog.Schreiben(":WRN:", "Der Updater darf nicht mehrmals gestartet werden.");
      }
    }
  }
}
