using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Drasaza
{
    /// <summary>
    /// Writes the canvas's diagram to PDF, SVG or PNG. PDF pages carry the drawing as a lossless
    /// image rendered by the canvas itself; SVG redraws blocks, texts and arrows as vectors.
    /// </summary>
    internal static class DiagramExport
    {
        // Scale 1 prints block text at 14 pt; a single page never enlarges past it.
        private const double MaxScale = 1.0;
        // Split pages print at 0.75, i.e. 10.5 pt block text, whatever the diagram size.
        private const double PageScale = 0.75;
        private const int MaxPages = 64;
        // World units of white space kept around the content on the page.
        private const float WorldMargin = 24f;
        // Page images are rendered at 200 dpi: 200 / 72 pixels per PDF point.
        private const double PixelsPerPoint = 200.0 / 72.0;
        private const double MarginLeft = 36, MarginTop = 56;

        internal static PdfExportPlan GetPdfPlan(FlowCanvas canvas, bool multipage)
        {
            if (canvas.Diagram == null || canvas.Diagram.Nodes == null || canvas.Diagram.Nodes.Count == 0)
                return new PdfExportPlan
                {
                    Multipage = multipage, Columns = 1, Rows = 1,
                    Problem = "Aggiungi almeno un blocco prima di esportare."
                };
            RectangleF world = canvas.GetExportContentBounds();
            world.Inflate(WorldMargin, WorldMargin);
            PdfExportPlan portrait = Plan(world, false, multipage);
            PdfExportPlan landscape = Plan(world, true, multipage);
            // One page takes the orientation that prints larger; split pages take the one that
            // needs fewer sheets. Ties stay portrait.
            PdfExportPlan plan = !multipage || portrait.PageCount == landscape.PageCount
                ? (landscape.Scale > portrait.Scale ? landscape : portrait)
                : (landscape.PageCount < portrait.PageCount ? landscape : portrait);
            if (plan.PageCount > MaxPages)
            {
                plan.CanExport = false;
                plan.Problem = "Servirebbero " + plan.PageCount + " pagine A4 (massimo " + MaxPages
                    + "). Avvicina i blocchi oppure esporta su una pagina sola.";
            }
            else plan.CanExport = true;
            return plan;
        }

        /// <summary>
        /// Fits the world rectangle into one page's content area, capped at scale 1. With
        /// multipage, a drawing that would print below 0.75 keeps 0.75 and is cut into a grid of
        /// tiles instead; e.g. 2000 units wide on portrait A4 gives 1500 pt, so 1 + ceil((1500 -
        /// 523.3) / 505.3) = 3 columns.
        /// </summary>
        private static PdfExportPlan Plan(RectangleF world, bool landscape, bool multipage)
        {
            PdfExportPlan plan = new PdfExportPlan { Landscape = landscape, Multipage = multipage, WorldBounds = world };
            double fit = Math.Min(plan.ContentWidth / world.Width, plan.ContentHeight / world.Height);
            plan.Scale = Math.Min(MaxScale, fit);
            plan.Columns = 1;
            plan.Rows = 1;
            if (multipage && plan.Scale < PageScale)
            {
                plan.Scale = PageScale;
                plan.Columns = Tiles(world.Width * PageScale, plan.ContentWidth);
                plan.Rows = Tiles(world.Height * PageScale, plan.ContentHeight);
            }
            return plan;
        }

        // Each page after the first adds its content size less the 18 pt overlap.
        private static int Tiles(double printed, double content)
        {
            return printed <= content ? 1 : 1 + (int)Math.Ceiling((printed - content) / (content - 18));
        }

        internal static void ExportPdf(FlowCanvas canvas, string path, bool multipage)
        {
            PdfExportPlan plan = GetPdfPlan(canvas, multipage);
            if (!plan.CanExport) throw new InvalidOperationException(plan.Problem);
            RectangleF world = plan.WorldBounds;
            double tileWidth = plan.ContentWidth / plan.Scale, tileHeight = plan.ContentHeight / plan.Scale;
            // The page grid covers at least the drawing and is centred on it, so the spare space
            // is shared between the outer edges; a single page simply centres the drawing.
            double coveredWidth = tileWidth + (plan.Columns - 1) * plan.TileStepX;
            double coveredHeight = tileHeight + (plan.Rows - 1) * plan.TileStepY;
            double left = world.X - (coveredWidth - world.Width) / 2;
            double top = world.Y - (coveredHeight - world.Height) / 2;
            string title = string.IsNullOrWhiteSpace(canvas.Diagram.Title) ? "Diagramma" : canvas.Diagram.Title.Trim();

            PdfWriter pdf = new PdfWriter();
            int pageCount = plan.PageCount;
            int[] pageIds = new int[pageCount];
            for (int i = 0; i < pageCount; i++) pageIds[i] = pdf.Reserve();
            int pagesId = pdf.Reserve(), regular = pdf.Reserve(), bold = pdf.Reserve();
            int pixelWidth = (int)Math.Ceiling(plan.ContentWidth * PixelsPerPoint);
            int pixelHeight = (int)Math.Ceiling(plan.ContentHeight * PixelsPerPoint);
            float renderScale = (float)(plan.Scale * pixelWidth / plan.ContentWidth);
            // Pages are read by rows, left to right, as the export dialog tells the reader.
            for (int row = 0, page = 0; row < plan.Rows; row++)
                for (int column = 0; column < plan.Columns; column++, page++)
                {
                    RectangleF tile = new RectangleF((float)(left + column * plan.TileStepX),
                        (float)(top + row * plan.TileStepY), (float)tileWidth, (float)tileHeight);
                    int image = pdf.Add(Image(canvas, tile, renderScale, pixelWidth, pixelHeight));
                    StringBuilder content = new StringBuilder();
                    content.Append("q ").Append(Number(plan.ContentWidth)).Append(" 0 0 ")
                        .Append(Number(plan.ContentHeight)).Append(' ').Append(Number(MarginLeft)).Append(' ')
                        .Append(Number(plan.PageHeight - MarginTop - plan.ContentHeight)).Append(" cm /Im0 Do Q\n");
                    Text(content, "F2", 11, MarginLeft, plan.PageHeight - 34, Shorten(title, 80));
                    if (pageCount > 1)
                        Text(content, "F1", 9, MarginLeft, 26, "Pagina " + (page + 1) + " di " + pageCount
                            + " · riga " + (row + 1) + ", colonna " + (column + 1));
                    int stream = pdf.Add(PdfWriter.Stream("", Encoding.ASCII.GetBytes(content.ToString())));
                    pdf.Set(pageIds[page], Encoding.ASCII.GetBytes("<< /Type /Page /Parent " + pagesId
                        + " 0 R /MediaBox [0 0 " + Number(plan.PageWidth) + " " + Number(plan.PageHeight)
                        + "] /Resources << /Font << /F1 " + regular + " 0 R /F2 " + bold
                        + " 0 R >> /XObject << /Im0 " + image + " 0 R >> >> /Contents " + stream + " 0 R >>"));
                }
            StringBuilder kids = new StringBuilder();
            foreach (int id in pageIds) kids.Append(id).Append(" 0 R ");
            pdf.Set(pagesId, Encoding.ASCII.GetBytes("<< /Type /Pages /Kids [" + kids + "] /Count " + pageCount + " >>"));
            pdf.Set(regular, Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            pdf.Set(bold, Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            int catalog = pdf.Add(Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages " + pagesId + " 0 R >>"));
            // The document title is a UTF-16 text string, marked by its FE FF byte order mark.
            StringBuilder unicode = new StringBuilder("<FEFF");
            foreach (char c in title) unicode.Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            int infoId = pdf.Add(Encoding.ASCII.GetBytes("<< /Title " + unicode + "> /Producer (Drasaza) >>"));
            File.WriteAllBytes(path, pdf.Finish(catalog, infoId));
        }

        /// <summary>
        /// Renders one world rectangle through the canvas onto a white bitmap and returns it as a
        /// Flate-compressed RGB image XObject.
        /// </summary>
        private static byte[] Image(FlowCanvas canvas, RectangleF tile, float scale, int width, int height)
        {
            byte[] pixels = new byte[width * height * 3];
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                bitmap.SetResolution((float)(PixelsPerPoint * 72), (float)(PixelsPerPoint * 72));
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    using (Matrix matrix = new Matrix(scale, 0f, 0f, scale, -tile.X * scale, -tile.Y * scale))
                        graphics.Transform = matrix;
                    canvas.RenderExport(graphics, tile, scale);
                }
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height),
                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    byte[] row = new byte[Math.Abs(data.Stride)];
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), row, 0, row.Length);
                        // GDI+ keeps 24-bit pixels as blue, green, red; PDF wants red first.
                        for (int x = 0, at = y * width * 3; x < width; x++, at += 3)
                        {
                            pixels[at] = row[x * 3 + 2];
                            pixels[at + 1] = row[x * 3 + 1];
                            pixels[at + 2] = row[x * 3];
                        }
                    }
                }
                finally { bitmap.UnlockBits(data); }
            }
            return PdfWriter.Stream("/Type /XObject /Subtype /Image /Width " + width + " /Height " + height
                + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode ", Zlib(pixels));
        }

        private static void Text(StringBuilder content, string font, double size, double x, double y, string text)
        {
            content.Append("BT /").Append(font).Append(' ').Append(Number(size)).Append(" Tf ")
                .Append(Number(x)).Append(' ').Append(Number(y)).Append(" Td ")
                .Append(Encoding.ASCII.GetString(Literal(text))).Append(" Tj ET\n");
        }

        /// <summary>
        /// A PDF string in WinAnsi bytes written as octal escapes, so "Sì" becomes (S\354); any
        /// character the encoding lacks turns into "?".
        /// </summary>
        private static byte[] Literal(string text)
        {
            StringBuilder result = new StringBuilder("(");
            foreach (byte b in Encoding.GetEncoding(1252).GetBytes(text))
            {
                if (b < 32 || b > 126 || b == '(' || b == ')' || b == '\\')
                    result.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                else result.Append((char)b);
            }
            return Encoding.ASCII.GetBytes(result.Append(')').ToString());
        }

        private static string Shorten(string text, int max)
        {
            text = Regex.Replace(text, "\\s+", " ");
            return text.Length <= max ? text : text.Substring(0, max - 1).TrimEnd() + "…";
        }

        private static string Number(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A zlib stream, as FlateDecode expects: the two-byte header, the raw deflate data and the
        /// Adler-32 checksum of the uncompressed bytes, most significant byte first.
        /// </summary>
        private static byte[] Zlib(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                output.WriteByte(0x78);
                output.WriteByte(0x9C);
                using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress, true))
                    deflate.Write(data, 0, data.Length);
                uint a = 1, b = 0;
                for (int i = 0; i < data.Length; )
                {
                    // 5552 bytes is the longest run before the sums can overflow 32 bits.
                    int end = Math.Min(data.Length, i + 5552);
                    for (; i < end; i++) { a += data[i]; b += a; }
                    a %= 65521;
                    b %= 65521;
                }
                uint adler = (b << 16) | a;
                output.WriteByte((byte)(adler >> 24));
                output.WriteByte((byte)(adler >> 16));
                output.WriteByte((byte)(adler >> 8));
                output.WriteByte((byte)adler);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Numbered PDF objects gathered in memory; Finish lays them out with the cross-reference
        /// table and trailer.
        /// </summary>
        private sealed class PdfWriter
        {
            private readonly List<byte[]> objects = new List<byte[]>();

            internal int Reserve()
            {
                objects.Add(null);
                return objects.Count;
            }

            internal int Add(byte[] body)
            {
                objects.Add(body);
                return objects.Count;
            }

            internal void Set(int id, byte[] body) { objects[id - 1] = body; }

            internal static byte[] Stream(string dictionary, byte[] data)
            {
                byte[] head = Encoding.ASCII.GetBytes("<< " + dictionary + "/Length " + data.Length + " >>\nstream\n");
                byte[] tail = Encoding.ASCII.GetBytes("\nendstream");
                byte[] result = new byte[head.Length + data.Length + tail.Length];
                Buffer.BlockCopy(head, 0, result, 0, head.Length);
                Buffer.BlockCopy(data, 0, result, head.Length, data.Length);
                Buffer.BlockCopy(tail, 0, result, head.Length + data.Length, tail.Length);
                return result;
            }

            internal byte[] Finish(int root, int info)
            {
                using (MemoryStream output = new MemoryStream())
                {
                    // The second line's bytes above 127 tell readers the file holds binary data.
                    Write(output, "%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
                    long[] offsets = new long[objects.Count];
                    for (int i = 0; i < objects.Count; i++)
                    {
                        offsets[i] = output.Position;
                        Write(output, (i + 1) + " 0 obj\n");
                        output.Write(objects[i], 0, objects[i].Length);
                        Write(output, "\nendobj\n");
                    }
                    long xref = output.Position;
                    // Every cross-reference entry is exactly 20 bytes, ending in space and newline.
                    StringBuilder table = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                    foreach (long offset in offsets) table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                    table.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root " + root + " 0 R /Info " + info
                        + " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                    Write(output, table.ToString());
                    return output.ToArray();
                }
            }

            private static void Write(Stream output, string text)
            {
                byte[] bytes = Encoding.GetEncoding(28591).GetBytes(text);
                output.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Writes the diagram as SVG in world units, over the same bounds and white sheet as the
        /// PNG: arrows along the canvas's own routes first, then the blocks on top, laid out as
        /// the canvas draws them (FlowCanvas DrawNode, DrawEdge, DrawBranchLabel).
        /// </summary>
        internal static void ExportSvg(FlowCanvas canvas, string path)
        {
            Diagram diagram = canvas.Diagram;
            if (diagram == null || diagram.Nodes.Count == 0) throw new InvalidOperationException("Aggiungi almeno un blocco prima di esportare.");
            RectangleF bounds = canvas.GetExportContentBounds();
            bounds.Inflate(52f, 52f);
            Dictionary<string, FlowNode> nodes = new Dictionary<string, FlowNode>();
            foreach (FlowNode node in diagram.Nodes) if (node.Id != null && !nodes.ContainsKey(node.Id)) nodes.Add(node.Id, node);

            // No automatic indenting: spaces between the lines of a text would shift its centring.
            // Each arrow and block starts its own line instead.
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
            using (Bitmap measureBitmap = new Bitmap(1, 1))
            using (Graphics measure = Graphics.FromImage(measureBitmap))
            using (Font body = new Font("Segoe UI", 15.333F, FontStyle.Regular, GraphicsUnit.Pixel))
            using (Font decision = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel))
            using (Font terminal = new Font("Segoe UI", 15.333F, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font label = new Font("Segoe UI", 10.667F, FontStyle.Bold, GraphicsUnit.Pixel))
            using (XmlWriter svg = XmlWriter.Create(path, settings))
            {
                const string ns = "http://www.w3.org/2000/svg";
                svg.WriteStartDocument();
                svg.WriteStartElement("svg", ns);
                svg.WriteAttributeString("width", Number(bounds.Width));
                svg.WriteAttributeString("height", Number(bounds.Height));
                svg.WriteAttributeString("viewBox", Number(bounds.X) + " " + Number(bounds.Y) + " "
                    + Number(bounds.Width) + " " + Number(bounds.Height));
                svg.WriteAttributeString("font-family", "'Segoe UI', Arial, sans-serif");
                svg.WriteElementString("title", ns, Clean(string.IsNullOrWhiteSpace(diagram.Title) ? "Diagramma" : diagram.Title));
                svg.WriteStartElement("rect", ns);
                Attributes(svg, "x", Number(bounds.X), "y", Number(bounds.Y), "width", Number(bounds.Width),
                    "height", Number(bounds.Height), "fill", "#FFFFFF");
                svg.WriteEndElement();

                foreach (FlowEdge edge in diagram.Edges)
                {
                    FlowNode source, target;
                    if (edge.From == null || edge.To == null || !nodes.TryGetValue(edge.From, out source)
                        || !nodes.TryGetValue(edge.To, out target)) continue;
                    IReadOnlyList<PointF> route = canvas.GetExportRoute(source, target, edge.Branch);
                    if (route.Count < 2) continue;
                    svg.WriteWhitespace("\n");
                    bool branch = edge.Branch == "true" || edge.Branch == "false";
                    string color = branch ? source.GetBranchColor(edge.Branch) : "#96A5BB";
                    svg.WriteStartElement("path", ns);
                    Attributes(svg, "d", Route(route), "fill", "none", "stroke", color, "stroke-width", "1.8",
                        "stroke-linecap", "round", "stroke-linejoin", "round");
                    svg.WriteEndElement();
                    PointF tip = route[route.Count - 1], previous = route[route.Count - 2];
                    float dx = tip.X - previous.X, dy = tip.Y - previous.Y, length = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (length >= .1f)
                    {
                        // The same head as the canvas: 8 units long, wings 0.48 of that to each side.
                        dx /= length; dy /= length;
                        svg.WriteStartElement("polygon", ns);
                        Attributes(svg, "points", Point(tip) + " "
                            + Point(new PointF(tip.X - dx * 8 - dy * 3.84f, tip.Y - dy * 8 + dx * 3.84f)) + " "
                            + Point(new PointF(tip.X - dx * 8 + dy * 3.84f, tip.Y - dy * 8 - dx * 3.84f)), "fill", color);
                        svg.WriteEndElement();
                    }
                    // A label keeps the branch's own colour; without one it takes the theme's green or red.
                    if (branch) BranchLabel(svg, route, source, edge.Branch,
                        (edge.Branch == "true" ? source.TrueColor : source.FalseColor) != null ? color
                        : edge.Branch == "true" ? "#209265" : "#D64045");
                }

                foreach (FlowNode node in diagram.Nodes)
                {
                    RectangleF b = FlowCanvas.GetNodeBounds(node);
                    svg.WriteWhitespace("\n");
                    svg.WriteStartElement("g", ns);
                    svg.WriteStartElement(node.Kind == NodeKind.Decision || IoInstruction.IsIo(node.Kind) ? "polygon" : "rect", ns);
                    if (node.Kind == NodeKind.Decision)
                        svg.WriteAttributeString("points", Point(new PointF(b.X + b.Width / 2, b.Top)) + " "
                            + Point(new PointF(b.Right, b.Y + b.Height / 2)) + " " + Point(new PointF(b.X + b.Width / 2, b.Bottom))
                            + " " + Point(new PointF(b.Left, b.Y + b.Height / 2)));
                    else if (IoInstruction.IsIo(node.Kind))
                        svg.WriteAttributeString("points", Point(new PointF(b.Left + 19, b.Top)) + " "
                            + Point(new PointF(b.Right, b.Top)) + " " + Point(new PointF(b.Right - 19, b.Bottom))
                            + " " + Point(new PointF(b.Left, b.Bottom)));
                    else
                    {
                        float radius = node.Kind == NodeKind.Start || node.Kind == NodeKind.End ? Math.Min(29, b.Height / 2) : 11;
                        Attributes(svg, "x", Number(b.X), "y", Number(b.Y), "width", Number(b.Width),
                            "height", Number(b.Height), "rx", Number(radius));
                    }
                    // The sheet is drawn in the light theme's colours whatever the current theme:
                    // Inizio and Fine tinted, Input and Output washed with 8% of their type colour.
                    Color type = TypeColor(IoInstruction.VisualKind(node));
                    Color sheet = node.Kind == NodeKind.Start ? Color.FromArgb(244, 253, 249)
                        : node.Kind == NodeKind.End ? Color.FromArgb(248, 249, 252) : Color.White;
                    if (IoInstruction.IsIo(node.Kind)) sheet = UiMotion.Blend(sheet, type, 0.08f);
                    Attributes(svg, "fill", Hex(sheet), "stroke", "#D6D6DC", "stroke-width", "1.15");
                    svg.WriteEndElement();
                    string text = FlowSizing.Text(node);
                    if (string.IsNullOrWhiteSpace(text)) text = node.Kind == NodeKind.Start ? "Inizio" : node.Kind == NodeKind.End ? "Fine" : "";
                    if (node.Kind == NodeKind.Start || node.Kind == NodeKind.End)
                    {
                        // The 20-unit badge at the capsule's left: a play mark for Inizio, a stop
                        // square for Fine. The text starts at +47 to clear it.
                        float x = b.X + 22, y = b.Y + b.Height / 2 - 10;
                        svg.WriteStartElement("circle", ns);
                        Attributes(svg, "cx", Number(x + 10), "cy", Number(y + 10), "r", "10", "fill", Hex(type), "fill-opacity", "0.08");
                        svg.WriteEndElement();
                        svg.WriteStartElement(node.Kind == NodeKind.Start ? "polygon" : "rect", ns);
                        if (node.Kind == NodeKind.Start)
                            svg.WriteAttributeString("points", Point(new PointF(x + 8, y + 5)) + " " + Point(new PointF(x + 8, y + 15))
                                + " " + Point(new PointF(x + 15, y + 10)));
                        else Attributes(svg, "x", Number(x + 6), "y", Number(y + 6), "width", "8", "height", "8");
                        svg.WriteAttributeString("fill", Hex(type));
                        svg.WriteEndElement();
                        WriteText(svg, measure, terminal, Clean(text), new RectangleF(b.X + 47, b.Y + 5, b.Width - 63, b.Height - 10), "bold", "#1C1C21");
                    }
                    else if (node.Kind == NodeKind.Decision)
                    {
                        WriteText(svg, measure, label, "CONDIZIONE", FlowSizing.DecisionTitle(b), "bold", Hex(type));
                        WriteText(svg, measure, decision, Clean(text), FlowSizing.DecisionBody(b), null, "#1C1C21");
                    }
                    else
                    {
                        float inset = IoInstruction.IsIo(node.Kind) ? 30 : 18;
                        string caption = node.Kind == NodeKind.Process ? "OPERAZIONE" : !IoInstruction.Separate ? "INPUT / OUTPUT"
                            : node.Kind == NodeKind.Input ? "INPUT" : "OUTPUT";
                        WriteText(svg, measure, label, caption, new RectangleF(b.X + inset, b.Y + 14, b.Width - inset * 2, 14), "bold", Hex(type));
                        WriteText(svg, measure, body, Clean(text), new RectangleF(b.X + inset, b.Y + 31, b.Width - inset * 2, b.Height - 43), null, "#1C1C21");
                    }
                    svg.WriteEndElement();
                }
                svg.WriteWhitespace("\n");
                svg.WriteEndElement();
                svg.WriteEndDocument();
            }
        }

        /// <summary>
        /// Mirrors the canvas's branch label: 55% along the first segment but at most 35 units,
        /// raised above horizontal exits and moved right of vertical ones.
        /// </summary>
        private static void BranchLabel(XmlWriter svg, IReadOnlyList<PointF> route, FlowNode source, string branch, string color)
        {
            PointF start = route[0], end = route[1];
            float dx = end.X - start.X, dy = end.Y - start.Y, length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < .1f) return;
            float distance = Math.Min(length * .55f, 35f);
            PointF anchor = new PointF(start.X + dx / length * distance, start.Y + dy / length * distance);
            if (Math.Abs(dx) > Math.Abs(dy)) anchor.Y -= 14; else anchor.X += 17;
            string label = Clean(source.GetBranchLabel(branch));
            float width = FlowCanvas.GetBranchLabelWidth(label);
            const string ns = "http://www.w3.org/2000/svg";
            svg.WriteStartElement("rect", ns);
            Attributes(svg, "x", Number(anchor.X - width / 2), "y", Number(anchor.Y - 10), "width", Number(width),
                "height", "20", "rx", "7", "fill", "#FDFEFF");
            svg.WriteEndElement();
            svg.WriteStartElement("text", ns);
            Attributes(svg, "x", Number(anchor.X), "y", Number(anchor.Y + 4.2f), "text-anchor", "middle",
                "font-size", "12", "font-weight", "bold", "fill", color);
            svg.WriteString(label);
            svg.WriteEndElement();
        }

        /// <summary>
        /// Wraps the text at word boundaries to the area's width, measured with the font the
        /// blocks are sized with, and centres the lines both ways.
        /// </summary>
        private static void WriteText(XmlWriter svg, Graphics measure, Font font, string text, RectangleF area, string weight, string color)
        {
            List<string> lines = new List<string>();
            foreach (string paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && measure.MeasureString(candidate, font).Width > area.Width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else line = candidate;
                }
                lines.Add(line);
            }
            float height = font.GetHeight(measure);
            float top = area.Y + (area.Height - height * lines.Count) / 2;
            svg.WriteStartElement("text", "http://www.w3.org/2000/svg");
            Attributes(svg, "x", Number(area.X + area.Width / 2), "y", Number(top), "text-anchor", "middle",
                "font-size", Number(font.Size), "fill", color);
            if (weight != null) svg.WriteAttributeString("font-weight", weight);
            // Spaces the user typed are kept as written instead of collapsing into one.
            svg.WriteAttributeString("xml", "space", "http://www.w3.org/XML/1998/namespace", "preserve");
            for (int i = 0; i < lines.Count; i++)
            {
                svg.WriteStartElement("tspan", "http://www.w3.org/2000/svg");
                // Each line's baseline sits about three quarters of a line down its own row.
                Attributes(svg, "x", Number(area.X + area.Width / 2), "y", Number(top + height * i + height * .76f));
                svg.WriteString(lines[i]);
                svg.WriteEndElement();
            }
            svg.WriteEndElement();
        }

        /// <summary>
        /// The route as SVG path data, each inner corner rounded like the canvas does: cut by up
        /// to 10 units, at most half of either neighbouring segment.
        /// </summary>
        private static string Route(IReadOnlyList<PointF> points)
        {
            StringBuilder data = new StringBuilder("M ").Append(Point(points[0]));
            for (int i = 1; i < points.Count - 1; i++)
            {
                PointF previous = points[i - 1], corner = points[i], next = points[i + 1];
                float before = Distance(previous, corner), after = Distance(corner, next);
                if (before < .1f || after < .1f) continue;
                float cut = Math.Min(10f, Math.Min(before / 2, after / 2));
                PointF entry = new PointF(corner.X + (previous.X - corner.X) / before * cut, corner.Y + (previous.Y - corner.Y) / before * cut);
                PointF exit = new PointF(corner.X + (next.X - corner.X) / after * cut, corner.Y + (next.Y - corner.Y) / after * cut);
                data.Append(" L ").Append(Point(entry)).Append(" C ").Append(Point(corner)).Append(' ')
                    .Append(Point(corner)).Append(' ').Append(Point(exit));
            }
            return data.Append(" L ").Append(Point(points[points.Count - 1])).ToString();
        }

        private static float Distance(PointF a, PointF b)
        {
            return (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }

        /// <summary>
        /// The canvas's type colours in the light theme, the one the white export sheet matches.
        /// </summary>
        private static Color TypeColor(NodeKind kind)
        {
            return kind == NodeKind.Start ? Color.FromArgb(32, 146, 101)
                : kind == NodeKind.End ? Color.FromArgb(102, 115, 138)
                : kind == NodeKind.Input ? Color.FromArgb(50, 133, 186)
                : kind == NodeKind.Output ? Color.FromArgb(129, 75, 206)
                : kind == NodeKind.Decision ? Color.FromArgb(173, 118, 30)
                : Color.FromArgb(52, 110, 230);
        }

        private static string Hex(Color color) { return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2"); }

        private static string Point(PointF point) { return Number(point.X) + "," + Number(point.Y); }

        private static void Attributes(XmlWriter svg, params string[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2) svg.WriteAttributeString(pairs[i], pairs[i + 1]);
        }

        // XML cannot hold control characters other than tab and line breaks.
        private static string Clean(string text)
        {
            return Regex.Replace(text ?? "", "[\\x00-\\x08\\x0B\\x0C\\x0E-\\x1F\\uFFFE\\uFFFF]", "");
        }

        internal static void ExportPng(FlowCanvas canvas, string path)
        {
            canvas.ExportPng(path);
        }
    }
}
