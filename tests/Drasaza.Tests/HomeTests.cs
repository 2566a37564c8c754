using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Drasaza.Tests.Windows;

namespace Drasaza.Tests
{
    public class HomeTests
    {
        [Fact]
        public void HomeRebuildsSeveralRecentRowsAndANewProjectStartsClean()
        {
            string folder = DataFolder();
            foreach (string name in new[] { "a", "b", "c" })
            {
                string path = Path.Combine(folder, name + ".drasaza");
                DiagramIO.Save(path, DiagramIO.CreateBlank());
                RecentProjects.Remember(path);
            }
            OnWindowThread(() =>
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
            });
        }
    }
}
