using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Drasaza
{
	/// <summary>Registry of ready-made algorithm cases.</summary>
	public static class Examples
	{
		public static List<Diagram> All()
		{
			return new List<Diagram> { Sum(), Parity(), Countdown(), Maximum(), MissingBranch() };
		}

		public static Diagram Named(string name)
		{
			// The match ignores case. Every example is rebuilt on each call, so the caller always
			// receives a fresh Diagram it can modify. An unknown name throws ArgumentException.
			var found = All().FirstOrDefault(d => string.Equals(d.Title, name, StringComparison.OrdinalIgnoreCase));
			if (found == null) throw new ArgumentException("Esempio non trovato: " + name);
			return found;
		}

		/// <summary>Add a block horizontally centred on the supplied grid column.</summary>
		private static FlowNode Node(Diagram d, string id, NodeKind kind, string text, float x, float y, string prompt = "")
		{
			// Widths are per kind: 164 for Start and End, 232 for Decision, 212 for Process, and
			// 226 for everything else (Input and Output).
			float shapeWidth = kind == NodeKind.Start || kind == NodeKind.End ? 164 : kind == NodeKind.Decision ? 232 : kind == NodeKind.Process ? 212 : 226;
			// Centres each shape on a 232-wide column starting at x, so the centre is always x +
			// 116. For example, a Start block (164 wide) at x = 350 gets X = 350 + 116 - 82 = 384.
			// A Decision block (232 wide) at the same x gets X = 350, and both centres fall at
			// 466.
			var node = new FlowNode { Id = id, Kind = kind, Text = text, Prompt = prompt, X = x + 116 - shapeWidth / 2f, Y = y };
			d.Nodes.Add(node);
			return node;
		}

		private static void Edge(Diagram d, string from, string to, string branch = "next")
		{
			// The edge Id is built from its source, branch and target. Adding the same connection
			// twice therefore yields two edges with the same Id.
			d.Edges.Add(new FlowEdge { Id = from + "_" + branch + "_" + to, From = from, To = to, Branch = branch });
		}

		public static Diagram Sum()
		{
			var d = new Diagram { Title = "Somma di due numeri" };
			Node(d, "start", NodeKind.Start, "Inizio", 350, 45);
			Node(d, "input_a", NodeKind.Input, "a", 350, 175, "Inserisci il primo numero");
			Node(d, "input_b", NodeKind.Input, "b", 350, 305, "Inserisci il secondo numero");
			Node(d, "sum", NodeKind.Process, "somma = a + b", 350, 435);
			Node(d, "output", NodeKind.Output, "\"Somma: \" + somma", 350, 565);
			Node(d, "end", NodeKind.End, "Fine", 350, 695);
			Edge(d, "start", "input_a", "next"); Edge(d, "input_a", "input_b", "next");
			Edge(d, "input_b", "sum", "next"); Edge(d, "sum", "output", "next"); Edge(d, "output", "end", "next");
			return d;
		}

		public static Diagram Parity()
		{
			var d = new Diagram { Title = "Pari o dispari" };
			Node(d, "start", NodeKind.Start, "Inizio", 350, 45);
			Node(d, "input", NodeKind.Input, "numero", 350, 175, "Inserisci un numero intero");
			Node(d, "check", NodeKind.Decision, "numero % 2 = 0", 350, 325);
			Node(d, "even", NodeKind.Output, "\"Pari\"", 90, 495);
			Node(d, "odd", NodeKind.Output, "\"Dispari\"", 610, 495);
			Node(d, "end", NodeKind.End, "Fine", 350, 665);
			Edge(d, "start", "input", "next"); Edge(d, "input", "check", "next");
			Edge(d, "check", "even", "true"); Edge(d, "check", "odd", "false");
			Edge(d, "even", "end", "next"); Edge(d, "odd", "end", "next");
			return d;
		}

		public static Diagram Countdown()
		{
			var d = new Diagram { Title = "Conto alla rovescia" };
			Node(d, "start", NodeKind.Start, "Inizio", 350, 45);
			Node(d, "input", NodeKind.Input, "n", 350, 175, "Da quale numero intero vuoi partire?");
			Node(d, "check", NodeKind.Decision, "n > 0", 350, 325);
			Node(d, "count", NodeKind.Output, "n", 80, 485);
			Node(d, "decrement", NodeKind.Process, "n = n - 1", 80, 625);
			Node(d, "go", NodeKind.Output, "\"Via!\"", 610, 485);
			Node(d, "end", NodeKind.End, "Fine", 610, 625);
			Edge(d, "start", "input", "next"); Edge(d, "input", "check", "next");
			Edge(d, "check", "count", "true"); Edge(d, "check", "go", "false");
			// This edge goes back to the decision and forms the loop. The loop leaves through the
			// false branch once n is no longer positive.
			Edge(d, "count", "decrement", "next"); Edge(d, "decrement", "check", "next");
			Edge(d, "go", "end", "next");
			return d;
		}

		public static Diagram Maximum()
		{
			var d = new Diagram { Title = "Maggiore tra due numeri" };
			Node(d, "start", NodeKind.Start, "Inizio", 350, 45);
			Node(d, "input_a", NodeKind.Input, "a", 350, 175, "Inserisci il primo numero");
			Node(d, "input_b", NodeKind.Input, "b", 350, 305, "Inserisci il secondo numero");
			Node(d, "check", NodeKind.Decision, "a >= b", 350, 455);
			Node(d, "a_greater", NodeKind.Output, "\"Maggiore: \" + a", 90, 625);
			Node(d, "b_greater", NodeKind.Output, "\"Maggiore: \" + b", 610, 625);
			Node(d, "end", NodeKind.End, "Fine", 350, 795);
			Edge(d, "start", "input_a", "next"); Edge(d, "input_a", "input_b", "next");
			Edge(d, "input_b", "check", "next");
			Edge(d, "check", "a_greater", "true"); Edge(d, "check", "b_greater", "false");
			Edge(d, "a_greater", "end", "next"); Edge(d, "b_greater", "end", "next");
			return d;
		}

		/// <summary>Example with an intentionally removed branch for an exercise.</summary>
		public static Diagram MissingBranch()
		{
			var d = new Diagram { Title = "Esercizio: trova l'errore" };
			Node(d, "start", NodeKind.Start, "Inizio", 350, 45);
			Node(d, "input", NodeKind.Input, "eta", 350, 175, "Quanti anni hai?");
			Node(d, "check", NodeKind.Decision, "eta >= 18", 350, 325);
			Node(d, "adult", NodeKind.Output, "\"Maggiorenne\"", 90, 495);
			Node(d, "minor", NodeKind.Output, "\"Minorenne\"", 610, 495);
			Node(d, "end", NodeKind.End, "Fine", 350, 665);
			Edge(d, "start", "input", "next"); Edge(d, "input", "check", "next");
			// Without the check/false edge, the "minor" node has no incoming edge and can never be
			// reached. The learner's task is to find and add that branch.
			Edge(d, "check", "adult", "true");
			// Missing on purpose: check/false.
			Edge(d, "adult", "end", "next");
			Edge(d, "minor", "end", "next");
			return d;
		}
	}

	public sealed class StatusEventArgs : EventArgs
	{
		public string Message { get; private set; }
		/// <summary>
		/// A null message is stored as an empty string, so handlers never receive null.
		/// </summary>
		public StatusEventArgs(string message) { Message = message ?? string.Empty; }
	}

	sealed class BlockPicker : FlowContextMenu
	{
		private readonly PickerHeader _header;
		private readonly PickerFooter _cancel;
		private readonly ToolStripMenuItem _disconnect;

		internal event EventHandler DisconnectRequested;
		internal event EventHandler<BlockKindEventArgs> KindSelected;
		internal event EventHandler CancelRequested;

		private readonly Font _menuFont = Ui.Font(9, FontStyle.Regular);
		internal BlockPicker()
		{
			ShowImageMargin = false; ShowCheckMargin = false; Font = _menuFont;
			Padding = new Padding(7);
			_header = new PickerHeader();
			Items.Add(_header);
			// When Input and Output are not separate, one Input row stands for both kinds, and no
			// Output row is offered.
			NodeKind[] kinds = IoInstruction.Separate
				? new[] { NodeKind.Input, NodeKind.Output, NodeKind.Process, NodeKind.Decision, NodeKind.End }
				: new[] { NodeKind.Input, NodeKind.Process, NodeKind.Decision, NodeKind.End };
			foreach (NodeKind kind in kinds)
			{
				var item = new PickerRow(kind);
				var down = Point.Empty; bool dragged = false;
				item.MouseDown += (sender, e) => { down = e.Location; dragged = false; };
				item.MouseMove += (sender, e) =>
				{
					// The drag starts only once the left button has moved at least the system drag
					// width, measured as |dx| + |dy|. Once a drag is underway, further moves are
					// ignored.
					if (dragged || e.Button != MouseButtons.Left || Math.Abs(e.X - down.X) + Math.Abs(e.Y - down.Y) < SystemInformation.DragSize.Width) return;
					// The menu is hidden before DoDragDrop, which blocks until the drop ends, so
					// the menu is not left open over the drop target.
					// Mono's Hide raises no Closed event, so there Close ends the pending connection.
					dragged = true; if (NativeTheme.IsWindows) Hide(); else Close();
					// When Input and Output are merged, the Input row carries a flag so the
					// dropped block is treated as the combined Input / Output block.
					DoDragDrop(new FlowCanvas.PaletteBlock(kind, kind == NodeKind.Input && !IoInstruction.Separate), DragDropEffects.Copy);
				};
				// A drag on the row also ends in a mouse release. The dragged flag keeps that
				// release from creating a block as well. The kind is read back from the row's Tag,
				// which PickerRow sets to its NodeKind.
				item.Click += (sender, e) => { if (!dragged && KindSelected != null) KindSelected(this, new BlockKindEventArgs((NodeKind)((ToolStripItem)sender).Tag)); };
				Items.Add(item);
			}
			_disconnect = new ToolStripMenuItem("Scollega questo collegamento") { Visible = false,
				AccessibleDescription = "Rimuove solo questa freccia e conserva tutte le caselle. Ctrl+Z ripristina." };
			_disconnect.Click += (sender, e) => { if (DisconnectRequested != null) DisconnectRequested(this, EventArgs.Empty); };
			Items.Add(_disconnect);
			_cancel = new PickerFooter();
			_cancel.Click += (sender, e) => { if (CancelRequested != null) CancelRequested(this, EventArgs.Empty); };
			Items.Add(_cancel);
			Ui.ThemeChanged += OnThemeChanged;
			ApplyMenuTheme(this);
		}

		internal void ShowAt(Control owner, Point clientPoint, string branch)
		{
			// The disconnect entry, and the header's "Modifica" title, appear only when the owner
			// is a FlowCanvas that reports an existing connection.
			_header.ExistingConnection = _disconnect.Visible = owner is FlowCanvas && ((FlowCanvas)owner).HasConnectionToDisconnect;
			_header.Branch = branch; _header.BranchLabel = null;
			var canvas = owner as FlowCanvas;
			// The branch label is taken from the node whose Id matches the connection source. If
			// no node matches, the header falls back to "Sì" or "No".
			if (canvas != null && canvas.Diagram != null)
				foreach (var candidate in canvas.Diagram.Nodes)
					if (candidate.Id == canvas.ConnectionSourceId) { _header.BranchLabel = candidate.GetBranchLabel(branch); break; }
			// Reading Handle forces the native menu to be created, so the layout and preferred
			// size below are measured on a real window.
			var initializedHandle = Handle;
			float dpi;
			// The scale is the owner's vertical DPI relative to 96 and is clamped to 0.75–4. For
			// example, 144 DPI gives 1.5, so the 304-pixel rows become 456.
			using (Graphics graphics = owner.CreateGraphics()) dpi = Math.Max(0.75f, Math.Min(4f, graphics.DpiY / 96f));
			Padding = new Padding(Scaled(7, dpi));
			_header.SetScale(dpi);
			foreach (ToolStripItem item in Items) { PickerRow row = item as PickerRow; if (row != null) row.SetScale(dpi); }
			_disconnect.AutoSize = false; _disconnect.Size = new Size(Scaled(304, dpi), Scaled(40, dpi));
			_cancel.SetScale(dpi);
			ApplyMenuTheme(this);
			PerformLayout();
			Size menuSize = GetPreferredSize(Size.Empty);
			Point screenPoint = owner.PointToScreen(clientPoint);
			Rectangle monitor = Screen.FromPoint(screenPoint).WorkingArea;
			Rectangle browser = Rectangle.Intersect(owner.RectangleToScreen(owner.ClientRectangle), monitor);
			// The owner's visible client area, clipped to the monitor, is preferred only if the
			// menu fits inside it with 12 pixels to spare. Otherwise the whole working area of the
			// monitor is used.
			Rectangle workspace = browser.Width >= menuSize.Width + 12 && browser.Height >= menuSize.Height + 12 ? browser : monitor;
			int x = screenPoint.X + 12;
			int y = screenPoint.Y + 12;
			// The menu opens 12 pixels below and right of the pointer. If that would cross the
			// edge, it flips to the other side of the pointer on that axis.
			if (x + menuSize.Width > workspace.Right - 6) x = screenPoint.X - menuSize.Width - 12;
			if (y + menuSize.Height > workspace.Bottom - 6) y = screenPoint.Y - menuSize.Height - 12;
			// A final clamp keeps at least 6 pixels between the menu and the workspace edges, even
			// when neither side of the pointer fits.
			x = Math.Max(workspace.Left + 6, Math.Min(x, workspace.Right - menuSize.Width - 6));
			y = Math.Max(workspace.Top + 6, Math.Min(y, workspace.Bottom - menuSize.Height - 6));
			Show(new Point(x, y));
		}

		private static int Scaled(float value, float scale) { return (int)Math.Round(value * scale); }

		internal static void ApplyMenuTheme(ContextMenuStrip menu)
		{
			Ui.StyleMenu(menu);
			menu.Invalidate();
		}

		private void OnThemeChanged(object sender, EventArgs e)
		{ if (!IsDisposed) ApplyMenuTheme(this); }

		protected override void Dispose(bool disposing)
		{
			// Ui.ThemeChanged is static, so the handler must be removed here. Otherwise the static
			// event keeps this menu reachable and calls into it after disposal.
			if (disposing) Ui.ThemeChanged -= OnThemeChanged;
			base.Dispose(disposing);
			// The menu font is disposed only after base.Dispose, because the base disposal still
			// works with the menu that uses this font.
			if (disposing) _menuFont.Dispose();
		}

		sealed class PickerHeader : ToolStripLabel
		{
			private readonly Font _titleFont = Ui.Font(12, FontStyle.Bold);
			private readonly Font _detailFont = Ui.Font(8.8f, FontStyle.Regular);
			private float _scale = 1f;
			internal string Branch;
			internal string BranchLabel;
			internal bool ExistingConnection;
			internal PickerHeader()
			{
				AutoSize = false;
				Size = new Size(304, 61);
				// The header is disabled so it cannot be highlighted or clicked like a menu entry.
				Enabled = false;
			}

			internal void SetScale(float scale) { _scale = scale; Size = new Size(Scaled(304, scale), Scaled(61, scale)); }

			protected override void OnPaint(PaintEventArgs e)
			{
				using (Brush surface = new SolidBrush(Ui.Surface)) e.Graphics.FillRectangle(surface, 0, 0, Width, Height);
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				using (var panel = Ui.Rounded(new RectangleF(_scale, _scale, Width - 3f * _scale, Height - 6f * _scale), 10f * _scale))
				using (Brush brush = new SolidBrush(Ui.Raised)) e.Graphics.FillPath(brush, panel);
				TextRenderer.DrawText(e.Graphics, ExistingConnection ? "Modifica collegamento" : "Crea e collega", _titleFont,
					new Rectangle(Scaled(12, _scale), Scaled(7, _scale), Width - Scaled(24, _scale), Scaled(25, _scale)), Ui.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
				// Only the "true" and "false" branches get the branch wording. Any other branch,
				// such as "next", shows the generic prompt.
				string detail = Branch == "true" || Branch == "false" ? "Ramo " + (BranchLabel ?? (Branch == "true" ? "Sì" : "No")) + " · scegli il nuovo blocco" : "Scegli il blocco successivo";
				TextRenderer.DrawText(e.Graphics, detail, _detailFont,
					new Rectangle(Scaled(12, _scale), Scaled(33, _scale), Width - Scaled(24, _scale), Scaled(20, _scale)), Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
			}

			protected override void Dispose(bool disposing)
			{ if (disposing) { _titleFont.Dispose(); _detailFont.Dispose(); } base.Dispose(disposing); }
		}

		sealed class PickerFooter : ToolStripMenuItem
		{
			private readonly Font _labelFont = Ui.Font(9, FontStyle.Regular);
			private readonly Font _keyFont = Ui.Font(8, FontStyle.Regular);
			private float _scale = 1f;
			internal PickerFooter()
			{
				Text = "Annulla"; AccessibleName = "Annulla il collegamento, Esc"; AutoSize = false; Size = new Size(304, 44);
			}

			internal void SetScale(float scale) { _scale = scale; Size = new Size(Scaled(304, scale), Scaled(44, scale)); }

			protected override void OnPaint(PaintEventArgs e)
			{
				Graphics graphics = e.Graphics; using (Brush surface = new SolidBrush(Ui.Surface)) graphics.FillRectangle(surface, 0, 0, Width, Height); graphics.SmoothingMode = SmoothingMode.AntiAlias;
				RectangleF button = new RectangleF(_scale, 7f * _scale, Width - 3f * _scale, Height - 9f * _scale);
				using (GraphicsPath path = Ui.Rounded(button, 9f * _scale)) using (Brush bg = new SolidBrush(Selected ? Ui.Hover : Ui.Raised)) graphics.FillPath(bg, path);
				Color color = Selected ? Ui.Ink : Ui.Muted;
				using (Pen pen = new Pen(color, 1.25f * _scale)) { pen.StartCap = pen.EndCap = LineCap.Round;
					float x = 22 * _scale, y = button.Top + button.Height / 2f; graphics.DrawLine(pen, x - 3 * _scale, y - 3 * _scale, x + 3 * _scale, y + 3 * _scale); graphics.DrawLine(pen, x + 3 * _scale, y - 3 * _scale, x - 3 * _scale, y + 3 * _scale); }
				TextRenderer.DrawText(graphics, Text, _labelFont, new Rectangle(Scaled(38, _scale), Scaled(7, _scale), Width - Scaled(104, _scale), Scaled(35, _scale)), color, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
				RectangleF key = new RectangleF(Width - 47 * _scale, button.Top + (button.Height - 20 * _scale) / 2f, 34 * _scale, 20 * _scale);
				using (GraphicsPath keyBack = Ui.Rounded(key, 5 * _scale)) using (Brush bg = new SolidBrush(Ui.Surface)) using (Pen line = new Pen(Ui.Line, _scale)) { graphics.FillPath(bg, keyBack); graphics.DrawPath(line, keyBack); }
				TextRenderer.DrawText(graphics, "Esc", _keyFont, Rectangle.Round(key), Ui.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
			}

			protected override void Dispose(bool disposing) { if (disposing) { _labelFont.Dispose(); _keyFont.Dispose(); } base.Dispose(disposing); }
		}

		sealed class PickerRow : ToolStripMenuItem
		{
			private readonly NodeKind _kind;
			private readonly Font _titleFont = Ui.Font(9.8f, FontStyle.Bold);
			private readonly Font _detailFont = Ui.Font(8.3f, FontStyle.Regular);
			private float _scale = 1f;
			internal PickerRow(NodeKind kind)
			{
				_kind = kind; Tag = kind; Text = kind == NodeKind.Input && !IoInstruction.Separate ? "Input / Output" : Ui.KindName(kind); AccessibleName = "Crea e collega: " + Text; AutoSize = false; Size = new Size(304, 50);
			}

			internal void SetScale(float scale) { _scale = scale; Size = new Size(Scaled(304, scale), Scaled(50, scale)); }

			private static string Purpose(NodeKind kind)
			{
				if (kind == NodeKind.Input) return "Un parallelogramma: leggi o scrivi";
				if (kind == NodeKind.Process) return "Esegui un'operazione";
				if (kind == NodeKind.Decision) return "Scegli fra Sì e No";
				if (kind == NodeKind.Output) return "Mostra un risultato";
				return "Termina il percorso";
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				using (Brush surface = new SolidBrush(Ui.Surface)) e.Graphics.FillRectangle(surface, 0, 0, Width, Height);
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				if (Selected)
				{
					RectangleF background = new RectangleF(_scale, _scale, Width - 3f * _scale, Height - 3f * _scale);
					using (GraphicsPath path = Ui.Rounded(background, 9f * _scale)) using (Brush brush = new SolidBrush(Ui.Hover)) e.Graphics.FillPath(brush, path);
				}
				GraphicsState state = e.Graphics.Save();
				// The shape icon is drawn in unscaled 29×22 coordinates under a scale transform.
				// The state is then restored so that the text rectangles, which are scaled by
				// hand, are not scaled twice.
				e.Graphics.ScaleTransform(_scale, _scale);
				Ui.Shape(e.Graphics, _kind, new RectangleF(13, 15, 29, 22), Ui.KindColor(_kind));
				e.Graphics.Restore(state);
				TextRenderer.DrawText(e.Graphics, Text, _titleFont, new Rectangle(Scaled(56, _scale), Scaled(6, _scale), Width - Scaled(91, _scale), Scaled(22, _scale)), Ui.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
				TextRenderer.DrawText(e.Graphics, Purpose(_kind), _detailFont, new Rectangle(Scaled(56, _scale), Scaled(27, _scale), Width - Scaled(91, _scale), Scaled(18, _scale)), Ui.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
				if (Selected) using (Pen pen = new Pen(Ui.Blue, 1.6f * _scale)) { float x = Width - 21 * _scale, y = Height / 2f; e.Graphics.DrawLine(pen, x - 4 * _scale, y, x + 4 * _scale, y); e.Graphics.DrawLine(pen, x, y - 4 * _scale, x, y + 4 * _scale); }
			}

			protected override void Dispose(bool disposing) { if (disposing) { _titleFont.Dispose(); _detailFont.Dispose(); } base.Dispose(disposing); }
		}
	}

sealed class BlockKindEventArgs : EventArgs
	{
		internal NodeKind Kind { get; private set; }
		internal BlockKindEventArgs(NodeKind kind) { Kind = kind; }
	}

	internal static class IoBlockChoice
	{
		internal const string Explanation = "Il parallelogramma è lo stesso. L'istruzione scritta indica se un dato entra o esce.";
		/// <summary>Choose a flowchart shape.</summary>
		internal static NodeKind? ChooseShape(IWin32Window owner, string title)
		{
			return TutorChoiceDialog.Choose(owner, title, IoInstruction.Separate
				? new[] { NodeKind.Start, NodeKind.Input, NodeKind.Output, NodeKind.Process, NodeKind.Decision, NodeKind.End }
				: new[] { NodeKind.Start, NodeKind.Input, NodeKind.Process, NodeKind.Decision, NodeKind.End },
				k => k == NodeKind.Input && !IoInstruction.Separate ? "Input / Output" : Ui.KindName(k),
				k => k == NodeKind.Input && !IoInstruction.Separate ? Explanation : TutorDiagnostics.Purpose(k));
		}
	}

	/// <summary>Calculated PDF scale and pagination, independent of Windows UI classes.</summary>
	public sealed class PdfExportPlan
	{
		public int Columns { get; internal set; }
		public int Rows { get; internal set; }
		/// <summary>
		/// The page count is always the full grid of columns times rows, including tiles that may
		/// hold no blocks.
		/// </summary>
		public int PageCount { get { return Columns * Rows; } }
		public bool Landscape { get; internal set; }
		public bool Multipage { get; internal set; }
		public bool CanExport { get; internal set; }
		public string Problem { get; internal set; }
		public double Scale { get; internal set; }
		/// <summary>
		/// The body text size follows the diagram scale. For example, a scale of 0.5 prints
		/// 14-point text at 7 points.
		/// </summary>
		public double BodyTextPoints { get { return 14 * Scale; } }
		/// <summary>
		/// The page sizes are A4 in PDF points (595.2756 × 841.8898), swapped when the page is
		/// landscape.
		/// </summary>
		public double PageWidth { get { return Landscape ? 841.8898 : 595.2756; } }
		public double PageHeight { get { return Landscape ? 595.2756 : 841.8898; } }
		public RectangleF WorldBounds { get; internal set; }

		/// <summary>
		/// Content area: the page minus 72 points across and 112 points down. For example, portrait
		/// A4 gives 523.2756 × 729.8898.
		/// </summary>
		internal double ContentWidth { get { return PageWidth - 72; } }
		internal double ContentHeight { get { return PageHeight - 112; } }
		/// <summary>
		/// A tile's step in diagram units is the content size minus 18 points, divided by the
		/// scale. For example, portrait A4 at scale 0.5 gives (523.2756 - 18) / 0.5 ≈ 1010.55 units
		/// per column. A Scale of 0 makes this infinite.
		/// </summary>
		internal double TileStepX { get { return (ContentWidth - 18) / Scale; } }
		internal double TileStepY { get { return (ContentHeight - 18) / Scale; } }
	}
}
