using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Builds, lays out and shows the themed drop-down menus drawn by FlowMenuRenderer.
    /// </summary>
    internal static class FlowMenus
    {
        private static readonly ConditionalWeakTable<ToolStripDropDown, PopupMotion> motions = new ConditionalWeakTable<ToolStripDropDown, PopupMotion>();
        /// <summary>
        /// Items laid out here. Other items with AutoSize off were sized by their owner (the block
        /// picker's rows) and are left as they are.
        /// </summary>
        private static readonly ConditionalWeakTable<ToolStripItem, object> sized = new ConditionalWeakTable<ToolStripItem, object>();
        private static readonly Regex Gap = new Regex(" {3,}");

        /// <summary>
        /// Adds an item that runs action when chosen, unless owner has been closed meanwhile.
        /// </summary>
        internal static ToolStripMenuItem Command(ToolStripDropDown menu, Control owner, string text, Action action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Click += delegate { if (!owner.IsDisposed) action(); };
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Adds a check item starting at value; each click flips it and passes the new state.
        /// </summary>
        internal static ToolStripMenuItem Toggle(ToolStripDropDown menu, Control owner, string text, bool value, Action<bool> changed)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text) { Checked = value, CheckOnClick = true };
            item.Click += delegate { if (!owner.IsDisposed) changed(item.Checked); };
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Shows a menu built for one use at a screen point. It is disposed once it has closed.
        /// </summary>
        internal static void ShowTransient(ToolStripDropDown menu, Control owner, Point screen)
        {
            Apply(menu);
            menu.Closed += delegate
            {
                if (owner.IsHandleCreated && !owner.IsDisposed) owner.BeginInvoke((Action)menu.Dispose);
                else menu.Dispose();
            };
            menu.Show(owner, owner.PointToClient(screen));
        }

        /// <summary>
        /// Themes the menu and its submenus and sizes their plain items to what the renderer draws:
        /// a 44 px icon column, the caption, the badge and the submenu arrow, in rows 34 px high.
        /// </summary>
        internal static void Apply(ToolStripDropDown menu)
        {
            // The handle is read so the scale comes from the real window.
            IntPtr handle = menu.Handle;
            float scale = Scale(menu);
            if (!(menu.Renderer is FlowMenuRenderer)) menu.Renderer = new FlowMenuRenderer();
            menu.BackColor = Ui.Surface; menu.ForeColor = Ui.Ink;
            Motion(menu);
            int width = (int)(220 * scale);
            using (Font caption = Ui.Font(10F), small = Ui.Font(8.3F))
                foreach (ToolStripItem item in menu.Items)
                {
                    object mark;
                    ToolStripMenuItem entry = item as ToolStripMenuItem;
                    if (entry == null || (!entry.AutoSize && !sized.TryGetValue(entry, out mark))) continue;
                    string[] parts = TextParts(entry);
                    int need = (int)(44 * scale) + TextRenderer.MeasureText(parts[0], caption).Width + (int)((entry.HasDropDownItems ? 34 : 16) * scale)
                        + (parts[1].Length > 0 ? TextRenderer.MeasureText(parts[1], small).Width + (int)(24 * scale) : 0);
                    width = Math.Max(width, need);
                    if (entry.HasDropDownItems) Apply(entry.DropDown);
                }
            foreach (ToolStripItem item in menu.Items)
            {
                object mark;
                if (item is FlowMenuHeading) { item.Size = new Size(width, (int)(52 * scale)); continue; }
                if (item is ToolStripSeparator) { item.AutoSize = false; item.Size = new Size(width, (int)(9 * scale)); continue; }
                if (!(item is ToolStripMenuItem) || (!item.AutoSize && !sized.TryGetValue(item, out mark))) continue;
                item.AutoSize = false;
                item.Size = new Size(width, (int)(34 * scale));
                sized.GetValue(item, key => key);
            }
            menu.Invalidate();
        }

        /// <summary>
        /// The strip's DPI relative to 96; 1 until it has a window.
        /// </summary>
        internal static float Scale(ToolStrip strip) { return NativeTheme.DpiScale(strip); }

        /// <summary>
        /// The menu's entrance and hover animation, made on first use and kept for its lifetime.
        /// </summary>
        internal static PopupMotion Motion(ToolStripDropDown menu) { return motions.GetValue(menu, key => new PopupMotion(key)); }

        /// <summary>
        /// Splits "Copia     Ctrl+C" at the first run of three or more spaces into the caption and
        /// its badge ("" when there is none). Ampersands doubled against mnemonics are undoubled,
        /// since the renderer draws text as written.
        /// </summary>
        internal static string[] TextParts(ToolStripMenuItem item)
        {
            string[] parts = Gap.Split((item.Text ?? "").Replace("&&", "&"), 2);
            return new[] { parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : "" };
        }
    }
}
