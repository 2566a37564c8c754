/*
 * Keeps a LearningState in one JSON file, with a .bak copy as the fallback. The constructor picks
 * the path (the argument, else DRASAZA_DATA_DIR, else the local app data folder) and loads it
 * once. Save writes a temporary file and swaps it in. Flags set while loading decide whether Save
 * refuses to write or skips the backup. Error holds the latest user-facing message.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace Drasaza {
  internal sealed class LearningStore {
    internal readonly string PathName;
    internal string Error;
    /// <summary>
    /// recovered: State came from .bak, so the next Save keeps that .bak instead of backing up the
    /// broken main file. unreadable: Save refuses, so the unread file is never overwritten.
    /// </summary>
    private bool recovered, unreadable;
    internal LearningState State = new LearningState();

    internal LearningStore(string path = null) {
      string d = Environment.GetEnvironmentVariable("DRASAZA_DATA_DIR");
      PathName = path
        ?? Path.Combine(string.IsNullOrEmpty(d)
          ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drasaza")
          : d, "impara.json");
      if (!File.Exists(PathName)) return;
      try { State = Read(PathName); }
      catch (NotSupportedException) {
        Error = "I progressi appartengono a un'altra versione. " +
          "Il file è conservato; questa sessione resta in memoria.";
        unreadable = true;
      } catch {
        try {
          State = Read(PathName + ".bak");
          recovered = true;
          Error = "Progressi recuperati dalla copia di sicurezza.";
        } catch {
          Error = "Non riesco a leggere i progressi precedenti. " +
            "Il file è conservato; questa sessione resta in memoria.";
          unreadable = true;
        }
      }
    }

    private static LearningState Read(string path) {
      using (FileStream fs = File.OpenRead(path)) {
        // Files over 64 KiB are refused before parsing; the constructor's general catch then tries
        // .bak.
        if (fs.Length > 65536) throw new InvalidDataException();
        LearningState s = (LearningState)new DataContractJsonSerializer(
          typeof(LearningState)).ReadObject(fs);
        s.Normalize();
        return s;
      }
    }

    internal bool Save() {
      if (unreadable) {
        Error = "I progressi precedenti non sono leggibili. " +
          "Questa sessione resta in memoria.";
        return false;
      }
      // A random name with CreateNew fails rather than overwriting an existing file.
      string tmp = PathName + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(PathName));
        using (FileStream fs = new FileStream(
            tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
          new DataContractJsonSerializer(typeof(LearningState)).WriteObject(fs, State);
          // Flush(true) pushes the data to disk before the file replaces PathName.
          fs.Flush(true);
        }
        if (File.Exists(PathName))
          File.Replace(tmp, PathName, recovered ? null : PathName + ".bak");
        else
          File.Move(tmp, PathName);
        recovered = false; Error = null;
        return true;
      } catch {
        Error = "Progressi non salvati: restano in memoria. " +
          "Riprova con la prossima risposta.";
        return false;
      } finally {
        // tmp survives only when writing or the swap failed; cleanup errors are ignored.
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
      }
    }
  }
}
