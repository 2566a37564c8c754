using System.Drawing;

namespace Drasaza
{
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
