using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Drasaza
{
    /// <summary>
    /// Input and Output blocks as the editor shows them. While Separate is off there is one I/O
    /// block, written "leggi x" or "stampa x": the verb picks the kind, and the rest is the block's
    /// text (a variable name to read, or an expression to print).
    /// </summary>
    public static class IoInstruction
    {
        private static readonly Regex Verb = new Regex(@"^\s*(leggi|stampa)\b\s*(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        private static bool? separate;

        private static string Preference => Path.Combine(Environment.GetEnvironmentVariable("DRASAZA_DATA_DIR") is string directory && !string.IsNullOrWhiteSpace(directory)
            ? directory : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drasaza"), "io-separate.txt");

        /// <summary>
        /// The "Separa Input e Output" preference. A missing or unreadable preference counts as
        /// off; only the exact text "on" turns it on.
        /// </summary>
        public static bool Separate
        {
            get
            {
                if (separate == null)
                {
                    try { separate = File.ReadAllText(Preference).Trim() == "on"; }
                    catch { separate = false; }
                }
                return separate.Value;
            }
            set { separate = value; }
        }

        /// <summary>Saves Separate; returns false instead of throwing when it cannot be written.</summary>
        internal static bool Remember()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Preference));
                File.WriteAllText(Preference, Separate ? "on" : "off");
                return true;
            }
            catch { return false; }
        }

        public static bool IsIo(NodeKind kind)
        {
            return kind == NodeKind.Input || kind == NodeKind.Output;
        }

        /// <summary>The text the editor shows for a block.</summary>
        public static string Editor(FlowNode node)
        {
            if (!IsIo(node.Kind) || Separate) return node.Text ?? "";
            return ((node.Kind == NodeKind.Input ? "leggi " : "stampa ") + (node.Text ?? "")).TrimEnd();
        }

        /// <summary>The text drawn on the block: the draft while one is being typed.</summary>
        public static string Display(FlowNode node)
        {
            return node.PreviewText ?? Editor(node);
        }

        /// <summary>The kind the block is drawn as, following the verb of the draft.</summary>
        public static NodeKind VisualKind(FlowNode node)
        {
            return node.PreviewText == null ? node.Kind : Parse(node, node.PreviewText, out _);
        }

        public static bool Changed(FlowNode node, string editorText)
        {
            NodeKind kind = Parse(node, editorText, out string text);
            return kind != node.Kind || text != (node.Text ?? "");
        }

        public static void Apply(FlowNode node, string editorText)
        {
            node.Kind = Parse(node, editorText, out string text);
            node.Text = text;
        }

        private static NodeKind Parse(FlowNode node, string editorText, out string text)
        {
            text = editorText ?? "";
            if (!IsIo(node.Kind) || Separate) return node.Kind;
            Match match = Verb.Match(text);
            if (!match.Success) return node.Kind;
            text = match.Groups[2].Value.TrimEnd();
            return match.Groups[1].Value.Equals("leggi", StringComparison.OrdinalIgnoreCase) ? NodeKind.Input : NodeKind.Output;
        }
    }
}
