using System;
using System.Text;
using System.IO;
using System.Reflection;

namespace elberio
{
  public class Logfile
  {
    private int geloeschteDateien = 0;
    private long dateigroesse = 0;
    private DateTime erstelltAm;

    private string logVerzeichnis;
    private string dateiname;
    private string pfad;

    private int tage = 14;
    private int maxDateigroesse = 0;
    private bool einLogfileProTag = true;
    private bool mitZeitstempel = true;

    public string Pfad { get => pfad; set => pfad = value; }
    public int Tage { get => tage; set => tage = value; }
    public int MaxDateigroesse
    {
      get => maxDateigroesse;
      set
      {
        // Values are taken as kilobytes and stored as bytes. Anything above 1000000 is capped at
        // 1024000000, so value * 1024 cannot overflow int. Example: 500 gives 512000 bytes. Zero
        // or a negative value turns size rotation off.
        if (value > 1000000)
        {
          maxDateigroesse = 1024000000; // maxDateigroesse = value * 1024 = GB
        }
        else
        {
          maxDateigroesse = value * 1024; // MB
        }
      }
    }


    public bool EinLogfileProTag { get => einLogfileProTag; set => einLogfileProTag = value; }
    public bool ZeitstempelAusgeben { get => mitZeitstempel; set => mitZeitstempel = value; }

    public Logfile(string pfad)
    {
      // A bare file name is placed in the current working directory.
      if (pfad.LastIndexOf("\\") == -1 && pfad.LastIndexOf("%") == -1)
      {
        pfad = Directory.GetCurrentDirectory() + "\\" + pfad;
      }

      string vLaufwerk = pfad.Substring(0, pfad.IndexOf(":") + 1);

      dateiname = pfad.Substring(pfad.LastIndexOf("\\") + 1);

      int i = pfad.LastIndexOf("%");

      // Everything up to the last % is expanded as one piece and replaces the drive found above.
      // "%VAR%\Sub\x.log" puts Sub under the expanded folder.
      if (i > -1)
      {
        vLaufwerk = Environment.ExpandEnvironmentVariables(pfad.Substring(0, i + 1));
        pfad = pfad.Substring(i + 1);
      }
      else
      {
        pfad = pfad.Substring(vLaufwerk.Length);
      }

      // Requires the part after the drive or the last %...% to start with a backslash. Example:
      // "C:\Logs\App\x.log" gives drive "C:" and vRest "Logs\App". The folders "C:\Logs\" and
      // "C:\Logs\App\" are then created one level at a time.
      string vRest = pfad.Substring(1, pfad.LastIndexOf("\\") - 1);
      StringBuilder s = new StringBuilder(vLaufwerk + "\\");

      if (vRest.Length > 0)
      {
        string[] f = vRest.Split('\\');
        foreach (string v in f)
        {
          s.Append(v + "\\");
          if (!Directory.Exists(s.ToString()))
          {
            Directory.CreateDirectory(s.ToString());
          }

        }
      }

      s.Append(dateiname);

      this.pfad = s.ToString();

      logVerzeichnis = this.pfad.Substring(0, this.pfad.LastIndexOf("\\"));

      if (File.Exists(this.pfad))
      {
        erstelltAm = File.GetCreationTime(this.pfad).Date;
      }

      // Also reads the size of an existing log into dateigroesse, so size rotation counts what was
      // written earlier.
      AlteLogfilesLoeschen();
    }

    /// <summary>
    /// Schreibt den Text in die im Konstruktorübergebene Logdatei.
    /// Beim ersten Aufruf der Methode wird überprüft, ob Logdateien gelöscht werden müssen, weil sie zu alt sind. 
    /// Wenn keine DAteigrößenbeschränkung vorgenommen wird, kann eine Log-Datei (Zeilen im Umfang ca. 20 Zeichen + EintragsText + ggf. Zusatzzeichen) von bis zu 2,13 GB entstehen.
    /// Wird die Datengröße auf einen Wert gesetzt, so werden Logdateien im Format "logdateiname_oldXXXX.log" angelegt.
    /// </summary>
    /// <param name="eintragTyp">[INF], [ERR] etc.</param>
    /// <param name="eintragText">der eigentliche LogText</param>
    public void Schreiben(string eintragTyp, string eintragText)
    {
      if (File.Exists(pfad))
      {
        // Daily rollover is based on the file's creation date. Numbered parts get the date
        // inserted before their last underscore, so "app_old0001.log" becomes
        // "app_yyyy-MM-dd_old0001.log". Those names no longer match "_old*", so numbering starts
        // again at 0001. The log itself becomes "app_yyyy-MM-dd.log", which leaves pfad free for a
        // new file below.
        if (DateTime.Today.Subtract(erstelltAm).Days > 0 && einLogfileProTag)
        {
          dateigroesse = 0;
          string vErstelltAm = erstelltAm.Year.ToString() + "-" + erstelltAm.Month.ToString().PadLeft(2, '0') + "-" + erstelltAm.Day.ToString().PadLeft(2, '0');
          DirectoryInfo vLogverzeichnis = new DirectoryInfo(logVerzeichnis);
          // The file name must contain a dot.
          FileInfo[] alteLogdateien = vLogverzeichnis.GetFiles(dateiname.Substring(0, dateiname.IndexOf(".")) + "_old*.*");
          foreach (FileInfo file in alteLogdateien)
          {
            file.MoveTo(logVerzeichnis + "\\" + file.Name.Substring(0, file.Name.LastIndexOf("_")) + "_" + vErstelltAm + file.Name.Substring(file.Name.LastIndexOf("_")));
          }
          FileInfo[] logdateien = vLogverzeichnis.GetFiles(dateiname);
          foreach (FileInfo logdatei in logdateien)
          {
            logdatei.MoveTo(logdatei.FullName.Substring(0, logdatei.FullName.LastIndexOf(".")) + "_" + vErstelltAm + logdatei.FullName.Substring(logdatei.FullName.LastIndexOf(".")));
          }
        }
      }

      // Checked again because the rollover above may have moved the file away.
      if (File.Exists(pfad))
      {
        if (dateigroesse > maxDateigroesse && maxDateigroesse > 0)
        {
          dateigroesse = 0;
          DirectoryInfo vLogverzeichnis = new DirectoryInfo(logVerzeichnis);
          FileInfo[] alteLogdateien = vLogverzeichnis.GetFiles(dateiname.Substring(0, dateiname.IndexOf(".")) + "_old*.*");
          FileInfo[] logdateien = vLogverzeichnis.GetFiles(dateiname);
          foreach (FileInfo logdatei in logdateien)
          {
            // The new part number is the count of existing parts plus one, padded to four digits.
            // With two parts present, the log becomes "app_old0003.log".
            logdatei.MoveTo(logdatei.FullName.Substring(0, logdatei.FullName.LastIndexOf(".")) + "_old" + (alteLogdateien.Length + 1).ToString().PadLeft(4, '0') + logdatei.FullName.Substring(logdatei.FullName.LastIndexOf(".")));
          }
        }
      }
      if (!File.Exists(pfad))
      {
        //  HalloClient v1.1.0.0 --> Hallo Microsoft Threat Modeling Tool 2016 Version 7.0.30925.4 <--
        Assembly vAssembly = Assembly.GetEntryAssembly();
        AssemblyName vAssemblyName = vAssembly.GetName();
        Version vAssemblyVersion = vAssemblyName.Version;

        using (StreamWriter vStreamwriter = File.CreateText(pfad))
        {
          //  Beim Anlegen der Datei noch im using...
          vStreamwriter.WriteLine("{0}\t--> Hallo {1} v{2} <--", DateTime.UtcNow, vAssemblyName.Name, vAssemblyVersion);
        }

        // This runs after the header is written, so dateigroesse starts at the header's real
        // length. Deletions found here are reported by the first append below.
        AlteLogfilesLoeschen();

        FileInfo vLogdatei = new FileInfo(pfad);
        vLogdatei.Refresh();
        // The day check and the age-based deletion both read the creation time, so it is set to
        // now for the new file and erstelltAm follows it.
        vLogdatei.CreationTime = DateTime.Now;
        erstelltAm = DateTime.Today;
      }

      using (StreamWriter vStreamwriter = File.AppendText(pfad))
      {
        //  Wenn alte Log-Dateien gelöscht wurden, mit dem 1. Eintrag protokollieren.
        if (geloeschteDateien > 0)
        {
          vStreamwriter.WriteLine("{0}\t:INF:\t{1} logfiles deleted.", DateTime.UtcNow, geloeschteDateien);
          geloeschteDateien = 0;
        }
        //  Bei bestehender Log:
        if (mitZeitstempel)
        {
          vStreamwriter.WriteLine("{0}\t{1}\t{2}", DateTime.UtcNow, eintragTyp.PadRight(5, ' '), eintragText);
        }
        else
        {
          vStreamwriter.WriteLine(eintragText);
        }

        // Ermitteln der aktuellen Größe der Logdatei
        dateigroesse += 20 + eintragTyp.Length + 1 + eintragText.Length + 2;
        // The sum above is an estimate, not the bytes written: about 20 for the timestamp, then
        // the type, a tab, the text and the line break. ":INF:" with 30 characters of text adds
        // 58. It is counted the same way when timestamps are off. With no size limit it is held at
        // zero.
        if (maxDateigroesse == 0)
        {
          dateigroesse = 0;
        }
      }
    }

    //  Protokolliert den Eintritt in eine Methode
    public void AnfangMethode(string methode)
    {
      Schreiben(":INF:", "--> " + methode);
    }

    //  Protokolliert das Verlassen einer Methode
    public void EndeMethode(string methode)
    {
      Schreiben(":INF:", "<-- " + methode);
    }

    //  Methode zum Löschen der alten Logfiles

    private void AlteLogfilesLoeschen()
    {
      // The count covers only this run. Schreiben writes it with the next entry and then resets
      // it.
      geloeschteDateien = 0;
      DirectoryInfo vLogverzeichnis = new DirectoryInfo(logVerzeichnis);
      vLogverzeichnis.Refresh();
      foreach (FileInfo datei in vLogverzeichnis.EnumerateFiles())
      {
        if (datei.FullName == pfad)
        {
          // Replaces the running estimate with the real length.
          dateigroesse = datei.Length;
        }

        //  Nur Logdateien: neben dem Log liegende Dateien gleichen Namens (z. B. Updater.exe) bleiben
        if (datei.Name.StartsWith(dateiname.Substring(0, dateiname.LastIndexOf("."))) && datei.Extension == Path.GetExtension(dateiname))
        {
          //  Wenn das Log älter als "tage" sind, wird es gelöscht+
          int vAlterInTagen = DateTime.Today.Subtract(datei.CreationTime.Date).Days;

          // Age is counted in whole calendar days from the creation date. With tage = 14, a file
          // created 15 days ago is deleted and one created 14 days ago is kept.
          if (vAlterInTagen > tage)
          {
            datei.Delete();
            geloeschteDateien++;
          }
        }
      }
    }
  }
}
