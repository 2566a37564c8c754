/*
 * Turns command-line arguments into a launch request: either a local project path checked by
 * LocalPath and an extension test, or a diagram decoded from a drasaza link by FromLink, plus a
 * safe-mode flag. ToLink and FromLink are inverses. A document is encoded by DiagramIO, written as
 * URL-safe base64 without padding and prefixed, and decoding reverses each step. Links longer than
 * MaxLinkCharacters are neither produced nor accepted.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Drasaza
{
    // A file received from Windows (or from a browser that asks Windows to use
    // the drasaza:// protocol) is only a request to open a specific file: it is
    // never executed. Network locations are refused; only local copies are opened.
    internal sealed class DocumentLaunch
    {
        /// <summary>
        /// Upper bound on a whole link, prefix included: ToLink returns null above it and FromLink
        /// rejects it.
        /// </summary>
        internal const int MaxLinkCharacters = 24000;
        internal const string Prefix = "drasaza://import/v1/";
        /// <summary>
        /// Full local path of the requested file; stays null when no file or a link was given.
        /// </summary>
        internal string Path;
        /// <summary>
        /// Diagram decoded from a link; null for a file launch or an empty launch.
        /// </summary>
        internal Diagram Imported;
        internal bool SafeMode;

        internal static string LocalPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOf('\0') >= 0)
                throw new InvalidDataException("Scegli un file locale Drasaza.");
            if (path.StartsWith("\\\\", StringComparison.Ordinal) ||
                path.StartsWith("//", StringComparison.Ordinal) || path.Contains("://"))
                throw new InvalidDataException("Apri una copia locale del progetto. I percorsi di rete non vengono caricati automaticamente.");
            string full = System.IO.Path.GetFullPath(path);
            if (full.StartsWith("\\\\", StringComparison.Ordinal))
                throw new InvalidDataException("Scegli una copia locale del progetto.");
            return full;
        }

        // A crafted file can pose as a launch command. Use an explicit allow-list.
        internal static DocumentLaunch Parse(string[] args)
        {
            DocumentLaunch launch = new DocumentLaunch();
            if (args == null || args.Length == 0)
                return launch;
            // Accepted shapes are an optional "--avvio-sicuro", then a single path, "--open path"
            // or "--open-link link". For example {"--avvio-sicuro","--open","a.flow"} sets
            // SafeMode, skips two arguments and leaves exactly one.
            int start = 0;
            if (args[0] == "--avvio-sicuro")
            {
                launch.SafeMode = true;
                start++;
                // The safe-mode flag alone is a valid empty launch.
                if (start == args.Length)
                    return launch;
            }
            bool link = args[start] == "--open-link";
            if (link || args[start] == "--open")
                start++;
            // Exactly one argument must remain after the optional flags; a missing or extra
            // argument is an error.
            if (start >= args.Length || start + 1 != args.Length)
                throw new InvalidDataException("Richiesta di apertura non valida. Apri un solo progetto alla volta.");
            string input = args[start];
            if (link)
            {
                launch.Imported = FromLink(input);
                // Diagrams from links always open in safe mode, whatever the first flag was.
                launch.SafeMode = true;
                return launch;
            }
            // A leftover option-like argument, such as an unknown flag, is refused rather than
            // treated as a file name.
            if (input.StartsWith("--", StringComparison.Ordinal))
                throw new InvalidDataException("Comando di apertura non riconosciuto.");
            launch.Path = LocalPath(input);
            string extension = System.IO.Path.GetExtension(launch.Path);
            if (!string.Equals(extension, ".drasaza", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".flow", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Apri un file .drasaza o .flow.");
            return launch;
        }

        internal static string ToLink(Diagram document)
        {
            // Replacing '+' with '-' and '/' with '_' and dropping '=' makes the payload URL-safe.
            string payload = Convert.ToBase64String(DiagramIO.EncodeDocument(document))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (payload.Length + Prefix.Length > MaxLinkCharacters)
                return null;
            return Prefix + payload;
        }

        internal static Diagram FromLink(string value)
        {
            if (value == null || value.Length > MaxLinkCharacters ||
                !value.StartsWith(Prefix, StringComparison.Ordinal))
                throw new InvalidDataException("Il collegamento Drasaza non è valido o è troppo lungo. Scarica e apri il file .drasaza.");
            string payload = value.Substring(Prefix.Length);
            // Only the URL-safe alphabet is allowed, so standard '+', '/' and '=' characters are
            // refused.
            if (payload.Length == 0 || !Regex.IsMatch(payload, "\\A[A-Za-z0-9_-]+\\z"))
                throw new InvalidDataException("Il collegamento contiene dati non validi.");
            payload = payload.Replace('-', '+').Replace('_', '/');
            // Restores the padding. A 10-character payload gets (4-2)%4 = 2 '=', and one of length
            // 8 gets none. A length with remainder 1 gets three '=' and then fails to decode as
            // incomplete.
            payload += new string('=', (4 - payload.Length % 4) % 4);
            byte[] data;
            try { data = Convert.FromBase64String(payload); }
            catch (FormatException) { throw new InvalidDataException("Il collegamento è incompleto."); }
            return DiagramIO.DecodeDocument(data);
        }
    }
}
