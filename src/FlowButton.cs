/*
 * Three owner-drawn WinForms controls. FlowButton paints a rounded, themed button showing a tinted
 * image, centered text, or a vector glyph beside its text. BlockButton paints a fixed-size card
 * for one node kind, with the kind's shape, a title and a description. BrandMark hands its whole
 * surface to BrandArtwork. Mouse overrides set MotionValue targets, and each OnPaint reads their
 * current values, so fill color and inset follow the animation. PreserveOriginalStyle switches
 * FlowButton to a fixed-color path that uses only the plain hover flag.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Drasaza
{
internal sealed class FlowButton : Button
{
  /// <summary>
  /// Only PaintOriginal reads this flag; OnPaint declares a local of the same name that holds the
  /// animated hover value instead.
  /// </summary>
  bool hover;
  /// <summary>
  /// Both motions rest at 0 and go to 1 for full hover or full press.
  /// </summary>
  readonly MotionValue hoverMotion;
  readonly MotionValue pressMotion;
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  internal bool Primary { get; set; }

  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  internal Color? Accent { get; set; }

  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  internal ButtonGlyph Glyph { get; set; }
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  internal bool PreserveOriginalStyle { get; set; }

  public FlowButton()
  {
    hoverMotion = new MotionValue(this, 0F);
    pressMotion = new MotionValue(this, 0F);
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    Font = Ui.Font(9.2F, FontStyle.Bold);
    Cursor = Cursors.Hand;
    FlatStyle = FlatStyle.Flat;
    FlatAppearance.BorderSize = 0;
    TabStop = true;
    Margin = new Padding(0, 0, 8, 0);
    BackColor = Color.Transparent;
  }

  protected override void OnMouseEnter(EventArgs e) { hover = true; hoverMotion.Set(1F, 260); Invalidate(); base.OnMouseEnter(e); }
  /// <summary>
  /// Leaving also releases the press, so dragging off a held button does not leave it drawn inset.
  /// </summary>
  protected override void OnMouseLeave(EventArgs e) { hover = false; hoverMotion.Set(0F, 260); pressMotion.Set(0F, 90); Invalidate(); base.OnMouseLeave(e); }
  /// <summary>
  /// Only the left button starts the press animation, while OnMouseUp releases it for any button.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) pressMotion.Set(1F, 65); Invalidate(); base.OnMouseDown(e); }
  protected override void OnMouseUp(MouseEventArgs e) { pressMotion.Set(0F, 110); Invalidate(); base.OnMouseUp(e); }

  protected override void OnPaint(PaintEventArgs e)
  {
    // BackColor is Transparent, so the parent's color is cleared in first and shows in the corners
    // outside the rounded shape.
    e.Graphics.Clear(Parent != null ? Parent.BackColor : Ui.Paper);
    // Below 6 pixels the inset rectangles would get too small or negative, so nothing more is
    // drawn.
    if (Width < 6 || Height < 6) return;
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    if (PreserveOriginalStyle)
    {
      PaintOriginal(e);
      return;
    }
    Color accent = Ui.ThemedColor(Accent ?? Ui.Blue);
    float hover = hoverMotion.Value;
    float press = pressMotion.Value;
    // The stronger of hover and press drives the blend; for example, hover 0.5 with press 0.8
    // blends 80% toward Ui.Hover.
    Color background = Primary ? accent : UiMotion.Blend(Ui.Raised, Ui.Hover, Math.Max(hover, press));
    Color text = Primary ? (Ui.IsDark ? Color.FromArgb(15, 22, 32) : Color.White) : Ui.ThemedColor(Accent ?? Ui.Ink);
    if (!Enabled)
    {
      background = Ui.IsDark ? Ui.Surface : Color.FromArgb(247, 247, 249);
      text = Ui.IsDark ? Color.FromArgb(100, 100, 112) : Color.FromArgb(174, 174, 181);
    }
    else if (Primary) background = UiMotion.Blend(accent, ControlPaint.Dark(accent, 0.15F), Math.Max(hover * 0.38F, press));
    // Press shrinks the shape on every side; at press 1 the rectangle starts at (2,2) and is 2
    // pixels narrower and shorter than at rest.
    using (GraphicsPath path = Ui.Rounded(new RectangleF(1F + press, 1F + press, Width - 3 - press * 2F, Height - 3 - press * 2F), 9))
    using (SolidBrush fill = new SolidBrush(background))
    using (Pen border = new Pen(Primary ? background : Ui.Line))
    {
      e.Graphics.FillPath(fill, path);
      e.Graphics.DrawPath(border, path);
    }
    if (Image != null)
    {
      // The icon is 22 pixels at 96 DPI, scaled with the screen, but capped at Height - 12; at 144
      // DPI it wants 33, so a 40-pixel-tall button gets 28.
      float icon = Math.Min(Height - 12, 22F * e.Graphics.DpiX / 96F);
      RectangleF iconRect = new RectangleF((Width - icon) / 2F, (Height - icon) / 2F, icon, icon);
      using (ImageAttributes attributes = new ImageAttributes())
      {
        // The matrix zeroes the source RGB, scales the source alpha by the text alpha and adds the
        // text RGB, so each pixel becomes the text color while keeping the image's alpha shape.
        ColorMatrix matrix = new ColorMatrix(new[] { new[] { 0F, 0F, 0F, 0F, 0F }, new[] { 0F, 0F, 0F, 0F, 0F }, new[] { 0F, 0F, 0F, 0F, 0F }, new[] { 0F, 0F, 0F, text.A / 255F, 0F }, new[] { text.R / 255F, text.G / 255F, text.B / 255F, 0F, 1F } });
        attributes.SetColorMatrix(matrix);
        e.Graphics.DrawImage(Image, Rectangle.Round(iconRect), 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel, attributes);
      }
    }
    else if (Glyph == ButtonGlyph.None) TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(5, 2, Width - 10, Height - 4), text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | (UseMnemonic ? 0 : TextFormatFlags.NoPrefix));
    else
    {
      // Empty text gives width 0, so only the glyph is drawn. Otherwise the measured width is
      // capped at Width - 31 so the glyph, gap and text still fit.
      int textWidth = string.IsNullOrEmpty(Text) ? 0 : Math.Min(Width - 31, TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding | (UseMnemonic ? 0 : TextFormatFlags.NoPrefix)).Width);
      // Glyph width 15 plus a 7-pixel gap before any text. For example, 60-pixel text gives 82,
      // and on a 120-wide button the content starts at x=19 with the text at 41.
      int contentWidth = 15 + (textWidth > 0 ? 7 + textWidth : 0);
      int contentX = (Width - contentWidth) / 2;
      DrawGlyph(e.Graphics, Glyph, new RectangleF(contentX, (Height - 15) / 2F, 15, 15), text);
      if (textWidth > 0) TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(contentX + 22, 1, textWidth + 1, Height - 3), text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | (UseMnemonic ? 0 : TextFormatFlags.NoPrefix));
    }
    // On a Primary button the ring uses Ink or White rather than blue, so it contrasts with the
    // accent fill.
    if (Focused && ShowFocusCues)
      using (GraphicsPath focus = Ui.Rounded(new RectangleF(3, 3, Width - 7, Height - 7), 7))
      using (Pen ring = new Pen(Primary ? (Ui.IsDark ? Ui.Ink : Color.White) : Ui.Blue, 1.4F))
        e.Graphics.DrawPath(ring, focus);
  }

  /// <summary>
  /// Uses fixed colors with no motion and no press inset, and draws only Text; Image and Glyph are
  /// ignored here.
  /// </summary>
  void PaintOriginal(PaintEventArgs e)
  {
    Color accent = Accent ?? Color.FromArgb(65, 99, 235);
    Color background = Primary ? accent : hover ? Color.FromArgb(237, 242, 252) : Color.White;
    Color text = Primary ? Color.White : (Accent ?? Color.FromArgb(28, 42, 61));
    if (!Enabled) { background = Color.FromArgb(243, 245, 249); text = Color.FromArgb(166, 177, 192); }
    else if (hover && Primary) background = ControlPaint.Dark(accent, 0.07F);
    using (GraphicsPath path = Ui.Rounded(new RectangleF(1, 1, Width - 3, Height - 3), 7))
    using (SolidBrush fill = new SolidBrush(background))
    using (Pen border = new Pen(Primary ? background : Color.FromArgb(227, 233, 241)))
    { e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(border, path); }
    TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(5, 2, Width - 10, Height - 4), text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    if (Focused && ShowFocusCues) using (GraphicsPath focus = Ui.Rounded(new RectangleF(4, 4, Width - 9, Height - 9), 8)) using (Pen ring = new Pen(Ui.Blue, 1.4F)) e.Graphics.DrawPath(ring, focus);
  }

  /// <summary>
  /// Glyphs are drawn on a 16-unit grid that the transform maps into r. Save and Restore keep the
  /// caller's transform intact for the text drawn after the glyph.
  /// </summary>
  static void DrawGlyph(Graphics g, ButtonGlyph glyph, RectangleF r, Color color)
  {
    GraphicsState state = g.Save();
    g.TranslateTransform(r.X, r.Y); g.ScaleTransform(r.Width / 16F, r.Height / 16F);
    using (Pen pen = new Pen(color, 1.8F) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
    using (SolidBrush fill = new SolidBrush(color))
    {
      if (glyph == ButtonGlyph.Check) g.DrawLines(pen, new[] { new PointF(2, 8), new PointF(6, 12), new PointF(14, 3) });
      else if (glyph == ButtonGlyph.Play) g.FillPolygon(fill, new[] { new PointF(4, 2), new PointF(14, 8), new PointF(4, 14) });
      else if (glyph == ButtonGlyph.Step) { g.FillPolygon(fill, new[] { new PointF(2, 3), new PointF(10, 8), new PointF(2, 13) }); g.DrawLine(pen, 13, 3, 13, 13); }
      else if (glyph == ButtonGlyph.Pause) { g.FillRectangle(fill, 3, 3, 3, 10); g.FillRectangle(fill, 10, 3, 3, 10); }
      else if (glyph == ButtonGlyph.Export) { g.DrawLines(pen, new[] { new PointF(3, 10), new PointF(3, 14), new PointF(13, 14), new PointF(13, 10) }); g.DrawLine(pen, 8, 10, 8, 1); g.DrawLines(pen, new[] { new PointF(4, 5), new PointF(8, 1), new PointF(12, 5) }); }
      else if (glyph == ButtonGlyph.Sun) { g.DrawEllipse(pen, 5, 5, 6, 6); for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLine(pen, 8F + (float)Math.Cos(a) * 6, 8F + (float)Math.Sin(a) * 6, 8F + (float)Math.Cos(a) * 7.5F, 8F + (float)Math.Sin(a) * 7.5F); } }
      else if (glyph == ButtonGlyph.Moon) { using (GraphicsPath outer = new GraphicsPath()) using (GraphicsPath cut = new GraphicsPath()) { outer.AddEllipse(2, 1, 12, 13); cut.AddEllipse(7, -1, 11, 12); using (Region region = new Region(outer)) { region.Exclude(cut); g.FillRegion(fill, region); } } }
      else
      {
        // Every glyph not matched above draws this curved arrow. For Redo, the grid is first
        // shifted 16 units and flipped in x, so the same arc and hook face the other way.
        if (glyph == ButtonGlyph.Redo) { g.TranslateTransform(16, 0); g.ScaleTransform(-1, 1); }
        g.DrawArc(pen, 3, 5, 11, 9, 205, 235);
        g.DrawLines(pen, new[] { new PointF(3, 2), new PointF(3, 7), new PointF(8, 7) });
      }
    }
    g.Restore(state);
  }
}

internal sealed class BlockButton : Button
{
  /// <summary>
  /// Exposed so callers can tell which node kind the card stands for.
  /// </summary>
  internal readonly NodeKind Kind;
  readonly string description;
  readonly MotionValue hoverMotion;
  public BlockButton(NodeKind kind, string desc)
  {
    hoverMotion = new MotionValue(this, 0F);
    Kind = kind; description = desc;
    // Fixed card size; the paint offsets below assume it.
    Height = 63; Width = 168;
    FlatStyle = FlatStyle.Flat;
    FlatAppearance.BorderSize = 0;
    Cursor = Cursors.Hand;
    // When input and output are not separate instructions, the Input card stands for both.
    Text = kind == NodeKind.Input && !IoInstruction.Separate ? "Input / Output" : Ui.KindName(kind);
    AccessibleName = Text;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  }
  protected override void OnMouseEnter(EventArgs e) { hoverMotion.Set(1F, 260); Invalidate(); base.OnMouseEnter(e); }
  protected override void OnMouseLeave(EventArgs e) { hoverMotion.Set(0F, 260); Invalidate(); base.OnMouseLeave(e); }
  protected override void OnPaint(PaintEventArgs e)
  {
    e.Graphics.Clear(Parent != null ? Parent.BackColor : Ui.Paper);
    if (Width < 6 || Height < 6) return;
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    using (GraphicsPath p = Ui.Rounded(new RectangleF(1, 1, Width - 3, Height - 4), 12))
    using (SolidBrush fill = new SolidBrush(UiMotion.Blend(Ui.Raised, Ui.Hover, hoverMotion.Value)))
    using (Pen border = new Pen(UiMotion.Blend(Ui.Line, Ui.Blue, hoverMotion.Value))) { e.Graphics.FillPath(fill, p); e.Graphics.DrawPath(border, p); }
    // The kind's shape preview sits in a 27x20 box on the left; both text lines start at x=51,
    // clear of it.
    Ui.Shape(e.Graphics, Kind, new RectangleF(13, 21, 27, 20), Ui.KindColor(Kind));
    // Both fonts are created and disposed on each paint.
    using (Font title = Ui.Font(10, FontStyle.Bold)) TextRenderer.DrawText(e.Graphics, Text, title, new Rectangle(51, 11, Width - 58, 23), Ui.Ink, TextFormatFlags.Default);
    using (Font detail = Ui.Font(8.1F, FontStyle.Regular)) TextRenderer.DrawText(e.Graphics, description, detail, new Rectangle(51, 35, Width - 54, 20), Ui.Muted, TextFormatFlags.EndEllipsis);
    if (Focused && ShowFocusCues) using (GraphicsPath focus = Ui.Rounded(new RectangleF(4, 4, Width - 9, Height - 9), 8)) using (Pen ring = new Pen(Ui.Blue, 1.4F)) e.Graphics.DrawPath(ring, focus);
  }
}

internal sealed class BrandMark : Control
{
  /// <summary>
  /// Double buffering avoids flicker, since the artwork redraws the whole client area each time.
  /// </summary>
  public BrandMark() { DoubleBuffered = true; Size = new Size(40, 40); }
  protected override void OnPaint(PaintEventArgs e)
  {
    BrandArtwork.Draw(e.Graphics, new RectangleF(0, 0, Width, Height), Ui.Blue);
  }
}
}
