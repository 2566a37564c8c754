/*
 * Builds a hand-laid-out home screen with a learning card, a creation card, rows for resuming or
 * opening work (including recent files), rows for exploring resources, and an offline note.
 * HomeScreen creates every child in its constructor and wires each one to a host-supplied
 * callback. SetState fills in progress, resume and recent-file data, and RefreshPalette recolours
 * everything from Ui's current theme. OnLayout positions all children in DPI-scaled pixels, using
 * HomeActionRow.MeasureHeight for row heights, and then resizes the panel to the content's height.
 * HomeCard and HomeActionRow paint themselves, reading Ui's colours at paint time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Drasaza {
/// <summary>
/// Children are placed only by OnLayout, never by docking or anchoring, and the panel sets its own
/// Height to the bottom of the laid-out content.
/// </summary>
internal sealed class HomeScreen : Panel {
    private readonly Label heading = Ui.Label("Cosa vuoi fare?", 27F, bold: true);
    private readonly Label intro = Ui.Label("Impara con una guida o crea un progetto tuo.", 11F, Ui.Muted);
    internal readonly FlowButton LearnButton;
    internal readonly FlowButton NewButton;
    internal readonly FlowButton AppearanceButton;
    private readonly HomeCard learn = new HomeCard(true);
    private readonly HomeCard create = new HomeCard(false);
    private readonly Label learnCategory = Ui.Label("IMPARA", 9F, bold: true);
    private readonly Label createCategory = Ui.Label("CREA", 9F, bold: true);
    private readonly Label learnTitle = Ui.Label("Impara passo passo", 20F, bold: true);
    private readonly Label createTitle = Ui.Label("Il tuo foglio libero", 20F, bold: true);
    private readonly Label learnBody = Ui.Label("Costruisci i tuoi primi flowchart con spiegazioni e controlli a ogni passo.", 10.5F, Ui.Muted);
    private readonly Label createBody = Ui.Label("Aggiungi blocchi, collegali e prova il risultato. Decidi tu cosa costruire.", 10.5F, Ui.Muted);
    /// <summary>
    /// Left empty until SetState supplies the completed-lesson count.
    /// </summary>
    private readonly Label progress = Ui.Label("", 10F, bold: true);
    internal readonly HomeActionRow LessonResume;
    internal readonly HomeActionRow DocumentResume;
    internal readonly HomeActionRow OpenProject;
    internal readonly HomeActionRow Workshop;
    internal readonly HomeActionRow Glossary;
    internal readonly HomeActionRow Advanced;
    private readonly Action<string> openRecent;
    /// <summary>
    /// Starts empty so OnLayout and SetState can loop over it before any recent paths arrive.
    /// </summary>
    private HomeActionRow[] recent = new HomeActionRow[0];
    private readonly Label workHeading = Ui.Label("I tuoi lavori", 16F, bold: true);
    private readonly Label exploreHeading = Ui.Label("Esplora e consulta", 16F, bold: true);
    private readonly Label offline = Ui.Label("Funziona offline · Salva i progetti sul computer o esportali per portarli con te.", 9F, Ui.Muted);
    /// <summary>
    /// Set by each OnLayout pass: true when the client width is at least S(820), which puts the
    /// cards and resource lists side by side.
    /// </summary>
    internal bool Columns { get; private set; }
    /// <summary>
    /// Moving children and setting Height inside OnLayout can raise layout again; while this is
    /// true, those nested passes return at once.
    /// </summary>
    private bool arranging;
    /// <summary>
    /// DPI factor from the latest layout pass. It stays 1 until the first pass, so S behaves as
    /// unscaled before then.
    /// </summary>
    private float scale = 1F;
    /// <summary>
    /// Each Action is bound to one button or row click. openRecent is kept because recent rows are
    /// only created later, in SetState.
    /// </summary>
    internal HomeScreen(Action learning, Action resumeLesson, Action newProject, Action resumeDocument,
        Action openProject, Action<string> openRecent, Action workshop, Action glossary, Action advanced, Action appearance) {
        this.openRecent = openRecent;
        BackColor = Ui.Paper; Tag = "paper"; TabStop = false;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        LearnButton = Ui.Button("Apri le lezioni", 280, learning, true); LearnButton.Primary = true;
        LearnButton.Font = Ui.Font(10.5F, FontStyle.Bold);
        NewButton = Ui.Button("Nuovo progetto", 280, newProject, true); NewButton.Font = Ui.Font(10.5F, FontStyle.Bold);
        AppearanceButton = Ui.Button("Aspetto", 146, appearance, false);
        AppearanceButton.AccessibleDescription = "Passa fra tema chiaro e scuro. La scelta viene ricordata.";
        // Hidden until SetState receives a non-blank lesson title.
        LessonResume = Row("Riprendi la lezione", "", false, resumeLesson); LessonResume.Visible = false;
        DocumentResume = Row("Riprendi il foglio aperto", "", true, resumeDocument);
        OpenProject = Row("Apri un progetto", "Scegli un file .drasaza o .flow dal computer.", true, openProject);
        Workshop = Row("Laboratorio guidato", "Sperimenta con blocchi già scritti e scopri come funzionano.", false, workshop);
        Glossary = Row("Blocchi e simboli", "Cerca il significato di una parola o di un simbolo.", false, glossary);
        Advanced = Row("Approfondimenti", "Ritrova le lezioni e i quiz del percorso precedente.", false, advanced);
        // Only these controls are direct children. The card contents below are added to the cards,
        // so their bounds and tab order are relative to their card.
        foreach (Control child in new Control[] { heading, intro, AppearanceButton, learn, create, workHeading,
            exploreHeading, DocumentResume, OpenProject, Workshop, Glossary, Advanced, offline }) Controls.Add(child);
        foreach (Control child in new Control[] { learnCategory, learnTitle, learnBody, progress, LearnButton, LessonResume }) learn.Controls.Add(child);
        foreach (Control child in new Control[] { createCategory, createTitle, createBody, NewButton }) create.Controls.Add(child);
        learn.AccessibleName = "Impara passo passo"; create.AccessibleName = "Il tuo foglio libero";
        // Card tab indexes order the cards among the panel's children, while the button indexes
        // order controls inside each card; AppearanceButton comes last although it sits at the top
        // right.
        learn.TabIndex = 1; create.TabIndex = 2;
        LearnButton.TabIndex = 0; LessonResume.TabIndex = 1; NewButton.TabIndex = 2; DocumentResume.TabIndex = 3;
        OpenProject.TabIndex = 4; Workshop.TabIndex = 5; Glossary.TabIndex = 6; Advanced.TabIndex = 7; AppearanceButton.TabIndex = 8;
        RefreshPalette();
    }
    /// <summary>
    /// The green flag selects the accent-bar colour; the click is forwarded without arguments.
    /// </summary>
    private static HomeActionRow Row(string title, string detail, bool green, Action click) {
        HomeActionRow row = new HomeActionRow { Text = title, Detail = detail, Green = green };
        row.Click += delegate { click(); };
        return row;
    }
    /// <summary>
    /// Example: completed 0 gives "24 lezioni · Si parte da zero", 5 gives "5 di 24 lezioni
    /// completate"; blocks 1 gives "1 blocco", 2 gives "2 blocchi". recentPaths must be non-null,
    /// since Array.ConvertAll throws on null.
    /// </summary>
    internal void SetState(int completed, string resumeLessonTitle, string documentTitle, int blocks, bool unsaved, string[] recentPaths) {
        progress.Text = completed == 0 ? "24 lezioni · Si parte da zero" : completed + " di 24 lezioni completate";
        LessonResume.Visible = !string.IsNullOrWhiteSpace(resumeLessonTitle);
        LessonResume.Detail = resumeLessonTitle ?? "";
        DocumentResume.Detail = documentTitle + " · " + blocks + (blocks == 1 ? " blocco" : " blocchi") + (unsaved ? " · modifiche da salvare" : "");
        // Each recent project becomes a row under "I tuoi lavori", after Apri un progetto in
        // reading and tab order; a click hands its path to the open-recent callback.
        // Each Remove lays the rows out again, so none is disposed until all are removed.
        foreach (HomeActionRow row in recent) Controls.Remove(row);
        foreach (HomeActionRow row in recent) row.Dispose();
        // Each row shows the file name as its title and the folder as its detail; the lambda
        // captures its own path.
        recent = Array.ConvertAll(recentPaths, path => Row(System.IO.Path.GetFileName(path), System.IO.Path.GetDirectoryName(path), true, () => openRecent(path)));
        foreach (HomeActionRow row in recent) { row.TabIndex = 4; Controls.Add(row); }
        // The layout pass places the new rows and recomputes the panel Height; Invalidate(true)
        // also repaints the children.
        PerformLayout(); Invalidate(true);
    }
    /// <summary>
    /// Call after the theme changes. In light mode fixed colours replace some Ui colours, and the
    /// cards and rows pick up new colours through the final Invalidate because they read Ui when
    /// painting.
    /// </summary>
    internal void RefreshPalette() {
        BackColor = Ui.Paper; learn.BackColor = Ui.Tint; create.BackColor = Ui.Surface;
        LearnButton.Accent = Ui.IsDark ? Ui.Blue : Color.FromArgb(47, 101, 216);
        NewButton.Accent = Ui.IsDark ? Ui.Green : Color.FromArgb(25, 121, 83);
        foreach (Label label in new Label[] { heading, learnTitle, createTitle, workHeading, exploreHeading }) label.ForeColor = Ui.Ink;
        foreach (Label label in new Label[] { intro, learnBody, createBody, offline }) label.ForeColor = Ui.IsDark ? Ui.Muted : Color.FromArgb(98, 100, 109);
        foreach (Label label in new Label[] { learnCategory, progress }) label.ForeColor = Ui.IsDark ? Ui.Blue : Color.FromArgb(34, 89, 196);
        createCategory.ForeColor = Ui.IsDark ? Ui.Green : Color.FromArgb(25, 121, 83);
        // The caption, glyph and accessible name describe the theme the button switches to, not
        // the current one.
        AppearanceButton.Text = Ui.IsDark ? "Tema chiaro" : "Tema scuro";
        AppearanceButton.Glyph = Ui.IsDark ? ButtonGlyph.Sun : ButtonGlyph.Moon;
        AppearanceButton.AccessibleName = "Attiva il " + AppearanceButton.Text.ToLowerInvariant();
        Invalidate(true);
    }
    /// <summary>
    /// Example: at scale 1.5, S(20) is 30 and S(3) is 5 after rounding 4.5 to even... actually
    /// Math.Round(4.5) gives 4 under banker's rounding.
    /// </summary>
    private int S(float value) { return (int)Math.Round(value * scale); }
    /// <summary>
    /// Measures the label's word-wrapped height at the given width, adds S(3), never goes below
    /// S(18), and returns the bottom edge so calls can be chained down the page. The width is
    /// clamped to 1 for measuring.
    /// </summary>
    private int LabelAt(Label label, int x, int y, int width) {
        int height = TextRenderer.MeasureText(label.Text, label.Font, new Size(Math.Max(1, width), Int32.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + S(3);
        label.SetBounds(x, y, width, Math.Max(S(18), height)); return label.Bottom;
    }
    /// <summary>
    /// Lays out one card's children in card-relative coordinates and returns the card height that
    /// fits them, including S(22) bottom padding; the caller must size the card afterwards.
    /// </summary>
    private int LayoutCard(HomeCard card, bool learning, int width) {
        int inset = S(22); int inner = width - inset * 2; int y = S(20);
        // The category label is S(36) narrower than the other text so it stays clear of the icon
        // HomeCard paints near the top-right corner.
        y = LabelAt(learning ? learnCategory : createCategory, inset, y, inner - S(36)) + S(12);
        y = LabelAt(learning ? learnTitle : createTitle, inset, y, inner) + S(10);
        y = LabelAt(learning ? learnBody : createBody, inset, y, inner) + S(14);
        // Only the learning card shows the progress line.
        if (learning) y = LabelAt(progress, inset, y, inner) + S(13);
        FlowButton button = learning ? LearnButton : NewButton; button.SetBounds(inset, y, inner, S(48)); y = button.Bottom;
        // The resume row takes space only when SetState has made it visible, adding an S(12) gap
        // plus its measured height.
        if (learning && LessonResume.Visible) { y += S(12); int h = LessonResume.MeasureHeight(inner); LessonResume.SetBounds(inset, y, inner, h); y += h; }
        return y + S(22);
    }
    /// <summary>
    /// Returns the y for the next row, S(10) below this one.
    /// </summary>
    private int RowAt(HomeActionRow row, int x, int y, int width) {
        int height = row.MeasureHeight(width); row.SetBounds(x, y, width, height); return row.Bottom + S(10);
    }
    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // Skips passes on a very narrow panel and any pass that arrives before the constructor has
        // created the buttons.
        if (arranging || Width < 150 || LearnButton == null) return;
        arranging = true;
        try {
            // The scale is refreshed on every pass, so moving to a monitor with a different DPI
            // re-scales every S value.
            scale = NativeTheme.DpiScale(this); int width = ClientSize.Width; int gap = S(20); int y = S(3);
            // The theme button is pinned to the top-right corner; the heading wraps within the
            // space to its left, but is given at least S(200).
            AppearanceButton.SetBounds(width - S(150), y, S(150), S(38));
            y = LabelAt(heading, 0, y, Math.Max(S(200), AppearanceButton.Left - S(20))) + S(6);
            y = LabelAt(intro, 0, y, width) + S(20);
            // Example at scale 1: width 1000 gives two columns with cardWidth (1000 - 20) / 2 =
            // 490; width 700 stacks the cards at full width 700.
            Columns = width >= S(820);
            int cardWidth = Columns ? (width - gap) / 2 : width;
            // Card contents are laid out first because the card heights come from them.
            int learningHeight = LayoutCard(learn, true, cardWidth);
            int createHeight = LayoutCard(create, false, cardWidth);
            learn.SetBounds(0, y, cardWidth, learningHeight);
            // In columns the create card sits beside the learning card at the same y; otherwise it
            // goes below it, S(20) lower.
            create.SetBounds(Columns ? cardWidth + gap : 0, Columns ? y : learn.Bottom + gap, cardWidth, createHeight);
            y = Math.Max(learn.Bottom, create.Bottom) + S(26);
            // The resource lists follow the same grid: work rows go under the learning card,
            // explore rows under the create card, or everything stacks at full width.
            int resourceWidth = Columns ? cardWidth : width;
            int resourceX = Columns ? cardWidth + gap : 0;
            int left = LabelAt(workHeading, 0, y, resourceWidth) + S(10);
            left = RowAt(DocumentResume, 0, left, resourceWidth);
            left = RowAt(OpenProject, 0, left, resourceWidth);
            foreach (HomeActionRow row in recent) left = RowAt(row, 0, left, resourceWidth);
            // When stacked, the explore heading starts S(16) below the last work or recent row.
            int right = LabelAt(exploreHeading, resourceX, Columns ? y : left + S(16), resourceWidth) + S(10);
            right = RowAt(Workshop, resourceX, right, resourceWidth);
            right = RowAt(Glossary, resourceX, right, resourceWidth);
            right = RowAt(Advanced, resourceX, right, resourceWidth);
            y = Math.Max(left, right) + S(12);
            y = LabelAt(offline, 0, y, width) + S(20);
            // Height is assigned only when it changes. The layout this triggers is ignored while
            // arranging is true.
            if (Height != y) Height = y;
        } finally { arranging = false; }
    }
}
/// <summary>
/// Panel that paints its own rounded background and icon; the learning flag chooses the fill, the
/// border and the icon.
/// </summary>
internal sealed class HomeCard : Panel {
    private readonly bool learning;
    internal HomeCard(bool learning) {
        this.learning = learning; Tag = learning ? "tint" : "surface";
        AccessibleRole = AccessibleRole.Grouping;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnPaintBackground(PaintEventArgs e) {
        // Clearing to the parent's colour makes the area outside the rounded corners blend with
        // the screen behind.
        e.Graphics.Clear(Parent == null ? Ui.Paper : Parent.BackColor);
        if (Width < 3 || Height < 3) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Example: at 144 DPI p is 1.5, so the corner radius becomes 30 pixels.
        float p = e.Graphics.DpiX / 96F;
        // The half-pixel inset keeps the one-pixel outline inside the control.
        using (GraphicsPath path = Ui.Rounded(new RectangleF(.5F, .5F, Width - 1, Height - 1), 20 * p))
        using (SolidBrush fill = new SolidBrush(learning ? Ui.Tint : Ui.Surface))
        using (Pen line = new Pen(learning ? Ui.Tint : Ui.Line)) { e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(line, path); }
        // The icon's points are in 96-DPI units. They are moved near the top-right corner and then
        // scaled by p; Save and Restore undo that transform.
        GraphicsState state = e.Graphics.Save(); e.Graphics.TranslateTransform(Width - 52 * p, 18 * p); e.Graphics.ScaleTransform(p, p);
        using (Pen pen = new Pen(learning ? (Ui.IsDark ? Ui.Blue : Color.FromArgb(34, 89, 196)) : Ui.Green, 1.8F) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            if (learning) e.Graphics.DrawLines(pen, new[] { new PointF(13, 6), new PointF(4, 3), new PointF(1, 4), new PointF(1, 23), new PointF(4, 22), new PointF(13, 25), new PointF(22, 22), new PointF(25, 23), new PointF(25, 4), new PointF(22, 3), new PointF(13, 6), new PointF(13, 25) });
            else { e.Graphics.DrawLines(pen, new[] { new PointF(3, 24), new PointF(9, 22), new PointF(24, 7), new PointF(19, 2), new PointF(4, 17), new PointF(3, 24) }); e.Graphics.DrawLine(pen, 16, 5, 21, 10); }
        }
        e.Graphics.Restore(state);
    }
}
/// <summary>
/// Button that draws everything itself: title, detail, accent bar, chevron and focus border.
/// Mnemonics are off and text uses NoPrefix, so an '&amp;' in a file name is shown literally.
/// </summary>
internal sealed class HomeActionRow : Button {
    internal bool Green;
    private bool hover;
    private string detail = "";
    private readonly Font titleFont = Ui.Font(10.5F, FontStyle.Bold), detailFont = Ui.Font(9.5F, FontStyle.Regular);
    /// <summary>
    /// Null becomes an empty string, and the same text is exposed as the accessible description.
    /// </summary>
    internal string Detail { get { return detail; } set { detail = value ?? ""; AccessibleDescription = detail; Invalidate(); } }
    internal HomeActionRow() {
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand; UseMnemonic = false;
        AccessibleRole = AccessibleRole.PushButton; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    /// <summary>
    /// Reserves 52 DPI-scaled pixels for the accent bar and chevron. The height is the title plus
    /// detail heights plus 30 scaled pixels, but never less than 76. Example at p = 1: a 19-pixel
    /// title and 16-pixel detail give 65, so 76 is returned.
    /// </summary>
    internal int MeasureHeight(int width) {
        float p = NativeTheme.DpiScale(this); int side = (int)Math.Round(52 * p); int inner = Math.Max(30, width - side);
        return Math.Max((int)Math.Round(76 * p), TextRenderer.MeasureText(Text, titleFont, new Size(inner, Int32.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height
            + TextRenderer.MeasureText(Detail, detailFont, new Size(inner, Int32.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + (int)Math.Round(30 * p));
    }
    /// <summary>
    /// Hover only changes the fill colour, so a repaint is enough.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// The title is measured first so the detail can start 5 scaled pixels below however many lines
    /// the title wraps to.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(Parent == null ? Ui.Paper : Parent.BackColor);
        if (Width < 4 || Height < 4) return;
        float p = e.Graphics.DpiX / 96F; e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Ui.Rounded(new RectangleF(.5F, .5F, Width - 1, Height - 1), 13 * p))
        using (SolidBrush fill = new SolidBrush(hover ? Ui.Hover : Ui.Raised))
        using (Pen line = new Pen(Focused && ShowFocusCues ? Ui.Blue : Ui.Line, Focused && ShowFocusCues ? 2F : 1F)) { e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(line, path); }
        // The text column starts at 22 scaled pixels and ends 51 short of the right edge, close to
        // the width MeasureHeight reserves.
        int pad = (int)(22 * p), textWidth = Width - (int)(51 * p), first = (int)(14 * p);
        Size titleSize = TextRenderer.MeasureText(Text, titleFont, new Size(textWidth, Int32.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        TextRenderer.DrawText(e.Graphics, Text, titleFont, new Rectangle(pad, first, textWidth, titleSize.Height), Ui.Ink, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        TextRenderer.DrawText(e.Graphics, Detail, detailFont, new Rectangle(pad, first + titleSize.Height + (int)(5 * p), textWidth, Height - first - titleSize.Height - (int)(12 * p)), Ui.IsDark ? Ui.Muted : Color.FromArgb(98, 100, 109), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        // The accent bar runs down the left side, 17 scaled pixels from the top and bottom; Green
        // selects its colour.
        using (Pen accent = new Pen(Green ? Ui.Green : (Ui.IsDark ? Ui.Blue : Color.FromArgb(34, 89, 196)), 3F * p)) e.Graphics.DrawLine(accent, 10 * p, 17 * p, 10 * p, Height - 17 * p);
        // The chevron is centred vertically, 17 scaled pixels from the right edge.
        using (Pen chevron = new Pen(Ui.Muted, 1.7F * p)) { float x = Width - 17 * p, y = Height / 2F; e.Graphics.DrawLines(chevron, new[] { new PointF(x - 3 * p, y - 5 * p), new PointF(x + 2 * p, y), new PointF(x - 3 * p, y + 5 * p) }); }
    }
    /// <summary>
    /// Each row owns its two fonts, which is why SetState disposes the rows it replaces.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { titleFont.Dispose(); detailFont.Dispose(); } base.Dispose(disposing); }
}
}
