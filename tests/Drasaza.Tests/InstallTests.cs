/*
 * Registers the document type under the per-user classes key with the installed exe, checks the
 * stored open command against FileRegistration.Command, then unregisters. The finally block makes
 * sure Unregister runs even when the assertion fails, so a failing run leaves no registration
 * behind.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Drasaza.Tests
{
    public class InstallTests
    {
        [Fact]
        public void RegistersAndUnregistersWithoutTheWindowsShell()
        {
            string icon = Path.Combine(Path.GetTempPath(), "Drasaza.Document.ico");
            FileRegistration.Register(FileRegistration.InstalledExe, icon);
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + FileRegistration.ProgId + "\\shell\\open\\command"))
                    Assert.Equal(FileRegistration.Command(FileRegistration.InstalledExe, false), key.GetValue(""));
            }
            finally { FileRegistration.Unregister(); }
            // Unregister must remove the whole ProgId key, not just the command value.
            Assert.Null(Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + FileRegistration.ProgId));
        }
    }
}
