/*
 * Drives a FlowCanvas hosted on a shown form through the same entry points the interface uses:
 * pointer handlers reached by a subclass, palette and clipboard calls, and the selection and zoom
 * setters. Each test builds a fresh Desk holding the four-block Sample. The Desk's hooks record
 * one cloned snapshot per DiagramChanging, count DiagramChanged and SelectionChanged notices, and
 * collect every status message. AssertOneEdit then checks that an action produced exactly one
 * snapshot of the prior document and one change notice. Point helpers work in world coordinates
 * and convert to client pixels only when they build a mouse event, so the tests do not depend on
 * the current pan or zoom.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Drasaza.Tests.Windows;

namespace Drasaza.Tests
{
    public class CanvasTests
    {
        // The pointer reaches the canvas through its own handlers, with the world point of a block.
        private sealed class Sheet : FlowCanvas
        {
            internal void Press(PointF world) { OnMouseDown(Args(world)); }
            internal void Drag(PointF world) { OnMouseMove(Args(world)); }
            internal void Release(PointF world) { OnMouseUp(Args(world)); }
            /// <summary>
            /// Press and release land on the same point with no move between them; the connect
            /// tests use this to pick a target block.
            /// </summary>
            internal void Tap(PointF world) { Press(world); Release(world); }
            private MouseEventArgs Args(PointF world)
            {
                // MouseEventArgs takes whole pixels, so the client point is rounded and the world
                // point the canvas recovers can be off by up to half a pixel on each axis, divided
                // by the zoom.
                PointF p = WorldToClient(world);
                return new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(p.X), (int)Math.Round(p.Y), 0);
            }
        }

        // The canvas on a shown form, joined as MainForm joins it: DiagramChanging takes the undo
        // snapshot before the edit, DiagramChanged follows it.
        private sealed class Desk : IDisposable
        {
            /// <summary>
            /// A fixed 1000 by 700 client area gives the docked canvas a known size for the points
            /// later derived from ClientSize.
            /// </summary>
            internal readonly Form Form = new Form { ClientSize = new Size(1000, 700), StartPosition = FormStartPosition.Manual };
            internal readonly Sheet Canvas = new Sheet { Dock = DockStyle.Fill };
            /// <summary>
            /// Each entry is a DiagramIO.Clone taken in DiagramChanging, so it keeps the document
            /// as it stood before the edit even after the canvas changes its own Diagram.
            /// </summary>
            internal readonly List<Diagram> Snapshots = new List<Diagram>();
            internal readonly List<string> Status = new List<string>();
            /// <summary>
            /// Changed counts DiagramChanged notices and Selections counts SelectionChanged
            /// notices, both counted from the moment the hooks are attached.
            /// </summary>
            internal int Changed, Selections;
            internal Diagram Document { get { return Canvas.Diagram; } }

            internal Desk()
            {
                Form.Controls.Add(Canvas);
                // Show creates the window handle, so the canvas has a real client size before the
                // document is set.
                Form.Show();
                Canvas.Diagram = Sample();
                // The hooks are attached only after the first Diagram assignment, so whatever that
                // load raises is left out of the counts the tests check.
                Canvas.DiagramChanging += (s, e) => Snapshots.Add(DiagramIO.Clone(Canvas.Diagram));
                Canvas.DiagramChanged += (s, e) => Changed++;
                Canvas.SelectionChanged += (s, e) => Selections++;
                Canvas.StatusChanged += (s, e) => Status.Add(e.Message);
            }

            /// <summary>
            /// Single throws unless exactly one node has the id, so a missing or duplicated block
            /// fails the test loudly.
            /// </summary>
            internal FlowNode Node(string id) { return Document.Nodes.Single(n => n.Id == id); }
            internal PointF Center(string id) { RectangleF b = FlowCanvas.GetNodeBounds(Node(id)); return new PointF(b.X + b.Width / 2, b.Y + b.Height / 2); }
            /// <summary>
            /// Arrows become sorted "from&gt;to" strings, so comparisons ignore edge order and ids;
            /// the Sample gives "a&gt;e", "s&gt;a".
            /// </summary>
            internal string[] Links() { return Document.Edges.Select(e => e.From + ">" + e.To).OrderBy(x => x).ToArray(); }

            // One edit: one snapshot of the document as it was, then one change notice.
            internal void AssertOneEdit(int nodesBefore, int edgesBefore)
            {
                Assert.Single(Snapshots);
                Assert.Equal(1, Changed);
                // The snapshot must hold the counts passed in, which proves it was taken before
                // the edit rather than after it.
                Assert.Equal(nodesBefore, Snapshots[0].Nodes.Count);
                Assert.Equal(edgesBefore, Snapshots[0].Edges.Count);
            }

            public void Dispose() { Form.Dispose(); }
        }

        // Start above a, a above End, a free block b to the right.
        private static Diagram Sample()
        {
            var d = new Diagram { Title = "Prova" };
            d.Nodes.Add(new FlowNode { Id = "s", Kind = NodeKind.Start, Text = "Inizio", X = 318, Y = 40 });
            d.Nodes.Add(new FlowNode { Id = "a", Kind = NodeKind.Process, Text = "x = 1", X = 294, Y = 160 });
            d.Nodes.Add(new FlowNode { Id = "e", Kind = NodeKind.End, Text = "Fine", X = 318, Y = 320 });
            // b sits at X 700, well right of the column at 294 to 318, and starts with no arrows.
            d.Nodes.Add(new FlowNode { Id = "b", Kind = NodeKind.Process, Text = "y = 2", X = 700, Y = 160 });
            d.Edges.Add(new FlowEdge { Id = "s_a", From = "s", To = "a" });
            d.Edges.Add(new FlowEdge { Id = "a_e", From = "a", To = "e" });
            return d;
        }

        [Fact]
        public void PaletteClickAddsAFreeBlockAndSelectsIt()
        {
            using (var desk = new Desk())
            {
                // AddLooseNode both edits and selects; the edge check confirms that the new block
                // is not wired into the s, a, e path.
                FlowNode added = desk.Canvas.AddLooseNode(NodeKind.Process);
                desk.AssertOneEdit(4, 2);
                Assert.Contains(added, desk.Document.Nodes);
                Assert.Equal(added.Id, desk.Canvas.SelectedNodeId);
                Assert.DoesNotContain(desk.Document.Edges, e => e.From == added.Id || e.To == added.Id);
            }
        }

        [Fact]
        public void ClickingABlockWhileConnectingLinksIt()
        {
            using (var desk = new Desk())
            {
                // Connecting mode starts from b; the tap on End's centre completes the link, and
                // the new arrow becomes the selected edge.
                desk.Canvas.BeginConnect("b", "next");
                Assert.True(desk.Canvas.IsConnecting);
                desk.Canvas.Tap(desk.Center("e"));
                desk.AssertOneEdit(4, 2);
                Assert.Contains("b>e", desk.Links());
                Assert.False(desk.Canvas.IsConnecting);
                Assert.Equal("b", desk.Document.Edges.Single(e => e.Id == desk.Canvas.SelectedEdgeId).From);
            }
        }

        [Fact]
        public void AConnectionOntoStartIsRefused()
        {
            using (var desk = new Desk())
            {
                desk.Canvas.BeginConnect("b", "next");
                // Start is refused as a target: no snapshot is taken, the arrows stay as loaded, a
                // status message gives the reason, and connecting mode stays on so another block
                // can be picked.
                desk.Canvas.Tap(desk.Center("s"));
                Assert.Empty(desk.Snapshots);
                Assert.Equal(new[] { "a>e", "s>a" }, desk.Links());
                Assert.Equal("Inizio apre il diagramma: scegli un altro blocco di arrivo.", desk.Status.Last());
                Assert.True(desk.Canvas.IsConnecting);
            }
        }

        [Fact]
        public void DraggingAnArrowheadOntoAnotherBlockReconnectsIt()
        {
            using (var desk = new Desk())
            {
                desk.Canvas.SelectEdge("a_e");
                // The handle of a selected arrow sits 12 units back from its tip, above End.
                RectangleF end = FlowCanvas.GetNodeBounds(desk.Node("e"));
                // The press lands at End's horizontal centre, 14 world units above its top edge,
                // so it has to hit that handle for the drag to move the arrow's end.
                desk.Canvas.Press(new PointF(end.X + end.Width / 2, end.Top - 14));
                desk.Canvas.Drag(desk.Center("b"));
                desk.Canvas.Release(desk.Center("b"));
                desk.AssertOneEdit(4, 2);
                Assert.Equal("b", desk.Document.Edges.Single(e => e.Id == "a_e").To);
                Assert.Equal("a_e", desk.Canvas.SelectedEdgeId);
            }
        }

        [Fact]
        public void DeletingASelectedArrowDisconnectsTheBlocks()
        {
            using (var desk = new Desk())
            {
                desk.Canvas.SelectEdge("a_e");
                // With an arrow selected, DeleteSelection removes only that arrow and leaves all
                // four blocks.
                desk.Canvas.DeleteSelection();
                desk.AssertOneEdit(4, 2);
                Assert.Equal(new[] { "s>a" }, desk.Links());
                Assert.Equal(4, desk.Document.Nodes.Count);
            }
        }

        [Fact]
        public void DeletingABlockTakesItsArrows()
        {
            using (var desk = new Desk())
            {
                desk.Canvas.SelectNode("a");
                // Removing a also removes both arrows that touch it, s_a and a_e, and leaves no
                // arrows at all. The path is not rejoined here, unlike the trash drop.
                desk.Canvas.DeleteSelection();
                desk.AssertOneEdit(4, 2);
                Assert.DoesNotContain(desk.Document.Nodes, n => n.Id == "a");
                Assert.Empty(desk.Document.Edges);
                Assert.Equal(0, desk.Canvas.SelectionCount);
            }
        }

        [Fact]
        public void DuplicatingCopiesTheGroupWithItsInnerArrow()
        {
            using (var desk = new Desk())
            {
                desk.Canvas.SelectNodes(new[] { "a", "e" });
                // DuplicateSelected returns the first copy. a at (294, 160) lands at (330, 196),
                // 36 units right and 36 down, and the copies replace the originals as the
                // selection. Only a_e lies wholly inside the group, so one inner arrow is copied
                // and the count goes from 2 to 3; s_a, which enters from outside the group, is not
                // copied.
                FlowNode first = desk.Canvas.DuplicateSelected();
                desk.AssertOneEdit(4, 2);
                string[] copies = desk.Canvas.SelectedNodeIds.ToArray();
                Assert.Equal(2, copies.Length);
                Assert.DoesNotContain("a", copies);
                Assert.Equal(new PointF(330, 196), new PointF(first.X, first.Y));
                Assert.Single(desk.Document.Edges, e => copies.Contains(e.From) && copies.Contains(e.To));
                Assert.Equal(3, desk.Document.Edges.Count);
            }
        }

        [Fact]
        public void CopiedBlocksPasteWithNewIdsAndTheirInnerArrow()
        {
            using (var desk = new Desk())
            {
                desk.Canvas.SelectNodes(new[] { "a", "e" });
                // Copying leaves the document unchanged, so no snapshot is taken; only the paste
                // counts as the single edit.
                Assert.True(desk.Canvas.CopySelection());
                Assert.Empty(desk.Snapshots);
                Assert.True(desk.Canvas.PasteSelection());
                desk.AssertOneEdit(4, 2);
                string[] pasted = desk.Canvas.SelectedNodeIds.ToArray();
                Assert.Equal(2, pasted.Length);
                // The pasted ids must differ from all four Sample ids, while their texts show that
                // they are copies of a and e.
                Assert.Empty(pasted.Intersect(new[] { "s", "a", "e", "b" }));
                Assert.Equal(new[] { "Fine", "x = 1" }, desk.Document.Nodes.Where(n => pasted.Contains(n.Id)).Select(n => n.Text).OrderBy(t => t));
                Assert.Single(desk.Document.Edges, e => pasted.Contains(e.From) && pasted.Contains(e.To));
            }
        }

        [Fact]
        public void APaletteBlockDroppedOnAnArrowJoinsThePath()
        {
            using (var desk = new Desk())
            {
                // The middle of the arrow from a down to End.
                RectangleF a = FlowCanvas.GetNodeBounds(desk.Node("a"));
                // The palette preview methods take client points, so the world point is converted.
                // Thirty-five units below a's bottom edge falls on the arrow between a (Y 160) and
                // End (Y 320).
                Point drop = Point.Round(desk.Canvas.WorldToClient(new PointF(a.X + a.Width / 2, a.Bottom + 35)));
                desk.Canvas.BeginPalettePreview(NodeKind.Output, drop);
                desk.Canvas.MovePalettePreview(drop);
                // The commit splits a_e around the new Output block: a now points to it and it
                // points to End, while s>a is untouched.
                desk.Canvas.CommitPaletteDrop();
                desk.AssertOneEdit(4, 2);
                FlowNode added = desk.Document.Nodes.Single(n => n.Kind == NodeKind.Output);
                Assert.Equal(new[] { "a>" + added.Id, added.Id + ">e", "s>a" }.OrderBy(x => x), desk.Links());
                Assert.Equal(added.Id, desk.Canvas.SelectedNodeId);
            }
        }

        [Fact]
        public void ALiftedBlockDroppedOnTheTrashIsDeletedAndThePathRejoined()
        {
            using (var desk = new Desk())
            {
                desk.Canvas.Press(desk.Center("a"));
                // The block lifts after a 1.4 s hold, driven by the canvas's timers.
                var clock = Stopwatch.StartNew();
                // DoEvents pumps the form's messages on the test thread so the canvas timers can
                // fire. The loop gives up after 5 seconds, and the assertion that follows then
                // fails.
                while (!desk.Status.Any(s => s.StartsWith("Blocco sollevato")) && clock.ElapsedMilliseconds < 5000) { Application.DoEvents(); Thread.Sleep(15); }
                Assert.Contains(desk.Status, s => s.StartsWith("Blocco sollevato"));
                Size size = desk.Canvas.ClientSize;
                // The trash point is horizontally centred and 60 pixels above the canvas bottom,
                // converted to world units for Drag and Release.
                PointF trash = desk.Canvas.ClientToWorld(new Point(size.Width / 2, size.Height - 60));
                desk.Canvas.Drag(trash);
                desk.Canvas.Release(trash);
                desk.AssertOneEdit(4, 2);
                // The snapshot holds the block where the drag began, so undo puts it back there.
                FlowNode before = desk.Snapshots[0].Nodes.Single(n => n.Id == "a");
                Assert.Equal(new PointF(294, 160), new PointF(before.X, before.Y));
                Assert.DoesNotContain(desk.Document.Nodes, n => n.Id == "a");
                // With a gone, its incoming and outgoing arrows collapse into one arrow from Start
                // to End.
                Assert.Equal(new[] { "s>e" }, desk.Links());
            }
        }

        [Fact]
        public void SelectionChangesAreReportedOnceAndKeepNodesAndArrowsApart()
        {
            using (var desk = new Desk())
            {
                // The unknown id is dropped and a single notice is raised; selecting a again then
                // changes nothing and raises no notice.
                desk.Canvas.SelectNodes(new[] { "a", "missing" });
                Assert.Equal(1, desk.Selections);
                Assert.Equal("a", desk.Canvas.SelectedNodeId);
                desk.Canvas.SelectNode("a");
                Assert.Equal(1, desk.Selections);
                // Selecting an arrow clears the block selection, so SelectionCount falls to 0 and
                // the notice count rises to 2.
                desk.Canvas.SelectEdge("a_e");
                Assert.Equal(2, desk.Selections);
                Assert.Equal(0, desk.Canvas.SelectionCount);
                desk.Canvas.SelectNodes(new[] { "a", "b" });
                Assert.Null(desk.Canvas.SelectedEdgeId);
                // SelectedNodeId stays null while two blocks are selected, and the earlier arrow
                // selection is cleared.
                Assert.Null(desk.Canvas.SelectedNodeId);
                Assert.Equal(2, desk.Canvas.SelectionCount);
                // A new document keeps only the selected blocks it still holds.
                var next = Sample(); next.Nodes.RemoveAll(n => n.Id == "b");
                desk.Canvas.Diagram = next;
                Assert.Equal("a", desk.Canvas.SelectedNodeId);
                // The four notices are one for a, one for the arrow, one for a and b, and one when
                // the new document drops b.
                Assert.Equal(4, desk.Selections);
            }
        }

        [Theory]
        [InlineData(10f, 2.5f)]
        [InlineData(0.01f, 0.18f)]
        [InlineData(1.5f, 1.5f)]
        public void ZoomStaysWithinLimitsAroundTheViewCentre(float requested, float expected)
        {
            using (var desk = new Desk())
            {
                int views = 0;
                desk.Canvas.ViewChanged += (s, e) => views++;
                Point middle = new Point(desk.Canvas.ClientSize.Width / 2, desk.Canvas.ClientSize.Height / 2);
                PointF center = desk.Canvas.ClientToWorld(middle);
                // Zoom is clamped to the range 0.18 to 2.5, as the cases 10, 0.01 and the in-range
                // 1.5 show. Each set raises ViewChanged once and keeps the world point under the
                // client centre equal to one decimal.
                desk.Canvas.Zoom = requested;
                Assert.Equal(expected, desk.Canvas.Zoom, 4);
                Assert.Equal(1, views);
                PointF after = desk.Canvas.ClientToWorld(middle);
                Assert.Equal(center.X, after.X, 1);
                Assert.Equal(center.Y, after.Y, 1);
            }
        }

        [Fact]
        public void TheExamplesPreviewShowsTheChosenExampleWithoutTakingInput()
        {
            using (var dialog = new ExamplesDialog())
            {
                // Single requires exactly one FlowCanvas among the controls that All yields for
                // the dialog.
                FlowCanvas preview = All(dialog).OfType<FlowCanvas>().Single();
                // The preview is disabled so it takes no input, it shows the first entry of
                // Examples.All(), and with nothing chosen Selected stays null.
                Assert.False(preview.Enabled);
                Assert.Equal(Examples.All()[0].Title, preview.Diagram.Title);
                Assert.Null(dialog.Selected);
            }
        }
    }
}
