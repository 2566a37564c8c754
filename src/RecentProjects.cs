using System;
using System.IO;
using System.Linq;

namespace Drasaza {
    /// <summary>
    /// The projects last opened or saved, newest first. Only paths are kept; a file that no longer
    /// exists is dropped when the list is read.
    /// </summary>
    internal static class RecentProjects {
        private const int Limit = 5;
        private static string Preference => Path.Combine(Environment.GetEnvironmentVariable("DRASAZA_DATA_DIR") is string directory && !string.IsNullOrWhiteSpace(directory) ? directory : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drasaza"), "recent-projects.txt");

        /// <summary>
        /// A missing or unreadable list counts as empty.
        /// </summary>
        internal static string[] Read() {
            try { return File.ReadAllLines(Preference).Where(File.Exists).Take(Limit).ToArray(); }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Moves the path to the top, once. Never throws: LoadPath and SaveDocument call it after
        /// the file itself was opened or saved, and a list that cannot be written is only lost.
        /// </summary>
        internal static void Remember(string path) {
            try {
                string[] list = new[] { path }.Concat(Read().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase))).Take(Limit).ToArray();
                Directory.CreateDirectory(Path.GetDirectoryName(Preference));
                File.WriteAllLines(Preference, list);
            }
            catch { }
        }
    }
}
