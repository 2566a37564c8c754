using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Drasaza.Tests
{
    /// <summary>What the tests that open real windows share.</summary>
    internal static class Windows
    {
        /// <summary>A new empty folder that DRASAZA_DATA_DIR now names.</summary>
        internal static string DataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("DRASAZA_DATA_DIR", folder);
            return folder;
        }

        // Runs the body on its own STA thread, as Main runs, and hands back its failure.
        internal static void OnWindowThread(Action body)
        {
            Exception failure = null;
            var thread = new Thread(() => { try { body(); } catch (Exception ex) { failure = ex; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception(failure.ToString());
        }

        internal static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }
}
