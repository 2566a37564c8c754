/*
 * Copies the running executable or a supplied package, together with the document icon, into the
 * per-user install folder, then registers file and link associations through FileRegistration.
 * Every file write goes through WritePayload, which writes a temporary file in the target folder
 * and then swaps it in. GuardRoot runs first in both install paths and in Remove. Remove checks
 * that the files can be opened exclusively, then unregisters, deletes the files, and deletes the
 * folder only when it is empty.
 */
using System;
using System.IO;
using System.Reflection;

namespace Drasaza
{
    // Installs Drasaza in a fixed user folder and registers it as the opener
    // of its own files and links.
    internal static class InstallIntegration
    {
        /// <summary>
        /// Reads a resource embedded in the assembly into a byte array; a missing name becomes
        /// InvalidDataException.
        /// </summary>
        internal static byte[] Resource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                    throw new InvalidDataException("Il pacchetto non contiene tutti i file necessari.");
                using (MemoryStream output = new MemoryStream())
                {
                    stream.CopyTo(output);
                    return output.ToArray();
                }
            }
        }

        internal static void InstallCurrent()
        {
            string source = Assembly.GetExecutingAssembly().Location;
            // The icon is read before anything is written, so a missing resource stops the install
            // with no changes.
            byte[] icon = Resource("Drasaza.Document.ico");
            GuardRoot();
            // When already running from the installed path, the exe is not rewritten over itself;
            // only the icon and the registration are refreshed.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(FileRegistration.InstalledExe),
                StringComparison.OrdinalIgnoreCase))
                WritePayload(FileRegistration.InstalledExe, File.ReadAllBytes(source));
            WritePayload(Path.Combine(FileRegistration.InstallDirectory, "Drasaza.Document.ico"), icon);
            FileRegistration.Register(FileRegistration.InstalledExe,
                Path.Combine(FileRegistration.InstallDirectory, "Drasaza.Document.ico"));
        }

        /// <summary>
        /// Same steps as InstallCurrent, but with caller-supplied bytes, which WritePayload checks
        /// for size.
        /// </summary>
        internal static void InstallPackage(byte[] application, byte[] icon)
        {
            GuardRoot();
            WritePayload(FileRegistration.InstalledExe, application);
            WritePayload(Path.Combine(FileRegistration.InstallDirectory, "Drasaza.Document.ico"), icon);
            FileRegistration.Register(FileRegistration.InstalledExe,
                Path.Combine(FileRegistration.InstallDirectory, "Drasaza.Document.ico"));
        }

        internal static void WritePayload(string destination, byte[] bytes)
        {
            // Accepts payloads from 1 byte up to 16 MiB (16,777,216 bytes).
            if (bytes == null || bytes.Length == 0 || bytes.Length > 16 * 1024 * 1024)
                throw new InvalidDataException("Il pacchetto è incompleto.");
            string folder = Path.GetDirectoryName(Path.GetFullPath(destination));
            Directory.CreateDirectory(folder);
            // An existing destination that is a reparse point is refused rather than written
            // through.
            if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Il file di installazione non può essere un collegamento a un'altra posizione.");
            // The temp file sits in the same folder, so Replace or Move stays on one volume. A
            // random name with CreateNew never reuses an existing file.
            string temp = Path.Combine(folder, ".drasaza-install-" + System.Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the data to disk before the swap.
                    stream.Flush(true);
                }
                if (File.Exists(destination))
                    File.Replace(temp, destination, null);
                else
                    File.Move(temp, destination);
            }
            finally
            {
                // Removes the temp file when writing or swapping fails; after a successful swap it
                // no longer exists.
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }

        internal static void Remove()
        {
            GuardRoot();
            foreach (string name in new string[] { "Drasaza.exe", "Drasaza.Document.ico" })
            {
                string file = Path.Combine(FileRegistration.InstallDirectory, name);
                if (File.Exists(file))
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        // Stops removal if the program is running from this folder.
                    }
            }
            // Unregister compares against the command for InstalledExe, so associations pointing
            // at another path stay.
            FileRegistration.Unregister();
            foreach (string name in new string[] { "Drasaza.exe", "Drasaza.Document.ico" })
            {
                string file = Path.Combine(FileRegistration.InstallDirectory, name);
                if (File.Exists(file))
                    File.Delete(file);
            }
            // The folder is removed only when nothing else is left in it.
            if (Directory.Exists(FileRegistration.InstallDirectory) &&
                Directory.GetFileSystemEntries(FileRegistration.InstallDirectory).Length == 0)
                Directory.Delete(FileRegistration.InstallDirectory);
        }

        /// <summary>
        /// Throws unless InstallDirectory resolves, ignoring case, to
        /// LocalApplicationData\Programs\Drasaza. It also throws if either that folder or its
        /// parent is a reparse point.
        /// </summary>
        internal static void GuardRoot()
        {
            string installation = Path.GetFullPath(FileRegistration.InstallDirectory);
            string expected = Path.GetFullPath(Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData), "Programs", "Drasaza"));
            if (!string.Equals(installation, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Cartella di installazione non valida.");
            foreach (string folder in new string[] { Path.GetDirectoryName(installation), installation })
                if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("La cartella di installazione non può essere un collegamento a un'altra posizione.");
        }
    }
}
