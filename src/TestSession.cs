/*
 * Runs a diagram against a scripted test, feeding input lines to the Interpreter whenever it waits
 * and comparing its output lines with the expected lines once it completes. Callers call Tick
 * repeatedly; once Finish has stored a TestResult, later calls return true at once.
 */
using System;
using System.Linq;

namespace Drasaza
{
    internal sealed class TestResult
    {
        internal bool Passed;
        internal string Title;
        internal string Message;
        internal string[] Actual;
        internal int Steps;
    }

    internal sealed class TestSession
    {
        internal readonly Interpreter Runner;
        internal TestResult Result { get; private set; }
        private readonly string[] inputs;
        private readonly string[] expected;
        private int consumed;

        internal TestSession(Diagram document, string inputText, string expectedText)
        {
            Runner = new Interpreter(document, 10000);
            inputs = Lines(inputText);
            expected = Lines(expectedText);
        }

        /// <summary>
        /// Null or empty text gives no lines. CRLF and CR become LF, one trailing newline is
        /// dropped, and a line holding just two double quotes stands for an empty value.
        /// "3\r\n5\r\n" gives 3 and 5, while a lone newline gives one empty line.
        /// </summary>
        internal static string[] Lines(string text)
        {
            if (string.IsNullOrEmpty(text)) return new string[0];
            string normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
            if (normalized.EndsWith("\n", StringComparison.Ordinal)) normalized = normalized.Substring(0, normalized.Length - 1);
            return normalized.Split('\n').Select(delegate(string s) { return s == "\"\"" ? "" : s; }).ToArray();
        }

        /// <summary>
        /// Returns true once the test has ended and false if the budget runs out while the program
        /// is still running. Each loop step checks for an error, then completion, then waiting for
        /// input, and otherwise advances the interpreter.
        /// </summary>
        internal bool Tick(int budget = 100)
        {
            if (Result != null) return true;
            for (int step = 0; step < budget; step++)
            {
                if (Runner.State == RuntimeState.Error) { Finish(false, "Prova interrotta", Runner.Error); return true; }
                if (Runner.State == RuntimeState.Completed)
                {
                    // Input lines left unread count as a failure, even when the output matches.
                    if (consumed < inputs.Length) { Finish(false, "Input in più", "Il programma ha usato " + consumed + " valori, ma ne hai inseriti " + inputs.Length + ". Correggi i dati della prova."); return true; }
                    string[] actualLines = ActualLines();
                    bool passed = actualLines.SequenceEqual(expected, StringComparer.Ordinal);
                    string details = "Tutte le " + actualLines.Length + " righe di output coincidono. Questo esito riguarda i dati di questa prova.";
                    if (!passed)
                    {
                        int first = 0;
                        while (first < Math.Min(actualLines.Length, expected.Length) && actualLines[first] == expected[first]) first++;
                        details = "La prima differenza è alla riga " + (first + 1) + ". Attese: " + expected.Length + " righe; ottenute: " + actualLines.Length + ". Controlla anche spazi e maiuscole.";
                    }
                    Finish(passed, passed ? "Prova superata" : "Risultato diverso", details);
                    return true;
                }
                if (Runner.State == RuntimeState.WaitingForInput)
                {
                    if (consumed >= inputs.Length) { Finish(false, "Manca un input", "Serve un altro valore per «" + Runner.InputVariable + "». Inseriscilo alla riga " + (consumed + 1) + "."); return true; }
                    if (!Runner.ProvideInput(inputs[consumed++])) { Finish(false, "Input non accettato", Runner.LastMessage); return true; }
                }
                else Runner.Step();
            }
            return false;
        }

        private void Finish(bool passed, string title, string message)
        {
            Result = new TestResult { Passed = passed, Title = title, Message = message, Actual = ActualLines(), Steps = Runner.Steps };
        }

        private string[] ActualLines()
        {
            // Output entries are split on embedded line breaks, so one entry "a\nb" is compared as
            // two lines.
            return Runner.Output.SelectMany(delegate(string s) { return s.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'); }).ToArray();
        }
    }
}
