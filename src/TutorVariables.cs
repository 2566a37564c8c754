/*
 * Renames a variable across a diagram by rewriting each block's text token by token. Rename
 * validates both names and uses Names to find defined and used names, so it can refuse to merge
 * two variables. It then rewrites every block except Start and End and counts the blocks that
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Drasaza
{
    internal static class TutorVariables
    {
        /// <summary>
        /// Substitutes identifiers found in names, matched with the dictionary's own comparer.
        /// String literals, including an unterminated tail, and numbers such as 1.5e-3 are copied
        /// whole, so a name never matches inside them; any other character is copied alone. With
        /// names {max: m}, max(max, 1) becomes max(m, 1), because a name followed by ( is left as
        /// is.
        /// </summary>
        internal static string Rewrite(string text, IDictionary<string, string> names)
        {
            StringBuilder output = new StringBuilder();
            text = text ?? "";
            int index = 0;
            while (index < text.Length)
            {
                // start marks where the current token begins; the loop advances at least one
                // character per pass.
                int start = index;
                char current = text[index++];
                if (current == '\'' || current == '"')
                {
                    bool escaped = false;
                    while (index < text.Length)
                    {
                        char next = text[index++];
                        if (escaped) { escaped = false; continue; }
                        if (next == '\\') escaped = true;
                        else if (next == current) break;
                    }
                }
                else if (char.IsDigit(current) || (current == '.' && index < text.Length && char.IsDigit(text[index])))
                {
                    while (index < text.Length && (char.IsDigit(text[index]) || text[index] == '.')) index++;
                    // The exponent is consumed together with its optional sign, so the e in 2e5 is
                    // never read as an identifier.
                    if (index < text.Length && (text[index] == 'e' || text[index] == 'E'))
                    {
                        index++;
                        if (index < text.Length && (text[index] == '+' || text[index] == '-')) index++;
                        while (index < text.Length && char.IsDigit(text[index])) index++;
                    }
                }
                else if (char.IsLetter(current) || current == '_')
                {
                    while (index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] == '_')) index++;
                    string name = text.Substring(start, index - start);
                    int following = index;
                    while (following < text.Length && char.IsWhiteSpace(text[following])) following++;
                    string replacement;
                    if ((following >= text.Length || text[following] != '(') && names.TryGetValue(name, out replacement))
                    {
                        output.Append(replacement);
                        // Skips the verbatim copy below, which would otherwise append the old name
                        // as well.
                        continue;
                    }
                }
                output.Append(text, start, index - start);
            }
            return output.ToString();
        }

        /// <summary>
        /// Collects defined names and, unless definitionsOnly is set, every name an expression
        /// reads, ignoring case; blocks that fail to compile add nothing.
        /// </summary>
        internal static HashSet<string> Names(Diagram document, bool definitionsOnly = false)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FlowNode node in document.Nodes)
            {
                try
                {
                    CompiledBlock compiled = Compiler.Block(node);
                    names.UnionWith(compiled.Definitions());
                    if (!definitionsOnly)
                    {
                        if (compiled.Expression != null) compiled.Expression.ReadVariables(names);
                        foreach (Assignment assignment in compiled.Assignments) assignment.Expression.ReadVariables(names);
                    }
                }
                catch (FlowException) { }
            }
            return names;
        }

        internal static int Rename(Diagram document, string oldName, string newName)
        {
            if (!ExpressionLanguage.Identifier(oldName) || !ExpressionLanguage.Identifier(newName))
                throw new FlowException("Scegli nomi validi: una lettera o _ iniziale, poi lettere, cifre o _. Non usare parole riservate.");
            // The merge check runs only when the names differ beyond case and oldName is defined
            // somewhere, so eta to Eta only changes spelling. The replacement ignores case, so
            // every casing of oldName is rewritten.
            if (!string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase) &&
                Names(document, true).Contains(oldName) && Names(document, false).Contains(newName))
                throw new FlowException("Il nome " + newName + " è già usato da un altro dato. Scegli un nome libero per non unire due variabili diverse.");
            int changed = 0;
            Dictionary<string, string> replacement = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { oldName, newName } };
            foreach (FlowNode node in document.Nodes.Where(n => n.Kind != NodeKind.Start && n.Kind != NodeKind.End))
            {
                string updated = Rewrite(node.Text, replacement);
                // Counts changed blocks, not occurrences.
                if (updated != node.Text) { node.Text = updated; changed++; }
            }
            return changed;
        }
    }
}
