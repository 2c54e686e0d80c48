/*
 * Scrapes MP3 links from a paged audio listing, records new ones in a SQLite table, then downloads
 * every row not yet marked as downloaded. Main reads the settings first, because the log paths
 * depend on them. It then opens the database and, for "collect", loops page by page:
 * MP3ListeErstellen fills the shared cMP3Liste, and MP3URLsInDBEintragen stores the links and
 * empties the list. Paging ends at the last page or when a page reaches the first link stored by
 * the previous run. The shared fields maxNr, mp3url and addedZeitstempel carry state across pages,
 * and the Ctrl+C handler sets exitWDRDroid, which is checked between pages and between downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using elberio;

namespace WDRDroid
{
  class Program
  {
    /// <summary>
    /// Keys are stored lowercased, so lookups elsewhere use lowercase names; "dirdata", "dirlog",
    /// "dirmp3" and "url" are always present after EinstellungenLesen.
    /// </summary>
    private static Dictionary<string, string> cEinstellungen = new Dictionary<string, string>();
    private static SQLiteConnection cnWDRDroid = new SQLiteConnection();
    private static Logfile oLog;
    private static Logfile oLogWebresponse;
    /// <summary>
    /// Buffer shared per page: MP3ListeErstellen appends to it, and MP3URLsInDBEintragen consumes
    /// it and clears it before the next page is parsed.
    /// </summary>
    private static List<string> cMP3Liste = new List<string>();
    /// <summary>
    /// Set when a page contains the previous run's first link, which ends collecting normally,
    /// unlike exitWDRDroid.
    /// </summary>
    private static bool exitLoop = false;
    /// <summary>
    /// Set only by AbbruchHandler; Main turns it into an exception so the cancel is logged and the
    /// finally block still cleans up.
    /// </summary>
    private static bool exitWDRDroid = false;
    /// <summary>
    /// One Unix timestamp for the whole run, written into every inserted row, so
    /// MAX(addedZeitstempel) identifies the latest run; it also names the download folder.
    /// </summary>
    private static int addedZeitstempel = Convert.ToInt32(UnixTimestamp.VonDatum(DateTime.Now));
    /// <summary>
    /// Number of links already handled on earlier pages of this run, so nr keeps counting across
    /// pages: with 20 links on page 1, those rows get nr 1 to 20 and page 2 starts at 21. Zero
    /// means page 1 is being processed.
    /// </summary>
    private static int maxNr = 0;
    /// <summary>
    /// The first link of the most recent earlier run, looked up on the first page only. From page 2 on,
    /// the newest run in the table is this one, so a new lookup would find this run's own first link.
    /// </summary>
    private static string mp3url = "Keine Daten";


    static void Main(string[] args)
    {
      bool isNewInstance;
      // The named mutex is requested with initial ownership; when another process already holds
      // it, isNewInstance is false and this process only beeps and ends.
      Mutex mutex = new Mutex(true, "WDRDroidMutex", out isNewInstance);

      if (isNewInstance)
      {
        EinstellungenLesen();
        oLog = new Logfile(cEinstellungen["dirlog"] + @"\WDRDroid.log");
        // The date in the file name gives one raw-response log per day, e.g.
        // Webresponse_2024-03-05.log for 5 March 2024.
        oLogWebresponse = new Logfile(cEinstellungen["dirlog"] + @"\Webresponse_" + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString().PadLeft(2, '0') + "-" + DateTime.Now.Day.ToString().PadLeft(2, '0') + ".log");

        Assembly oAssembly = Assembly.GetEntryAssembly();
        AssemblyName oAssemblyName = oAssembly.GetName();
        Version oVersion = oAssemblyName.Version;

        Console.Title = oAssemblyName.Name + " v" + oVersion.Major.ToString() + "." + oVersion.Minor.ToString();
        Console.Clear();
        Console.CancelKeyPress += new ConsoleCancelEventHandler(AbbruchHandler);

        Console.WriteLine("WDRDroid wird ausgeführt...\nDas kann einige Zeit dauern.\nBitte warten bis das Konsolenfenster wieder geschlossen wird, bzw. die Eingabeaufforderung wieder erscheint.");

        StringBuilder sbParameter = new StringBuilder();
        string parameter;
        int seitennr = 1;

        // Each argument is lowercased and followed by ':', so "Download" becomes "download:" and
        // IndexOf matches whole words; with no arguments both steps run.
        if (args.Length > 0)
        {
          //### Parameter in sbParameter speichern
          foreach (string arg in args)
          {
            sbParameter.Append(arg.ToLower() + ":");
          }
        }
        else
        {
          sbParameter.Append("collect:download:");
        }

        parameter = sbParameter.ToString();
        sbParameter.Clear();
        maxNr = 0;
        cMP3Liste.Clear();

        //### Programmstart
        try
        {
          // Returning here still runs the finally block, which disposes the not-yet-opened
          // connection and releases the mutex.
          if (Franks.CheckForUpdate(oLog))
          {
            return;
          }

          DBVerbinden();

          if (parameter.IndexOf("collect:") > -1)
          {
            string quelltextHTML = WebseiteLaden(cEinstellungen["url"] + "index.html");
            // The page count is read once, from the first page only.
            int maxSeitenzahl = AnzahlWebseitenErmitteln(quelltextHTML);

            while (!exitWDRDroid)
            {
              //### MP3-URLs sammeln
              MP3ListeErstellen(quelltextHTML);

              //### MP3-URLs in der Datenbank eintragen
              MP3URLsInDBEintragen();

              if (exitLoop)
              {
                break;
              }

              //### Existieren mehr Seiten? Wenn ja, nächste Seite laden
              seitennr += 1;
              // seitennr starts at 1 and is increased before the comparison, so with maxSeitenzahl
              // 3 pages 2 and 3 are loaded and the loop breaks at 4.
              if (seitennr > maxSeitenzahl)
              {
                break;
              }
              quelltextHTML = WebseiteLaden(cEinstellungen["url"] + "wdr_hoerspielspeicher150~_pageaudio-" + seitennr.ToString() + "_type-audio.html");
            }
          }

          // A cancel during collecting skips the download step entirely.
          if (exitWDRDroid)
          {
            throw new Exception("WDRDroid wurde vom Benutzer abgebrochen.");
          }

          if (parameter.IndexOf("download:") > -1)
          {
            MP3sHerunterladen();
          }

          if (exitWDRDroid)
          {
            throw new Exception("WDRDroid wurde vom Benutzer abgebrochen.");
          }
        }
        catch (Exception ex)
        {
          Console.Beep();
          oLog.ZeitstempelAusgeben = true;
          oLog.Schreiben(":ERR:", ex.ToString());
        }
        finally
        {
          if (cnWDRDroid.State != ConnectionState.Closed)
          {
            cnWDRDroid.Close();
          }
          cnWDRDroid.Dispose();
          mutex.ReleaseMutex();

          oLog.ZeitstempelAusgeben = true;
          oLog.Schreiben(":INF:", "Bye bye...");
        }
      }
      else
      {
        Console.Beep();
      }
    }

    private static void MP3ListeErstellen(string quelltextHTML)
    {
      oLog.AnfangMethode("MP3ListeErstellen");

      int start = -1;
      int ende = -1;

      while (start <= quelltextHTML.Length)
      {
        start = quelltextHTML.ToLower().IndexOf(".mp3", (start + 1));
        if (start == -1)
        {
          break;
        }
        start += 3;

        ende = quelltextHTML.ToLower().LastIndexOf("\"", start);
        if (ende == -1)
        {
          break;
        }

        cMP3Liste.Add("https:" + quelltextHTML.Substring((ende + 1), (start - ende)));
      }

      oLog.Schreiben(":INF:", cMP3Liste.Count.ToString() + " MP3s auf dieser Webseite gefunden.");

      oLog.EndeMethode("MP3ListeErstellen");
    }

    private static int AnzahlWebseitenErmitteln(string quelltextHTML)
    {
      oLog.AnfangMethode("AnzahlWebseitenErmitteln");

      int start = -1;
      int ende = -1;

      // The last "pageaudio-" occurrence is taken as the highest page number; 10 is the length of
      // that marker, and the digits run up to the next '_', e.g. "pageaudio-7_type" gives 7.
      // Non-numeric text makes Convert.ToInt32 throw, and Main logs that as an error.
      start = quelltextHTML.LastIndexOf("pageaudio-");
      if (start == -1)
      {
        oLog.Schreiben(":INF:", "Es gibt nur diese eine Seite.");
        oLog.EndeMethode("AnzahlWebseitenErmitteln");
        return 1;
      }
      start += 10;

      ende = quelltextHTML.IndexOf("_", start);
      if (ende == -1)
      {
        oLog.Schreiben(":INF:", "Es gibt nur diese eine Seite.");
        oLog.EndeMethode("AnzahlWebseitenErmitteln");
        return 1;
      }

      oLog.Schreiben(":INF:", Convert.ToInt32(quelltextHTML.Substring(start, (ende - start))).ToString() + " Webseiten gefunden.");
      oLog.EndeMethode("AnzahlWebseitenErmitteln");

      return Convert.ToInt32(quelltextHTML.Substring(start, (ende - start)));
    }

    private static string WebseiteLaden(string myURL)
    {
      oLog.AnfangMethode("WebseiteLaden");

      string quelltextHTML;

      // Any request failure throws out of this method; Main logs it and skips the remaining steps.
      WebRequest request = WebRequest.Create(myURL);
      WebResponse response = request.GetResponse();

      oLog.Schreiben(":INF:", myURL + " wird geladen...");
      oLog.Schreiben(":INF:", "Status: " + ((HttpWebResponse)response).StatusDescription);

      using (Stream dataStream = response.GetResponseStream())
      {
        StreamReader reader = new StreamReader(dataStream);
        quelltextHTML = reader.ReadToEnd();
      }

      response.Close();

      oLog.Schreiben(":INF:", "Content-Length: " + quelltextHTML.Length.ToString());
      // The full page body goes to the daily response log, not to the main log.
      oLogWebresponse.Schreiben(":INF:", "Antwort vom Server:\n" + quelltextHTML);

      oLog.EndeMethode("WebseiteLaden");
      return quelltextHTML;
    }

    private static void DBVerbinden()
    {
      oLog.AnfangMethode("DBVerbinden");

      // The data directory is created if needed; opening the connection creates WDRDroid.db when
      // the file does not exist yet.
      if (!Directory.Exists(cEinstellungen["dirdata"]))
      {
        Directory.CreateDirectory(cEinstellungen["dirdata"]);
      }

      string dbDateiname = cEinstellungen["dirdata"] + @"\WDRDroid.db";

      cnWDRDroid.ConnectionString = @"Data Source = " + dbDateiname;
      cnWDRDroid.Open();

      SQLiteCommand cmdDB = new SQLiteCommand(cnWDRDroid);

      //### Tabelle(n) erstellen
      cmdDB.CommandText = @"CREATE TABLE IF NOT EXISTS MP3URLs (zaehler INTEGER NOT NULL PRIMARY KEY, downloaded BOOLEAN NOT NULL, downloadZeitstempel INTEGER NOT NULL, mp3url VARCHAR(255) NOT NULL, addedZeitstempel INTEGER NOT NULL, nr INTEGER NOT NULL);";
      cmdDB.ExecuteNonQuery();

      //### Index
      cmdDB.CommandText = @"CREATE INDEX IF NOT EXISTS idx_mp3url ON MP3URLs (mp3url);";
      cmdDB.ExecuteNonQuery();

      //### cmdDB freigeben
      cmdDB.Dispose();

      oLog.Schreiben(":INF:", "Datenbank " + dbDateiname + " erfolgreich verbunden.");

      oLog.EndeMethode("DBVerbinden");
    }

    private static void MP3URLsInDBEintragen()
    {
      oLog.AnfangMethode("MP3URLsInDBEintragen");

      SQLiteCommand cmdDB = new SQLiteCommand(cnWDRDroid);
      int zeitstempel = -1;

      //### Ermittle die maximale "zaehler"-Nummer
      int maxZaehler = 0;
      // MAX on an empty table returns one row holding NULL, hence the IsDBNull check; new zaehler
      // values continue from this maximum.
      cmdDB.CommandText = @"SELECT MAX(zaehler) AS MaxZaehler FROM MP3URLs;";
      SQLiteDataReader drDB = cmdDB.ExecuteReader();
      if (drDB.HasRows)
      {
        drDB.Read();
        if (!Convert.IsDBNull(drDB[0]))
        {
          maxZaehler = Convert.ToInt32(drDB["MaxZaehler"]);
        }
      }

      drDB.Close();

      oLog.Schreiben(":INF:", "maxZaehler: " + maxZaehler.ToString());

      //### Ermittle den neusten "timestamp" in der Datenbank
      cmdDB.CommandText = @"SELECT MAX(addedZeitstempel) AS MaxZeitstempel FROM MP3URLs;";
      // After page 1 has inserted rows, this maximum is the current run's own timestamp, which is
      // why mp3url is only looked up while maxNr is 0.
      drDB = cmdDB.ExecuteReader();
      if (drDB.HasRows)
      {
        drDB.Read();
        if (!Convert.IsDBNull(drDB[0]))
        {
          zeitstempel = Convert.ToInt32(drDB["MaxZeitstempel"]);
        }
      }

      drDB.Close();

      // On an empty table zeitstempel is still -1 and the logged date is just the conversion of
      // -1.
      oLog.Schreiben(":INF:", "Am " + UnixTimestamp.InDatum(zeitstempel).ToString() + " wurde WDRDroid zuletzt ausgeführt.");

      //### Wenn zeitstempel = -1, dann ist die Datenbank leer, ansonsten Ermittle auf der ersten Seite die letzte "mp3url" in der Datenbank
      if (zeitstempel != -1 && maxNr == 0)
      {
        // nr = 1 of the latest run is the first link that run stored on page 1.
        cmdDB.CommandText = @"SELECT * FROM MP3URLs WHERE addedZeitstempel = " + zeitstempel.ToString() + " AND nr = 1;";
        drDB = cmdDB.ExecuteReader();
        if (drDB.HasRows)
        {
          drDB.Read();
          if (!Convert.IsDBNull(drDB[0]))
          {
            mp3url = Convert.ToString(drDB["mp3url"]);
          }
        }

        drDB.Close();
      }

      oLog.Schreiben(":INF:", "Zuletzt wurde " + mp3url + " hinzugefügt.");

      //### MP3s in die Datenbank einfügen
      int iCount = 0;
      SQLiteTransaction myTransaction = cnWDRDroid.BeginTransaction();
      cmdDB.Transaction = myTransaction;
      // Links are inserted in page order until one equals mp3url; the links after it are not
      // stored and paging stops. If the stored link is the 4th on page 1, three rows with nr 1 to
      // 3 are added.
      for (int i = 0; i < cMP3Liste.Count; i++)
      {
        if (cMP3Liste[i] == mp3url)
        {
          oLog.Schreiben(":INF:", cMP3Liste[i] + " wurde bereits früher hinzugefügt.\nKeine neueren MP3s verfügbar.");

          exitLoop = true;
          break;
        }
        else
        {
          //### Nur die MP3s in der Datenbank eintragen, die noch nicht enthalten sind
          maxZaehler += 1;

          // The key, timestamp and nr are built into the SQL text as numbers, while the URL is
          // bound through the @mp3url parameter.
          cmdDB.CommandText = @"INSERT INTO MP3URLs (zaehler, downloaded, downloadZeitstempel, mp3url, addedZeitstempel, nr) VALUES (" + maxZaehler.ToString() + @", 0, 0, @mp3url, " + addedZeitstempel.ToString() + ", " + (maxNr + i + 1).ToString() + ");";
          cmdDB.Parameters.Clear();
          cmdDB.Parameters.AddWithValue("@mp3url", cMP3Liste[i]);
          cmdDB.ExecuteNonQuery();
          iCount += 1;
        }
      }
      // All rows from one page are committed together in a single transaction.
      myTransaction.Commit();

      oLog.Schreiben(":INF:", iCount.ToString() + " MP3-URLs in die Datenbank eingefügt.");

      //### Liste leeren
      maxNr += cMP3Liste.Count;
      cMP3Liste.Clear();

      //### cmdDB freigeben
      myTransaction.Dispose();
      cmdDB.Dispose();

      oLog.EndeMethode("MP3URLsInDBEintragen");
    }

    private static void MP3sHerunterladen()
    {
      oLog.AnfangMethode("MP3sHerunterladen");

      string verzeichnis = cEinstellungen["dirmp3"];
      int zaehler = 0;
      WebClient wc = new WebClient();

      SQLiteDataAdapter daMP3 = new SQLiteDataAdapter();
      // Rows still at downloaded = 0 from earlier runs are included too, oldest run first and in
      // page order within a run; the command builder derives the UPDATE that daMP3.Update uses
      // from this SELECT.
      daMP3.SelectCommand = new SQLiteCommand(@"SELECT * FROM MP3URLs WHERE downloaded = 0 ORDER BY addedZeitstempel,nr;", cnWDRDroid);
      SQLiteCommandBuilder cbMP3 = new SQLiteCommandBuilder(daMP3);
      DataSet dsMP3 = new DataSet();
      daMP3.Fill(dsMP3, "MP3URLs");

      if (dsMP3.Tables["MP3URLs"].Rows.Count > 0)
      {
        //### Zielordner erstellen
        DateTime createdDate = UnixTimestamp.InDatum(addedZeitstempel);
        // Every file goes into a folder named after this run's date, including leftovers from
        // older runs.
        verzeichnis += @"\" + createdDate.Year.ToString() + "-" + createdDate.Month.ToString().PadLeft(2, '0') + "-" + createdDate.Day.ToString().PadLeft(2, '0');

        if (!Directory.Exists(verzeichnis))
        {
          Directory.CreateDirectory(verzeichnis);
        }

        oLog.Schreiben(":INF:", "Aktueller Ausgabeordner:\n" + verzeichnis + "\n");

        //### MP3-Dateien downloaden
        oLog.Schreiben(":INF:", dsMP3.Tables["MP3URLs"].Rows.Count.ToString() + " MP3s werden heruntergeladen...");
        oLog.ZeitstempelAusgeben = true;

        foreach (DataRow dr in dsMP3.Tables["MP3URLs"].Rows)
        {
          oLog.Schreiben(":INF:", dr["mp3url"].ToString() + " wird heruntergeladen (Datei " + (zaehler + 1).ToString() + " von " + dsMP3.Tables["MP3URLs"].Rows.Count.ToString() + ")...");

          // The local file name is the text after the last '/', so files with equal names from
          // different links land on the same path.
          wc.DownloadFile(dr["mp3url"].ToString(), verzeichnis + @"\" + dr["mp3url"].ToString().Substring(dr["mp3url"].ToString().LastIndexOf("/") + 1));

          oLog.Schreiben(":INF:", "Erfolgreich heruntergeladen.");

          dr["downloaded"] = 1;
          dr["downloadZeitstempel"] = UnixTimestamp.VonDatum(DateTime.Now);

          // Saving after each file keeps the downloaded flags of finished files if a later
          // download throws or the user cancels.
          daMP3.Update(dsMP3, "MP3URLs");
          zaehler += 1;

          // The cancel flag is only checked after a file finishes, so the current download is
          // never interrupted.
          if (exitWDRDroid)
          {
            break;
          }
        }

        oLog.ZeitstempelAusgeben = false;
        oLog.Schreiben(":INF:", zaehler.ToString() + @" MP3s heruntergeladen" + "\nSpeicherort: " + verzeichnis);
      }
      else
      {
        oLog.Schreiben(":INF:", "Es stehen keine MP3s zum Download bereit.");
      }

      //### Aufräumen...
      cbMP3.Dispose();
      daMP3.Dispose();
      dsMP3.Dispose();

      oLog.EndeMethode("MP3sHerunterladen");
    }

    protected static void AbbruchHandler(object sender, ConsoleCancelEventArgs args)
    {
      // Setting Cancel keeps the process alive after Ctrl+C so the loops can stop at their next
      // check.
      args.Cancel = true;
      exitWDRDroid = true;
    }

    private static void EinstellungenLesen()
    {
      // The settings file lives in a Data folder beside the executable; on the first run it is
      // copied from the Deploy template, and CopyTo throws if that template is absent.
      string sEinstellungsdatei = Franks.VerzeichnisPruefen(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Data") + @"\WDRDroid.Settings.txt";
      string sZeile;

      if (!File.Exists(sEinstellungsdatei))
      {
        FileInfo fiVorlage = new FileInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Deploy\WDRDroid.Settings.txt");
        fiVorlage.CopyTo(sEinstellungsdatei);
      }

      StringBuilder sbSchluessel = new StringBuilder();

      if (File.Exists(sEinstellungsdatei))
      {
        cEinstellungen.Clear();

        StreamReader sr = new StreamReader(sEinstellungsdatei);
        while ((sZeile = sr.ReadLine()) != null)
        {
          //### Kommentare und leere Zeilen überlesen
          if ((!sZeile.StartsWith("#")) && (sZeile.Length > 0))
          {
            // The key is the text before the first '='; a line without '=' makes Substring throw,
            // and a repeated key makes Add throw. The value keeps everything after the first '=',
            // so it may itself contain '='.
            string schluessel = sZeile.Substring(0, sZeile.IndexOf("=")).Trim(' ').ToLower();
            string wert = sZeile.Substring(sZeile.IndexOf("=") + 1).Trim(' ');

            cEinstellungen.Add(schluessel, wert);
            // The collected "key:" string lets EinstellungenPruefen test which keys the file
            // supplied.
            sbSchluessel.Append(schluessel + ":");
          }
        }
        sr.Close();
      }

      // Each directory setting is resolved here, or falls back to the default given when the file
      // does not contain the key.
      EinstellungenPruefen(sbSchluessel.ToString(), "dirdata", "Data", Environment.ExpandEnvironmentVariables("%APPDATA%") + @"\WDRDroid");
      EinstellungenPruefen(sbSchluessel.ToString(), "dirlog", "Logs", Environment.ExpandEnvironmentVariables("%TEMP%") + @"\WDRDroid");
      EinstellungenPruefen(sbSchluessel.ToString(), "dirmp3", "MP3s", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + @"\WDRDroid");

      // The default listing URL is used only when the file has no url line.
      if (!cEinstellungen.ContainsKey("url"))
      {
        cEinstellungen.Add("url", "https://www1.wdr.de/mediathek/audio/hoerspiel-speicher/");
      }
    }

    /// <summary>
    /// A present value starting with '.' is not used as a relative path; it is replaced by the
    /// fixed subfolder beside the executable, so "dirlog=.\x" becomes &lt;exe folder&gt;\Logs.
    /// Other present values and missing keys go through Franks.VerzeichnisPruefen, and its result
    /// is stored as the path.
    /// </summary>
    private static void EinstellungenPruefen(string alleSchluessel, string schluessel, string ordner, string standardwert)
    {
      if (alleSchluessel.IndexOf(schluessel + ":") > -1)
      {
        if (cEinstellungen[schluessel].StartsWith(@"."))
        {
          cEinstellungen[schluessel] = Franks.VerzeichnisPruefen(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + ordner);
        }
        else
        {
          cEinstellungen[schluessel] = Franks.VerzeichnisPruefen(cEinstellungen[schluessel]);
        }
      }
      else
      {
        cEinstellungen.Add(schluessel, Franks.VerzeichnisPruefen(standardwert));
      }
    }
  }
}
