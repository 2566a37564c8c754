/*
 * Persists one JSON session file per tutorial lesson, plus one for "workshop", in a data directory
 * chosen at construction. Every read goes through Deserialize, which rejects a session unless its
 * version, id, document, step, drafts and runtime value all pass its checks. Load falls back to a
 * ".bak" copy when the live file fails and records the outcome in two per-id sets that Save
 * consults. A blocked id refuses every write, and a recovering id has its live file replaced
 * without refreshing the backup. Save writes and re-reads a temporary file, swaps it in, then
 * compares the result byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace Drasaza
{
    internal sealed class TutorStore
    {
        private readonly string directory;
        /// <summary>
        /// Reset to null at the start of each Load and Save, then set to a user-facing message
        /// after a backup restore or a failed save.
        /// </summary>
        internal string Error { get; private set; }
        // recovering holds exercises whose primary copy was unreadable and whose backup was restored.
        private readonly HashSet<string> recovering = new HashSet<string>();
        /// <summary>
        /// Ids whose live and backup copies both failed in Load; a later Load that reads either
        /// copy clears the entry.
        /// </summary>
        private readonly HashSet<string> blocked = new HashSet<string>();
        internal TutorStore(string location = null)
        {
            string env = Environment.GetEnvironmentVariable("DRASAZA_DATA_DIR");
            // An explicit location is used as given; otherwise "tutor-v1" is appended to the
            // environment variable, or to LocalApplicationData\Drasaza when the variable is blank
            // or unset.
            directory = location ?? Path.Combine(string.IsNullOrWhiteSpace(env) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drasaza") : env, "tutor-v1");
        }

        private string FileFor(string id)
        {
            // Unknown ids throw before any path is built, so only lesson ids and "workshop" ever
            // name a file.
            if (id != "workshop" && Tutor.Lesson(id) == null) throw new InvalidDataException("Esercizio sconosciuto.");
            return Path.Combine(directory, id + ".json");
        }
        private static byte[] Serialize(TutorSession state)
        { using (MemoryStream ms = new MemoryStream()) { new DataContractJsonSerializer(typeof(TutorSession)).WriteObject(ms, state); return ms.ToArray(); } }
        /// <summary>
        /// The serialize/deserialize round trip yields a deep copy that has also passed every
        /// Deserialize check, so an invalid state throws here.
        /// </summary>
        internal static TutorSession Copy(TutorSession state) { return Deserialize(Serialize(state), state.Id); }
        private static TutorSession Deserialize(byte[] bytes, string id)
        {
            if (bytes.Length == 0 || bytes.Length > 8 * 1024 * 1024) throw new InvalidDataException("Il salvataggio è vuoto o troppo grande.");
            TutorSession state;
            using (MemoryStream ms = new MemoryStream(bytes)) { state = (TutorSession)new DataContractJsonSerializer(typeof(TutorSession)).ReadObject(ms); }
            if (state == null || state.Version != 1 || state.Id != id || state.Document == null || state.Drafts == null) throw new InvalidDataException("Il salvataggio appartiene a una versione diversa o non è leggibile.");
            DiagramIO.CheckDocument(state.Document);
            // Step may equal steps.Length, one past the last step. A lesson with 5 steps allows 0
            // to 5, and "workshop" allows only 0.
            if (state.Step < 0 || state.Step > (id == "workshop" ? 0 : Tutor.Lesson(id).steps.Length) || state.Drafts.Count > 500) throw new InvalidDataException("I passi salvati non sono validi.");
            HashSet<string> seen = new HashSet<string>();
            foreach (TutorDraft d in state.Drafts)
            {
                // Each draft must target a distinct node that exists in the saved document.
                if (d == null || string.IsNullOrEmpty(d.Node) || !seen.Add(d.Node) || Tutor.Find(state.Document, d.Node) == null || d.Text == null || d.Text.Length > DiagramIO.MaxBlockText || d.Prompt == null || d.Prompt.Length > 1024)
                    throw new InvalidDataException("La bozza non è leggibile.");
            }
            if (state.RuntimeValue == null || state.RuntimeValue.Length > Values.MaxStringLength) throw new InvalidDataException("Il dato salvato è troppo lungo.");
            return state;
        }
        private static TutorSession Read(string path, string id)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (fs.Length <= 0 || fs.Length > 8 * 1024 * 1024) throw new InvalidDataException("Dimensione non valida.");
                using (MemoryStream ms = new MemoryStream()) { fs.CopyTo(ms); return Deserialize(ms.ToArray(), id); }
            }
        }

        internal TutorSession Load(string id, Diagram seed)
        {
            Error = null;
            string path = FileFor(id);
            // With neither file present, a fresh session is built from a clone of seed and nothing
            // is written yet.
            if (!File.Exists(path) && !File.Exists(path + ".bak")) return new TutorSession { Id = id, Document = DiagramIO.Clone(seed) };
            try { TutorSession live = Read(path, id); blocked.Remove(id); return live; }
            catch (Exception livedamage)
            {
                try
                {
                    // If the live copy is a NEWER format (future app version), restoring the
                    // older backup and autosaving would destroy the user's work. Stop here.
                    if (File.Exists(path))
                    {
                        string raw = File.ReadAllText(path);
                        // Matches any Version from 2 to 9 or a multi-digit number such as 10, but
                        // not 1. The throw lands in the catch below, which blocks the id.
                        if (Regex.IsMatch(raw, "\"Version\"\\s*:\\s*([2-9]|[1-9][0-9]+)")) throw new InvalidDataException("Questo esercizio è stato salvato da una versione più recente. Mantengo entrambi i file.");
                    }
                    TutorSession recovered = Read(path + ".bak", id);
                    recovering.Add(id); blocked.Remove(id);
                    Error = "Ripristinata l'ultima copia valida. Il file danneggiato è ancora intatto.";
                    return recovered;
                }
                // The unreadable file and its backup stay where they are; saving is blocked.
                catch (Exception)
                {
                    blocked.Add(id);
                    throw new IOException("Non riesco a riaprire questo esercizio. I file restano intatti; nessun foglio vuoto li sostituirà.", livedamage);
                }
            }
        }

        internal bool Save(TutorSession state)
        {
            Error = null;
            string temp = null;
            try
            {
                if (blocked.Contains(state.Id)) throw new IOException("La copia esistente non è leggibile: non la sovrascrivo.");
                byte[] bytes = Serialize(state);
                // Validating before touching disk means a session that could not be loaded back is
                // never written.
                Deserialize(bytes, state.Id);
                Directory.CreateDirectory(directory);
                string path = FileFor(state.Id);
                // The temp file sits in the same directory, so the swap below stays inside one
                // folder.
                temp = Path.Combine(directory, ".tutor-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                Read(temp, state.Id);
                if (File.Exists(path))
                {
                    // While recovering, null means the damaged live file is discarded rather than
                    // rotated into ".bak", leaving the restored backup as it is.
                    File.Replace(temp, path, recovering.Contains(state.Id) ? null : path + ".bak");
                }
                else File.Move(temp, path);
                // Clearing temp stops the finally block from deleting a file that has now become
                // the live copy.
                temp = null;
                if (!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new IOException("La rilettura non coincide con il salvataggio.");
                // After one successful save, later saves rotate the previous live file into ".bak"
                // again.
                recovering.Remove(state.Id);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are reported through Error and the return value rather than thrown.
                Error = "Salvataggio non riuscito. Il foglio resta aperto: riprova. " + ex.Message;
                return false;
            }
            finally { if (temp != null) { try { File.Delete(temp); } catch { } } }
        }
        internal int CompletedCount()
        {
            int n = 0;
            foreach (TutorLesson k in Tutor.Lessons)
            {
                string path = FileFor(k.id);
                // The backup is consulted only when the live copy is unreadable, so each lesson
                // counts at most once.
                try { if (Read(path, k.id).Completed) n++; continue; } catch { }
                try { if (Read(path + ".bak", k.id).Completed) n++; } catch { }
            }
            return n;
        }
        internal TutorSession Peek(string id)
        { try { return Read(FileFor(id), id); } catch { try { return Read(FileFor(id) + ".bak", id); } catch { return null; } } }
        internal DateTime LastTouched(string id)
        { try { return File.GetLastWriteTimeUtc(FileFor(id)); } catch { return DateTime.MinValue; } }
    }
}
