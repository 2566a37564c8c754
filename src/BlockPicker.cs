/*
 * Offers a popup menu for choosing the kind of block to create and connect while a connection is
 * being drawn on a FlowCanvas. Each block row can be clicked, which raises KindSelected, or
 * dragged out, which hides the menu and starts a drag of a FlowCanvas.PaletteBlock. ShowAt has to
 * be called for every opening: it refreshes the header and the disconnect item from the canvas,
 * scales every item to the screen DPI and places the menu near the pointer. IoBlockChoice builds
 * the matching list of shapes for a separate choice dialog.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Drasaza
{
	/// <summary>
	/// Only raises events and paints itself; the subscriber decides what a chosen kind, a
	/// disconnect or a cancel does.
	/// </summary>
	sealed class BlockPicker : FlowContextMenu
	{
		private readonly PickerHeader _header;
		private readonly PickerFooter _cancel;
		private readonly ToolStripMenuItem _disconnect;

		/// <summary>
		/// Each event is raised only if something is subscribed to it.
		/// </summary>
		internal event EventHandler DisconnectRequested;
		internal event EventHandler<BlockKindEventArgs> KindSelected;
		internal event EventHandler CancelRequested;

		/// <summary>
		/// Owned by the menu and disposed in Dispose, after the base class.
		/// </summary>
		private readonly Font _menuFont = Ui.Font(9, FontStyle.Regular);
		internal BlockPicker()
		{
			ShowImageMargin = false; ShowCheckMargin = false; Font = _menuFont;
			Padding = new Padding(7);
			_header = new PickerHeader();
			Items.Add(_header);
			// The Output row appears only when IoInstruction.Separate is set; otherwise the Input
			// row stands for both input and output. Start is never offered.
			NodeKind[] kinds = IoInstruction.Separate
				? new[] { NodeKind.Input, NodeKind.Output, NodeKind.Process, NodeKind.Decision, NodeKind.End }
				: new[] { NodeKind.Input, NodeKind.Process, NodeKind.Decision, NodeKind.End };
			foreach (NodeKind kind in kinds)
			{
				var item = new PickerRow(kind);
				// Each row's lambdas capture their own down and dragged, so a press on one row
				// never affects another.
				var down = Point.Empty; bool dragged = false;
				item.MouseDown += (sender, e) => { down = e.Location; dragged = false; };
				item.MouseMove += (sender, e) =>
				{
					// Uses the Manhattan distance from the press point. If DragSize.Width is 4, a
					// move of (2,1) sums to 3 and is ignored, while (3,2) sums to 5 and starts a
					// drag. The dragged flag stops a second drag within the same press.
					if (dragged || e.Button != MouseButtons.Left || Math.Abs(e.X - down.X) + Math.Abs(e.Y - down.Y) < SystemInformation.DragSize.Width) return;
					// The menu is hidden before DoDragDrop, which blocks until the drop ends, so
					// the menu is not left open over the drop target.
					// Mono's Hide raises no Closed event, so there Close ends the pending connection.
					dragged = true; if (NativeTheme.IsWindows) Hide(); else Close();
					// The flag is true only when the Input row stands for combined input and
					// output.
					DoDragDrop(new FlowCanvas.PaletteBlock(kind, kind == NodeKind.Input && !IoInstruction.Separate), DragDropEffects.Copy);
				};
				// A click that follows a drag is ignored, so dropping a block does not also create
				// one. The kind is read back from the row's Tag.
				item.Click += (sender, e) => { if (!dragged && KindSelected != null) KindSelected(this, new BlockKindEventArgs((NodeKind)((ToolStripItem)sender).Tag)); };
				Items.Add(item);
			}
			// Kept hidden here; ShowAt decides whether it is visible.
			_disconnect = new ToolStripMenuItem("Scollega questo collegamento") { Visible = false,
				AccessibleDescription = "Rimuove solo questa freccia e conserva tutte le caselle. Ctrl+Z ripristina." };
			_disconnect.Click += (sender, e) => { if (DisconnectRequested != null) DisconnectRequested(this, EventArgs.Empty); };
			Items.Add(_disconnect);
			_cancel = new PickerFooter();
			_cancel.Click += (sender, e) => { if (CancelRequested != null) CancelRequested(this, EventArgs.Empty); };
			Items.Add(_cancel);
			// Removed again in Dispose.
			Ui.ThemeChanged += OnThemeChanged;
			ApplyMenuTheme(this);
		}

		internal void ShowAt(Control owner, Point clientPoint, string branch)
		{
			// The disconnect item and the header's edit title appear only when the owner is a
			// FlowCanvas that reports a connection to disconnect.
			_header.ExistingConnection = _disconnect.Visible = owner is FlowCanvas && ((FlowCanvas)owner).HasConnectionToDisconnect;
			_header.Branch = branch; _header.BranchLabel = null;
			var canvas = owner as FlowCanvas;
			// Finds the node the pending connection starts from and asks it for the label of this
			// branch. If no node matches, BranchLabel stays null and the header falls back to
			// Sì/No.
			if (canvas != null && canvas.Diagram != null)
				foreach (var candidate in canvas.Diagram.Nodes)
					if (candidate.Id == canvas.ConnectionSourceId) { _header.BranchLabel = candidate.GetBranchLabel(branch); break; }
			// Reading Handle creates the native menu window before scaling and layout are applied.
			var initializedHandle = Handle;
			float dpi;
			// Scale is DpiY/96, clamped to 0.75–4: 144 dpi gives 1.5, and 48 dpi gives 0.5, which
			// becomes 0.75.
			using (Graphics graphics = owner.CreateGraphics()) dpi = Math.Max(0.75f, Math.Min(4f, graphics.DpiY / 96f));
			Padding = new Padding(Scaled(7, dpi));
			_header.SetScale(dpi);
			foreach (ToolStripItem item in Items) { PickerRow row = item as PickerRow; if (row != null) row.SetScale(dpi); }
			// The disconnect item is a plain menu item, so it is sized here instead of through a
			// SetScale of its own.
			_disconnect.AutoSize = false; _disconnect.Size = new Size(Scaled(304, dpi), Scaled(40, dpi));
			_cancel.SetScale(dpi);
			ApplyMenuTheme(this);
			PerformLayout();
			// The preferred size is measured after the new sizes and layout, so placement uses the
			// real menu size.
			Size menuSize = GetPreferredSize(Size.Empty);
			Point screenPoint = owner.PointToScreen(clientPoint);
			Rectangle monitor = Screen.FromPoint(screenPoint).WorkingArea;
			Rectangle ownerArea = Rectangle.Intersect(owner.RectangleToScreen(owner.ClientRectangle), monitor);
			// The owner's visible client area is used only if the menu fits in it with 12 px to
			// spare each way; otherwise the whole monitor working area is used.
			Rectangle workspace = ownerArea.Width >= menuSize.Width + 12 && ownerArea.Height >= menuSize.Height + 12 ? ownerArea : monitor;
			int x = screenPoint.X + 12;
			int y = screenPoint.Y + 12;
			// The menu opens 12 px below and to the right of the point. If that would cross the
			// right or bottom edge (less a 6 px margin), it flips to the left or above instead:
			// with the point at x 900, a menu 320 wide and a right edge at 1000, x becomes
			// 900−320−12 = 568.
			if (x + menuSize.Width > workspace.Right - 6) x = screenPoint.X - menuSize.Width - 12;
			if (y + menuSize.Height > workspace.Bottom - 6) y = screenPoint.Y - menuSize.Height - 12;
			// A final clamp keeps the menu 6 px inside the workspace even after a flip. When the
			// menu is larger than the workspace, Max wins and pins it to the left or top edge.
			x = Math.Max(workspace.Left + 6, Math.Min(x, workspace.Right - menuSize.Width - 6));
			y = Math.Max(workspace.Top + 6, Math.Min(y, workspace.Bottom - menuSize.Height - 6));
			Show(new Point(x, y));
		}

		/// <summary>
		/// Rounds to the nearest pixel: 304 at scale 1.25 gives 380.
		/// </summary>
		private static int Scaled(float value, float scale) { return (int)Math.Round(value * scale); }

		/// <summary>
		/// Accepts any ContextMenuStrip and repaints it after restyling, so the new colours show at
		/// once.
		/// </summary>
		internal static void ApplyMenuTheme(ContextMenuStrip menu)
		{
			Ui.StyleMenu(menu);
			menu.Invalidate();
		}

		private void OnThemeChanged(object sender, EventArgs e)
		{ if (!IsDisposed) ApplyMenuTheme(this); }

		protected override void Dispose(bool disposing)
		{
			if (disposing) Ui.ThemeChanged -= OnThemeChanged;
			base.Dispose(disposing);
			if (disposing) _menuFont.Dispose();
		}

		/// <summary>
		/// Disabled so it cannot be selected or clicked. It paints a title that depends on
		/// ExistingConnection, plus a detail line about the branch.
		/// </summary>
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
				Enabled = false;
			}

			internal void SetScale(float scale) { _scale = scale; Size = new Size(Scaled(304, scale), Scaled(61, scale)); }

			protected override void OnPaint(PaintEventArgs e)
			{
				using (Brush surface = new SolidBrush(Ui.Surface)) e.Graphics.FillRectangle(surface, 0, 0, Width, Height);
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				// A rounded panel inset by one scaled pixel, leaving a strip at the bottom as
				// spacing before the first row.
				using (var panel = Ui.Rounded(new RectangleF(_scale, _scale, Width - 3f * _scale, Height - 6f * _scale), 10f * _scale))
				using (Brush brush = new SolidBrush(Ui.Raised)) e.Graphics.FillPath(brush, panel);
				TextRenderer.DrawText(e.Graphics, ExistingConnection ? "Modifica collegamento" : "Crea e collega", _titleFont,
					new Rectangle(Scaled(12, _scale), Scaled(7, _scale), Width - Scaled(24, _scale), Scaled(25, _scale)), Ui.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
				// Only the branches "true" and "false" get branch text, using BranchLabel or else
				// Sì/No. Any other value, null included, gets the generic prompt.
				string detail = Branch == "true" || Branch == "false" ? "Ramo " + (BranchLabel ?? (Branch == "true" ? "Sì" : "No")) + " · scegli il nuovo blocco" : "Scegli il blocco successivo";
				TextRenderer.DrawText(e.Graphics, detail, _detailFont,
					new Rectangle(Scaled(12, _scale), Scaled(33, _scale), Width - Scaled(24, _scale), Scaled(20, _scale)), Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
			}

			protected override void Dispose(bool disposing)
			{ if (disposing) { _titleFont.Dispose(); _detailFont.Dispose(); } base.Dispose(disposing); }
		}

		/// <summary>
		/// The cancel item: draws a rounded button with an X, the label, and an "Esc" key cap on
		/// the right.
		/// </summary>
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
				// Starts 7 scaled pixels down, so a gap separates it from the item above.
				RectangleF button = new RectangleF(_scale, 7f * _scale, Width - 3f * _scale, Height - 9f * _scale);
				using (GraphicsPath path = Ui.Rounded(button, 9f * _scale)) using (Brush bg = new SolidBrush(Selected ? Ui.Hover : Ui.Raised)) graphics.FillPath(bg, path);
				Color color = Selected ? Ui.Ink : Ui.Muted;
				using (Pen pen = new Pen(color, 1.25f * _scale)) { pen.StartCap = pen.EndCap = LineCap.Round;
					// Two diagonal strokes, each 6 scaled pixels long, cross at x = 22·scale,
					// level with the middle of the button.
					float x = 22 * _scale, y = button.Top + button.Height / 2f; graphics.DrawLine(pen, x - 3 * _scale, y - 3 * _scale, x + 3 * _scale, y + 3 * _scale); graphics.DrawLine(pen, x + 3 * _scale, y - 3 * _scale, x - 3 * _scale, y + 3 * _scale); }
				TextRenderer.DrawText(graphics, Text, _labelFont, new Rectangle(Scaled(38, _scale), Scaled(7, _scale), Width - Scaled(104, _scale), Scaled(35, _scale)), color, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
				// A key cap 34×20 (scaled) whose left edge sits 47 scaled pixels from the right,
				// centred vertically in the button.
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
				// Tag holds the kind for the menu's Click handler. The combined input/output label
				// is used under the same condition as in the kind list.
				_kind = kind; Tag = kind; Text = kind == NodeKind.Input && !IoInstruction.Separate ? "Input / Output" : Ui.KindName(kind); AccessibleName = "Crea e collega: " + Text; AutoSize = false; Size = new Size(304, 50);
			}

			internal void SetScale(float scale) { _scale = scale; Size = new Size(Scaled(304, scale), Scaled(50, scale)); }

			/// <summary>
			/// Any kind not checked earlier, End included, gets the last text.
			/// </summary>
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
				// The shape is drawn in unscaled 96-dpi units under a scale transform. Restoring
				// the state afterwards lets the text use rectangles that are already scaled.
				GraphicsState state = e.Graphics.Save();
				e.Graphics.ScaleTransform(_scale, _scale);
				Ui.Shape(e.Graphics, _kind, new RectangleF(13, 15, 29, 22), Ui.KindColor(_kind));
				e.Graphics.Restore(state);
				TextRenderer.DrawText(e.Graphics, Text, _titleFont, new Rectangle(Scaled(56, _scale), Scaled(6, _scale), Width - Scaled(91, _scale), Scaled(22, _scale)), Ui.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
				TextRenderer.DrawText(e.Graphics, Purpose(_kind), _detailFont, new Rectangle(Scaled(56, _scale), Scaled(27, _scale), Width - Scaled(91, _scale), Scaled(18, _scale)), Ui.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
				// A plus sign on the right marks the row under the pointer.
				if (Selected) using (Pen pen = new Pen(Ui.Blue, 1.6f * _scale)) { float x = Width - 21 * _scale, y = Height / 2f; e.Graphics.DrawLine(pen, x - 4 * _scale, y, x + 4 * _scale, y); e.Graphics.DrawLine(pen, x, y - 4 * _scale, x, y + 4 * _scale); }
			}

			protected override void Dispose(bool disposing) { if (disposing) { _titleFont.Dispose(); _detailFont.Dispose(); } base.Dispose(disposing); }
		}
	}

/// <summary>
/// Carries the kind of the row that was clicked.
/// </summary>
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
			// Unlike the picker, this list includes Start. Input gets the combined label and
			// explanation only when inputs and outputs are not separate; the choice result is
			// passed back unchanged from TutorChoiceDialog.Choose.
			return TutorChoiceDialog.Choose(owner, title, IoInstruction.Separate
				? new[] { NodeKind.Start, NodeKind.Input, NodeKind.Output, NodeKind.Process, NodeKind.Decision, NodeKind.End }
				: new[] { NodeKind.Start, NodeKind.Input, NodeKind.Process, NodeKind.Decision, NodeKind.End },
				k => k == NodeKind.Input && !IoInstruction.Separate ? "Input / Output" : Ui.KindName(k),
				k => k == NodeKind.Input && !IoInstruction.Separate ? Explanation : TutorDiagnostics.Purpose(k));
		}
	}
}
