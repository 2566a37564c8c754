/*
 * Writes and removes the per-user Windows registry entries that make the installed executable open
 * .drasaza files and drasaza: links. Register and Unregister target HKEY_CURRENT_USER and then
 * notify the shell. RegisterAt and UnregisterAt take the root and the key paths as parameters.
 * Both sides build the open command through Command, and UnregisterAt compares stored commands
 * with it to decide which keys still belong to the given executable.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Drasaza
{
    // Registers the program as a Windows opener for .drasaza and drasaza: links
    // under the current user only; no administrator rights and no setup wizard.
    internal static class FileRegistration
    {
        /// <summary>
        /// Programmatic identifier under which the open command and icon are stored, and which the
        /// extension key points to.
        /// </summary>
        internal const string ProgId = "Drasaza.Diagram";
        internal const string Protocol = "drasaza";

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint change, uint flags, System.IntPtr first, System.IntPtr second);

        /// <summary>
        /// Per-user install folder, LocalApplicationData\Programs\Drasaza; GuardRoot checks the
        /// same location.
        /// </summary>
        internal static string InstallDirectory
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Drasaza");
            }
        }

        internal static string InstalledExe { get { return Path.Combine(InstallDirectory, "Drasaza.exe"); } }

        /// <summary>
        /// Builds the shell command from the quoted full exe path, a mode flag and a quoted %1
        /// placeholder. For example C:\A\Drasaza.exe gives "C:\A\Drasaza.exe" --open "%1". The same
        /// string must come out at registration and removal for the ownership checks to match.
        /// </summary>
        internal static string Command(string exe, bool protocol)
        {
            return "\"" + Path.GetFullPath(exe) + "\" " + (protocol ? "--open-link" : "--open") + " \"%1\"";
        }

        /// <summary>
        /// Writes under HKCU\Software\Classes and HKCU\Software\Drasaza; the shell notification is
        /// sent only on Windows.
        /// </summary>
        internal static void Register(string exe, string icon)
        {
            RegisterAt(Registry.CurrentUser, "Software\\Classes", "Software\\Drasaza", exe, icon);
            if (NativeTheme.IsWindows) SHChangeNotify(0x08000000, 0, System.IntPtr.Zero, System.IntPtr.Zero);
        }

        internal static void RegisterAt(RegistryKey root, string classes, string application, string exe, string icon)
        {
            exe = Path.GetFullPath(exe);
            icon = Path.GetFullPath(icon);
            // Double quotes are rejected because both paths are placed inside double quotes in the
            // stored values.
            if (exe.IndexOf('"') >= 0 || icon.IndexOf('"') >= 0)
                throw new InvalidDataException("Percorso di installazione non valido.");
            // ProgId entry: display name, icon, and the open command in --open mode.
            Set(root, classes + "\\" + ProgId, "", "Progetto Drasaza");
            Set(root, classes + "\\" + ProgId + "\\DefaultIcon", "", "\"" + icon + "\",0");
            Set(root, classes + "\\" + ProgId + "\\shell\\open\\command", "", Command(exe, false));
            string extension = classes + "\\.drasaza";
            using (RegistryKey key = root.CreateSubKey(extension))
            {
                string existing = key.GetValue("") as string;
                // The default opener for .drasaza is taken only when it is unset or already ours.
                // Another program's choice is left alone, and ours is still listed under
                // OpenWithProgids.
                if (string.IsNullOrEmpty(existing) || existing == ProgId)
                    key.SetValue("", ProgId);
                key.SetValue("Content Type", "application/x-drasaza");
            }
            // Listing the ProgId as a value name here keeps the program offered for .drasaza even
            // when another program owns the default.
            Set(root, extension + "\\OpenWithProgids", ProgId, "");
            // The Applications\Drasaza.exe entries give the program a display name, the .drasaza
            // type and its own open command.
            Set(root, classes + "\\Applications\\Drasaza.exe", "FriendlyAppName", "Drasaza");
            Set(root, classes + "\\Applications\\Drasaza.exe\\SupportedTypes", ".drasaza", "");
            Set(root, classes + "\\Applications\\Drasaza.exe\\shell\\open\\command", "", Command(exe, false));
            // The empty "URL Protocol" value marks the drasaza key as a URL scheme. Its command
            // uses --open-link, so the link reaches FromLink.
            Set(root, classes + "\\" + Protocol, "", "URL:Drasaza Project");
            Set(root, classes + "\\" + Protocol, "URL Protocol", "");
            Set(root, classes + "\\" + Protocol + "\\DefaultIcon", "", "\"" + icon + "\",0");
            Set(root, classes + "\\" + Protocol + "\\shell\\open\\command", "", Command(exe, true));
            // The Capabilities key and the RegisteredApplications value make the program appear in
            // the Windows default-apps settings.
            Set(root, application + "\\Capabilities", "ApplicationName", "Drasaza");
            Set(root, application + "\\Capabilities", "ApplicationDescription", "Crea e apri diagrammi di flusso sul computer.");
            Set(root, application + "\\Capabilities\\FileAssociations", ".drasaza", ProgId);
            Set(root, application + "\\Capabilities\\URLAssociations", Protocol, Protocol);
            Set(root, "Software\\RegisteredApplications", "Drasaza", application + "\\Capabilities");
        }

        internal static void Unregister()
        {
            UnregisterAt(Registry.CurrentUser, "Software\\Classes", "Software\\Drasaza", InstalledExe);
            if (NativeTheme.IsWindows) SHChangeNotify(0x08000000, 0, System.IntPtr.Zero, System.IntPtr.Zero);
        }

        /// <summary>
        /// Works only when the ProgId's open command equals Command(exe, false), so bindings for
        /// another executable path are kept. The protocol and Applications keys are each removed
        /// only when their own command also matches. The extension's default is cleared only if it
        /// still names ProgId.
        /// </summary>
        internal static void UnregisterAt(RegistryKey root, string classes, string application, string exe)
        {
            // Never remove bindings that now belong to a newer installation.
            if (Value(root, classes + "\\" + ProgId + "\\shell\\open\\command", "") != Command(exe, false))
                return;
            using (RegistryKey key = root.OpenSubKey(classes + "\\.drasaza", true))
                if (key != null && object.Equals(key.GetValue(""), ProgId))
                    key.DeleteValue("", false);
            using (RegistryKey open = root.OpenSubKey(classes + "\\.drasaza\\OpenWithProgids", true))
                if (open != null)
                    open.DeleteValue(ProgId, false);
            // Passing false means a missing key raises no error.
            root.DeleteSubKeyTree(classes + "\\" + ProgId, false);
            if (Value(root, classes + "\\" + Protocol + "\\shell\\open\\command", "") == Command(exe, true))
                root.DeleteSubKeyTree(classes + "\\" + Protocol, false);
            if (Value(root, classes + "\\Applications\\Drasaza.exe\\shell\\open\\command", "") == Command(exe, false))
                root.DeleteSubKeyTree(classes + "\\Applications\\Drasaza.exe", false);
            if (Value(root, "Software\\RegisteredApplications", "Drasaza") == application + "\\Capabilities")
                using (RegistryKey key = root.OpenSubKey("Software\\RegisteredApplications", true))
                    if (key != null)
                        key.DeleteValue("Drasaza", false);
            root.DeleteSubKeyTree(application + "\\Capabilities", false);
        }

        /// <summary>
        /// Creates the key if it is absent and stores a string value; an empty name sets the key's
        /// default value.
        /// </summary>
        private static void Set(RegistryKey root, string path, string name, string value)
        {
            using (RegistryKey key = root.CreateSubKey(path))
                key.SetValue(name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Returns null when the key is missing or the value is not a string.
        /// </summary>
        private static string Value(RegistryKey root, string path, string name)
        {
            using (RegistryKey key = root.OpenSubKey(path))
                return key == null ? null : key.GetValue(name) as string;
        }
    }
}
