using System;
using System.Windows.Forms;

namespace Drasaza {
    internal static class Program {
        /// <summary>
        /// The command line is only a request to open one file or link (DocumentLaunch). A refused
        /// request shows why and ends without opening the window.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            DocumentLaunch launch;
            try { launch = DocumentLaunch.Parse(args); }
            catch (Exception ex) { FlowMessageDialog.Show(null, ex.Message, "Apertura non riuscita", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            MainForm form = new MainForm(launch.Path, launch.SafeMode);
            // The imported diagram is handed over after the form's own startup on Shown, which
            // would otherwise show the home page over it. It counts as unsaved work.
            if (launch.Imported != null) form.Shown += (_, _) => form.SetDocument(launch.Imported, null, true);
            Application.Run(form);
        }
    }
}
