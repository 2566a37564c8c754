using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Drasaza.Tests
{
    public class HomeTests
    {
        [Fact]
        public void HomeRebuildsSeveralRecentRowsAndANewProjectStartsClean()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("DRASAZA_DATA_DIR", folder);
            foreach (string name in new[] { "a", "b", "c" })
            {
                string path = Path.Combine(folder, name + ".drasaza");
                DiagramIO.Save(path, DiagramIO.CreateBlank());
                RecentProjects.Remember(path);
            }
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new MainForm(null, true))
                    {
                        form.Show();
                        // The second visit disposes the rows of the first; laying out one of them
                        // after its disposal threw.
                        form.ShowHome();
                        form.ShowHome();
                        var home = (HomeScreen)form.Controls.Find("HomeContent", true)[0];
                        Assert.Equal(3, home.Controls.OfType<HomeActionRow>().Count(r => r.Text.EndsWith(".drasaza")));
                        // A new project is not unsaved work until it is changed.
                        home.NewButton.PerformClick();
                        Assert.Equal("Senza titolo — Drasaza v1", form.Text);
                    }
                }
                catch (Exception ex) { failure = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception(failure.ToString());
        }
    }
}
