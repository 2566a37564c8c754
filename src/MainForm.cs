/*
 * Main editor window of a flowchart learning tool. It builds the header, command bar, block
 * palette, canvas, tabbed sidebar, live pseudocode preview and home page, and keeps the current
 * Diagram in sync with them. Canvas and inspector edits go through CommitInspector and
 * PrepareMutation before a change (pending text, then an undo snapshot) and through MarkDirty and
 * LoadInspector after it. The Interpreter is stepped by a timer or by hand, and RefreshRuntime
 * mirrors its state, variables and output into the Esecuzione tab. The flags loadingInspector and
 * changingDocument stop programmatic updates from being treated as user edits. A debounced
 * recovery file, guarded by a named mutex and a byte-for-byte ownership check, is written while
 * the document is dirty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Drasaza {
    /// <summary>
    /// Owns every panel and piece of editor state. Most methods end by refreshing labels, the
    /// inspector or the runtime deck, so the order of these calls inside a handler matters.
    /// </summary>
    internal sealed class MainForm : Form {
        /// <summary>
        /// True while the palette, sidebar, title and context rows are hidden and only the canvas
        /// remains ("Solo foglio").
        /// </summary>
        private bool canvasFocus;
        private FlowButton focusCanvasButton;
        /// <summary>
        /// Column widths restored when canvas focus ends. The defaults match the column styles that
        /// BuildInterface creates for the palette and the sidebar.
        /// </summary>
        private float paletteWidth = 198f;
        private float detailsWidth = 324f;
        private RuntimeSurface runtimeStatusCard;
        private RuntimeSurface runtimeOutputCard;
        private RuntimeSurface runtimeDetailsCard;
        private FlowButton runtimePlay;
        private FlowButton runtimeDetailsToggle;
        private FlowButton runtimeSpeedButton;
        private Label runtimeEmptyVariables;
        private Label runtimeEmptyOutput;
        /// <summary>
        /// Whether the variables and speed card below the output is expanded. The details toggle
        /// flips it and LayoutRuntimeDeck reads it.
        /// </summary>
        private bool runtimeDetailsOpen;
        /// <summary>
        /// Stays false until BuildRuntimeDeck has created every card, so an early Resize or
        /// RefreshRuntime cannot lay out controls that do not exist yet.
        /// </summary>
        private bool runtimeDeckReady;
        /// <summary>
        /// Last state key seen by AnimateRuntimeDeck. A transition plays only when the key differs
        /// from this value.
        /// </summary>
        private string runtimeVisualKey = "";
        /// <summary>
        /// Interpreter step count last animated on the canvas. -1 forces the next refresh to
        /// animate.
        /// </summary>
        private int observedFlowStep = -1;
        /// <summary>
        /// After a copy, the button shows "Copiato" until this 1800 ms timer fires and resets it.
        /// </summary>
        private readonly System.Windows.Forms.Timer copiedOutputTimer = new System.Windows.Forms.Timer { Interval = 1800 };
        /// <summary>
        /// Exact output text that was last copied. UpdateCopyOutputState clears it as soon as the
        /// output no longer equals this text.
        /// </summary>
        private string copiedRuntimeOutput;
        /// <summary>
        /// Output text whose copy failed. The amber warning shows only while the output is still
        /// exactly this text.
        /// </summary>
        private string copyRuntimeErrorFor;
        /// <summary>
        /// Replaceable clipboard writer that CopyRuntimeOutput calls. It defaults to
        /// WriteRuntimeClipboard.
        /// </summary>
        internal Action<string> RuntimeClipboardWrite = WriteRuntimeClipboard;
        internal readonly FlowCanvas Canvas = new FlowCanvas();
        internal Diagram Document;
        internal Interpreter Runner;
        private string currentPath;
        /// <summary>
        /// Unapplied pseudocode text typed in the pseudocode dialog. It is kept only while
        /// pseudocodeSource is still the current Document instance.
        /// </summary>
        private string pseudocodeDraft;
        private Diagram pseudocodeSource;
        private PseudocodePreview livePseudocode;
        /// <summary>
        /// True when the document differs from what was last loaded or saved. InspectorHasChanges
        /// adds uncommitted text to this for display.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Set while LoadInspector fills the text boxes, so the TextChanged handlers and
        /// CommitInspector ignore text written by code.
        /// </summary>
        private bool loadingInspector;
        /// <summary>
        /// True when the run was started with Esegui, meaning continuous stepping. SubmitInput
        /// restarts the timer only in this mode.
        /// </summary>
        private bool automatic;
        /// <summary>
        /// Set while Document is being replaced. It silences SelectionChanged commits and
        /// PrepareMutation snapshots during the swap.
        /// </summary>
        private bool changingDocument;
        /// <summary>
        /// When true (skipRecovery), the window never reads, writes or deletes the recovery file.
        /// </summary>
        private bool ignoreRecovery;
        /// <summary>
        /// Guards RunTick against re-entry while a tick is still running.
        /// </summary>
        private bool ticking;
        /// <summary>
        /// True when nothing is selected, so the inspector is editing the diagram title instead of
        /// a node.
        /// </summary>
        private bool editingTitle;
        /// <summary>
        /// Id of the node whose content the inspector shows. CommitInspector writes to this id, not
        /// to the current selection, so text typed before a selection change still reaches the node
        /// it was typed for.
        /// </summary>
        private string editingNodeId;
        /// <summary>
        /// Ratio of screen DPI to 96, set in OnLoad and used by S and SetBox to scale hard-coded
        /// pixel layouts.
        /// </summary>
        private float dpiScale = 1f;
        /// <summary>
        /// Undo and redo hold full diagram clones, newest on top. PrepareMutation caps undo at 80
        /// entries.
        /// </summary>
        private readonly Stack<Diagram> undo = new Stack<Diagram>();
        private readonly Stack<Diagram> redo = new Stack<Diagram>();
        private readonly System.Windows.Forms.Timer runTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer recoveryTimer = new System.Windows.Forms.Timer();
        private readonly ToolTip tips = new ToolTip {
            AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 100
        };
        private ContextMenuStrip moreMenu;
        private ToolStripMenuItem moreUndo;
        private ToolStripMenuItem moreRedo;

        private readonly SidebarTabs tabs = new SidebarTabs();
        private readonly Panel blockTab = new Panel();
        private readonly Panel verifyTab = new Panel();
        private readonly Panel runTab = new Panel();
        private readonly Panel inspector = new FlowScrollPanel();
        private readonly ValidationIssuesView issuePanel = new ValidationIssuesView();
        private readonly Panel runtimePanel = new FlowScrollPanel();
        private readonly Label documentTitle = Ui.Label("", 12f, null, true);
        private readonly Label statsLabel = Ui.Label("", 8.5f, Ui.Muted);
        private readonly Label status = Ui.Label("Pronto", 8.8f, Ui.Muted);
        private readonly Label zoomLabel = Ui.Label("100%", 9f, Ui.Muted);
        private readonly Label selectionTitle = Ui.Label("Il tuo diagramma", 16f, null, true);
        private readonly Label selectionHelp = Ui.Label("", 9f, Ui.Muted);
        private readonly Label groupHelp = Ui.Label("Sposta i blocchi trascinandone uno.\n\nCtrl + clic aggiunge o toglie un blocco.\nMaiusc + clic aggiunge alla selezione.\nCtrl+A seleziona tutti i blocchi.\nCtrl+C copia · Ctrl+X taglia · Ctrl+V incolla.\nCtrl+D duplica il gruppo.\nCanc elimina la selezione.\nCtrl+Z annulla l'ultima modifica.", 9f, Ui.Muted);
        private readonly Label expressionLabel = Ui.Label("Contenuto del blocco", 9f, Ui.Muted, true);
        private readonly TextBox expression = Ui.TextBox(true);
        private readonly TextBox prompt = Ui.TextBox();
        private readonly TextBox titleEdit = Ui.TextBox();
        private readonly Label syntaxHelp = Ui.Label("", 8.8f, Ui.Muted);
        private readonly Label promptLabel = Ui.Label("Domanda da mostrare", 9f, Ui.Muted, true);
        private readonly Label linksLabel = Ui.Label("COLLEGAMENTI IN USCITA", 8.4f, Ui.Muted, true);
        private FlowButton applyButton, nextButton, yesButton, noButton, disconnectButton, deleteButton, duplicateButton, branchStyleButton;
        private FlowButton checkButton, runButton, stepButton, pauseButton, resetButton, undoButton, redoButton, themeButton, cancelLinkButton;
        private readonly Label contextTitle = Ui.Label("", 9.4f, null, true);
        private readonly Label contextDetail = Ui.Label("", 8.3f, Ui.Muted);
        private readonly ContextCard contextPanel = new ContextCard();
        private readonly Label runtimeTitle = Ui.Label("Pronto a partire", 16f, null, true);
        private readonly Label runtimeInfo = Ui.Label("Premi Esegui oppure Un passo.", 9f, Ui.Muted);
        private readonly Label stepLabel = Ui.Label("0 passi", 8.5f, Ui.Muted);
        private readonly Panel inputPanel = new Panel();
        private readonly Label inputQuestion = Ui.Label("Inserisci il valore", 9f, Ui.Ink, true);
        private readonly Label varsLabel = Ui.Label("VARIABILI", 8.4f, Ui.Muted, true);
        private readonly Label outputLabel = Ui.Label("OUTPUT", 8.4f, Ui.Muted, true);
        private FlowButton copyOutputButton, locateButton;
        private readonly TextBox inputValue = Ui.TextBox();
        private readonly ListView variables = new FlowListView();
        private readonly TextBox output = Ui.TextBox(true);
        private readonly ComboBox speed = new FlowComboBox();
        /// <summary>
        /// Maps each variable name to its row in the variables list so values update in place.
        /// Lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, ListViewItem> runtimeRows = new Dictionary<string, ListViewItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Runner instance whose output and variables are currently on screen. When Runner changes,
        /// RefreshRuntime clears the displayed state.
        /// </summary>
        private Interpreter displayedRunner;
        /// <summary>
        /// Number of Runner.Output lines already appended to the output box.
        /// </summary>
        private int displayedOutputCount;
        /// <summary>
        /// Node and step of the input request last shown. A different pair means a new request, so
        /// the input field is cleared and focused.
        /// </summary>
        private string displayedInputNode;
        private int displayedInputStep = -1;
        private readonly Label verifySummary = Ui.Label("Controlla il diagramma", 15f, null, true);
        private readonly Label verifyIntro = Ui.Label("La verifica controlla struttura, espressioni e variabili. Prova dati confronta anche i risultati.", 9f, Ui.Muted);
        private readonly Panel titlePanel = new Panel();
        /// <summary>
        /// Result of the last Verify. It is cleared by every mutation, so node error text never
        /// describes an older version of the diagram.
        /// </summary>
        private List<ValidationIssue> issues = new List<ValidationIssue>();
        /// <summary>
        /// Recovery file location. The constructor may point it at an older file when migrating
        /// that file fails.
        /// </summary>
        private readonly string recoveryPath;
        /// <summary>
        /// Bytes of the recovery file this window last wrote or loaded. The file is overwritten or
        /// deleted only while its content still equals these bytes.
        /// </summary>
        private byte[] ownedRecovery;
        private readonly LearningStore learningStore = new LearningStore();
        private TableLayoutPanel shell, editorBody;
        private Panel commandHost, workspaceHost, homePanel;
        private HomeScreen homeScreen;
        private Panel homeFrame;
        private string homeLessonToResume;
        /// <summary>
        /// Re-entry guard for LayoutHome, whose size changes raise the same resize events that call
        /// it.
        /// </summary>
        private bool arrangingHome;
        private FlowButton gridButton;
        private FlowScrollPanel blockPalette;

        /// <summary>
        /// Toggles canvas-only mode. It does nothing before the layout exists, when the mode
        /// already matches, or while a pointer drag is in progress. Pending inspector text is
        /// committed before the inspector is hidden. The world point at the canvas centre is
        /// captured before the columns change, and CenterViewOn restores it afterwards, so the view
        /// does not jump when the canvas widens or narrows.
        /// </summary>
        private void SetCanvasFocus(bool value) {
            if (editorBody == null || canvasFocus == value) return;
            if (Canvas.IsPointerGestureActive) return;
            CommitInspector();
            FlowTransitions.Change(editorBody);
            PointF center = Canvas.ClientToWorld(new Point(Canvas.ClientSize.Width / 2, Canvas.ClientSize.Height / 2));
            if (value) {
                // Current widths are saved only when entering focus mode, so a user-resized column
                // comes back at its size and the zero widths are never saved.
                paletteWidth = editorBody.ColumnStyles[0].Width;
                detailsWidth = editorBody.ColumnStyles[2].Width;
            }
            canvasFocus = value;
            // Column 0 holds the palette and column 2 holds the right sidebar (tabs plus
            // pseudocode preview).
            editorBody.GetControlFromPosition(0, 0).Visible = !value;
            editorBody.GetControlFromPosition(2, 0).Visible = !value;
            tabs.Visible = !value;
            editorBody.ColumnStyles[0].Width = value ? 0f : paletteWidth;
            editorBody.ColumnStyles[2].Width = value ? 0f : detailsWidth;
            // The title and context rows live in the centre TableLayoutPanel. Their heights 64 and
            // 57 must match the row styles created in BuildInterface.
            if (titlePanel.Parent is TableLayoutPanel columnLayout) {
                titlePanel.Visible = !value;
                contextPanel.Visible = !value;
                columnLayout.RowStyles[0].Height = value ? 0 : 64;
                columnLayout.RowStyles[1].Height = value ? 0 : 57;
                columnLayout.PerformLayout();
            }
            editorBody.PerformLayout();
            // The layout has changed at this point, so centring on the saved world point keeps the
            // same part of the diagram under the middle of the canvas.
            Canvas.CenterViewOn(center);
            UpdateContext();
            if (focusCanvasButton != null) {
                focusCanvasButton.Text = value ? "Pannelli · F8" : "Solo foglio";
                focusCanvasButton.AccessibleName = value ? "Mostra i pannelli, F8" : "Nascondi i pannelli, F8";
            }
            Canvas.Focus();
            SetStatus(value ? "Solo foglio. F8 ripristina i pannelli. Doppio clic su un blocco per modificarlo." : "Pannelli ripristinati. Il diagramma e l'esecuzione sono conservati.");
        }

        /// <summary>
        /// Lists the variable names sorted alphabetically, asks which one to rename and what the
        /// new name is, then applies the rename. Cancelling either dialog returns null and leaves
        /// the document untouched.
        /// </summary>
        private void RenameDocumentVariable() {
            CommitInspector();
            string[] names = TutorVariables.Names(Document).OrderBy(x => x).ToArray();
            if (names.Length == 0) { SetStatus("Non ci sono ancora variabili. Aggiungi un Input o un'Operazione."); return; }
            string oldName = TutorChoiceDialog.Choose(this, "Quale variabile vuoi rinominare?", names,
                n => n, n => "Aggiorna gli usi del nome. Il testo tra virgolette resta invariato. Ctrl+Z annulla tutto.");
            if (oldName == null) return;
            string newName = TutorNameDialog.Ask(this, oldName);
            if (newName != null) ApplyVariableRename(oldName, newName);
        }

        /// <summary>
        /// The rename runs on a clone, so a FlowException or a rename that changes nothing leaves
        /// Document untouched and adds no undo entry. Only after success does PrepareMutation
        /// snapshot the old document, so Ctrl+Z reverts every renamed box in one step. It returns
        /// whether the rename was applied.
        /// </summary>
        private bool ApplyVariableRename(string oldName, string newName) {
            CommitInspector();
            Diagram candidate = DiagramIO.Clone(Document);
            int changed;
            try { changed = TutorVariables.Rename(candidate, oldName, newName); }
            catch (FlowException ex) { SetStatus("Nome non cambiato: " + ex.Message); return false; }
            if (changed == 0) { SetStatus("Nessun nome da aggiornare."); return false; }
            // Selected ids are saved before Canvas.Diagram is replaced so they can be reselected
            // on the new clone by id.
            string[] selection = Canvas.SelectedNodeIds.ToArray();
            // PrepareMutation runs before changingDocument is set, because it skips its snapshot
            // while that flag is true.
            PrepareMutation();
            // The flag keeps SelectionChanged from committing the old inspector text into the new
            // document during the swap.
            changingDocument = true;
            try { Document = candidate; Canvas.Diagram = Document; Canvas.SelectNodes(selection); editingNodeId = null; }
            finally { changingDocument = false; }
            MarkDirty(); LoadInspector();
            SetStatus("Variabile rinominata in " + changed + " caselle. Ctrl+Z annulla l'intera modifica.");
            return true;
        }

        /// <summary>
        /// Shows a static reference of the keyboard and mouse commands that ProcessCmdKey and the
        /// canvas handle.
        /// </summary>
        private void ShowShortcuts() {
            TutorTextDialog.ShowText(this, "Comandi rapidi",
                "F5 — esegui o riprendi\nF6 — verifica struttura e sintassi\nF10 — esegui un blocco\nF8 — solo foglio / pannelli\n\nCtrl+S — salva progetto\nCtrl+Maiusc+S — salva con nome\nCtrl+Z / Ctrl+Y — annulla / ripeti\nCtrl+C / Ctrl+X / Ctrl+V — copia / taglia / incolla i blocchi\nCtrl+A — seleziona tutti i blocchi\nCtrl+D — duplica la selezione\nCanc — elimina la selezione\nInvio — modifica il blocco selezionato\n\nRotella — zoom sul puntatore\nRotella premuta — sposta il foglio\nDestro — menu contestuale\nAlt durante uno spostamento — ignora la griglia\n\nQuando scrivi in un campo, selezione, eliminazione e annullamento agiscono sul testo.");
        }

        /// <summary>
        /// Creates the Esecuzione tab: a status card, Esegui/Pausa/Ricomincia buttons, an output
        /// card with a copy button, a details toggle, a locate button, a details card with the
        /// variables list and speed picker, and an input panel. It only creates and wires the
        /// controls. LayoutRuntimeDeck sets every position, so controls added here also need bounds
        /// there.
        /// </summary>
        private void BuildRuntimeDeck() {
            runtimePanel.Dock = DockStyle.Fill;
            runtimePanel.AutoScroll = true;
            runtimePanel.BackColor = Ui.Paper;
            runtimePanel.Tag = "paper";
            runTab.Controls.Add(runtimePanel);

            runtimeStatusCard = new RuntimeSurface();
            runtimePanel.Controls.Add(runtimeStatusCard);
            runtimeTitle.Font = Ui.Font(17f, FontStyle.Bold);
            runtimeStatusCard.Controls.Add(runtimeTitle);
            runtimeStatusCard.Controls.Add(stepLabel);
            runtimeStatusCard.Controls.Add(runtimeInfo);
            runtimeInfo.Cursor = Cursors.Hand;
            // The info label opens its full text in a dialog: the error in the Error state,
            // otherwise the last step message.
            runtimeInfo.Click += (s,e) => { if (Runner != null) TutorTextDialog.ShowText(this, "Questo passo", Runner.State == RuntimeState.Error ? Runner.Error : Runner.LastMessage); };

            // After a finished or failed run, the old runner is discarded first so StartRun
            // creates a new Interpreter instead of returning early.
            runtimePlay = Ui.Button("Esegui", 130, () => {
                if (Runner != null && (Runner.State == RuntimeState.Completed || Runner.State == RuntimeState.Error)) ResetRun(false);
                StartRun();
            }, true);
            runtimePlay.Glyph = ButtonGlyph.Play;
            runtimePanel.Controls.Add(runtimePlay);
            // Pausa occupies the same bounds as Esegui, and LayoutRuntimeDeck shows exactly one of
            // them depending on whether the run timer is enabled.
            pauseButton = Ui.Button("Pausa", 130, PauseRun, true);
            pauseButton.Glyph = ButtonGlyph.Pause;
            runtimePanel.Controls.Add(pauseButton);
            resetButton = Ui.Button("Ricomincia", 130, () => ResetRun(true));
            runtimePanel.Controls.Add(resetButton);

            runtimeOutputCard = new RuntimeSurface { Raised = true, BackColor = Ui.Raised, Tag = "raised" };
            runtimePanel.Controls.Add(runtimeOutputCard);
            outputLabel.Text = "IL RISULTATO";
            outputLabel.Font = Ui.Font(9f, FontStyle.Bold);
            runtimeOutputCard.Controls.Add(outputLabel);
            output.ReadOnly = true;
            // Raises the TextBox limit, which is 32767 characters by default, so long program
            // output is not cut off.
            output.MaxLength = int.MaxValue;
            output.BorderStyle = BorderStyle.None;
            output.Font = Ui.Mono(13f);
            output.BackColor = Ui.Raised;
            output.AccessibleName = "Risultato effettivo del tuo flowchart";
            runtimeOutputCard.Controls.Add(output);
            runtimeEmptyOutput = Ui.Label("Il risultato apparirà qui.\nEsegui il flowchart e segui il percorso blu.", 10f, Ui.Muted);
            runtimeOutputCard.Controls.Add(runtimeEmptyOutput);
            copyOutputButton = Ui.Button("Copia", 80, CopyRuntimeOutput);
            copyOutputButton.AccessibleName = "Copia il risultato";
            copyOutputButton.AccessibleDescription = "Copia negli appunti tutto il risultato dell’esecuzione.";
            runtimeOutputCard.Controls.Add(copyOutputButton);
            copyOutputButton.BringToFront();
            // When the feedback delay ends, the copied state is cleared and the button goes back
            // to "Copia".
            copiedOutputTimer.Tick += (s, e) => {
                copiedOutputTimer.Stop();
                copiedRuntimeOutput = null;
                UpdateCopyOutputState();
            };
            // The timer is a field, so it is stopped and disposed together with the button that
            // uses it.
            copyOutputButton.Disposed += (s, e) => { copiedOutputTimer.Stop(); copiedOutputTimer.Dispose(); };

            runtimeDetailsToggle = Ui.Button("Mostra dettagli", 130, () => { FlowTransitions.Change(runtimePanel); runtimeDetailsOpen = !runtimeDetailsOpen; LayoutRuntimeDeck(); });
            runtimePanel.Controls.Add(runtimeDetailsToggle);
            // Uses the current node, or the last executed node when there is no current one, for
            // example after the run has completed.
            locateButton = Ui.Button("Centra il blocco attivo", 180, () => { if (Runner != null) Canvas.CenterOnNode(Runner.CurrentNodeId ?? Runner.LastNodeId); });
            runtimePanel.Controls.Add(locateButton);
            runtimeDetailsCard = new RuntimeSurface();
            runtimePanel.Controls.Add(runtimeDetailsCard);
            varsLabel.Text = "MEMORIA DEL PROGRAMMA";
            runtimeDetailsCard.Controls.Add(varsLabel);
            variables.View = View.Details; variables.FullRowSelect = true; variables.GridLines = false;
            variables.BorderStyle = BorderStyle.None; variables.HeaderStyle = ColumnHeaderStyle.None; variables.Font = Ui.Mono(10f);
            variables.Columns.Add("Variabile", 120); variables.Columns.Add("Valore", 150);
            runtimeDetailsCard.Controls.Add(variables);
            runtimeEmptyVariables = Ui.Label("Le variabili compariranno dopo un Input o un’operazione.", 9.5f, Ui.Muted);
            runtimeDetailsCard.Controls.Add(runtimeEmptyVariables);
            var speedLabel = Ui.Label("Velocità del flusso", 9f, Ui.Muted); speedLabel.Name = "RuntimeSpeedLabel";
            runtimeDetailsCard.Controls.Add(speedLabel);
            speed.DropDownStyle = ComboBoxStyle.DropDownList;
            speed.Items.AddRange(new object[] { "Lenta", "Normale", "Veloce", "Istantanea" });
            // Index 1 (Normale) matches the 650 ms interval the constructor gives runTimer.
            speed.SelectedIndex = 1;
            speed.SelectedIndexChanged += (s,e) => {
                // Speed table: Lenta 1000 ms, Normale 650, Veloce 180, Istantanea 15. Index 3 also
                // makes RunTick run batches of steps instead of one step per tick.
                if (speed.SelectedIndex >= 0 && speed.SelectedIndex < 4) runTimer.Interval = new[] { 1000, 650, 180, 15 }[speed.SelectedIndex];
                if (runtimeSpeedButton != null) runtimeSpeedButton.Text = "Velocità: " + speed.Text;
            };
            runtimeSpeedButton = Ui.Button("Velocità: Normale", 180, () => {
                var menu = new FlowContextMenu();
                // Each lambda captures its own copy of the loop index. Choosing an item sets
                // SelectedIndex, which fires the handler above and updates both the interval and
                // this button's text.
                for (int i = 0; i < speed.Items.Count; i++) { int index = i; var item = FlowMenus.Command(menu, this, speed.Items[i].ToString(), () => speed.SelectedIndex = index); item.Checked = i == speed.SelectedIndex; }
                FlowMenus.ShowTransient(menu, this, runtimeSpeedButton.PointToScreen(new Point(0, runtimeSpeedButton.Height)));
            });
            runtimeDetailsCard.Controls.Add(runtimeSpeedButton);

            inputPanel.BackColor = Ui.Tint;
            inputPanel.Tag = "tint";
            runtimePanel.Controls.Add(inputPanel);
            inputQuestion.Font = Ui.Font(10f, FontStyle.Bold);
            inputPanel.Controls.Add(inputQuestion);
            inputValue.Font = Ui.Font(12f, FontStyle.Regular);
            inputPanel.Controls.Add(inputValue);
            // Enter submits the value. SuppressKeyPress stops the key from reaching the TextBox as
            // well.
            inputValue.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { SubmitInput(); e.SuppressKeyPress = true; } };
            // LayoutRuntimeDeck finds the Invia button by this name.
            var reply = Ui.Button("Invia", 88, SubmitInput, true); reply.Name = "RuntimeSend";
            inputPanel.Controls.Add(reply);
            inputPanel.Visible = false;
            runtimePanel.Resize += (s, e) => LayoutRuntimeDeck();
            // The ready flag must be set before this first layout call, because LayoutRuntimeDeck
            // returns early without it.
            runtimeDeckReady = true;
            LayoutRuntimeDeck();
        }

        /// <summary>
        /// Places the text as Unicode text. copy: true keeps the data after the application exits,
        /// and the call retries 5 times, 40 ms apart, while the clipboard is in use. A final
        /// failure surfaces as ExternalException, which CopyRuntimeOutput handles separately.
        /// </summary>
        private static void WriteRuntimeClipboard(string text) {
            // Mono serializes text stored without autoConvert, so off Windows it is converted.
            var data = new DataObject(); data.SetData(DataFormats.UnicodeText, !NativeTheme.IsWindows, text);
            Clipboard.SetDataObject(data, copy: true, retryTimes: 5, retryDelay: 40);
        }

        /// <summary>
        /// Joins the output lines with the platform newline and keeps empty lines. It returns an
        /// empty string when there is no runner.
        /// </summary>
        private string RuntimeOutputText() { return Runner == null ? "" : string.Join(Environment.NewLine, Runner.Output); }

        /// <summary>
        /// Brings the copy button and output header in line with the current output. The copied and
        /// failed states each store the exact text they refer to. If the output has changed since
        /// then, for example a fourth line appears after three lines were copied, the stored text
        /// no longer matches and the state is dropped, so "Copiato" and the amber warning never
        /// refer to older output.
        /// </summary>
        private void UpdateCopyOutputState() {
            if (copyOutputButton == null) return;
            bool available = Runner != null && Runner.Output.Count > 0;
            if (!available || copiedRuntimeOutput != RuntimeOutputText()) { copiedOutputTimer.Stop(); copiedRuntimeOutput = null; }
            // The button is hidden and disabled together whenever there is nothing to copy.
            copyOutputButton.Visible = copyOutputButton.Enabled = available;
            if (!available || copyRuntimeErrorFor != RuntimeOutputText()) copyRuntimeErrorFor = null;
            bool failed = copyRuntimeErrorFor != null;
            outputLabel.Text = failed ? "COPIA NON RIUSCITA" : "IL RISULTATO";
            outputLabel.ForeColor = failed ? Ui.Amber : Ui.Muted;
            bool copied = copiedRuntimeOutput != null;
            copyOutputButton.Text = copied ? "Copiato" : "Copia";
            copyOutputButton.Accent = copied ? Ui.Green : (Color?)null;
            copyOutputButton.AccessibleDescription = copied ? "Risultato copiato negli appunti." : failed ? "Gli appunti sono occupati. Premi Copia per riprovare." : "Copia negli appunti tutto il risultato dell’esecuzione.";
            tips.SetToolTip(copyOutputButton, copied ? "Risultato copiato negli appunti" : failed ? "Gli appunti sono occupati: premi Copia per riprovare" : "Copia tutto il risultato, comprese le righe vuote");
            copyOutputButton.Invalidate();
        }

        /// <summary>
        /// Copies the whole output. An ExternalException means the clipboard is in use: the text is
        /// remembered so the header shows a retry hint until the output changes. Any other
        /// exception clears the feedback and opens an error dialog.
        /// </summary>
        private void CopyRuntimeOutput() {
            if (Runner == null || Runner.Output.Count == 0) return;
            string text = RuntimeOutputText();
            try {
                RuntimeClipboardWrite(text);
                FlowTransitions.Change(copyOutputButton);
                copiedRuntimeOutput = text; copyRuntimeErrorFor = null; UpdateCopyOutputState();
                // Stop then Start restarts the 1800 ms countdown, so repeated copies each get the
                // full feedback time.
                copiedOutputTimer.Stop(); copiedOutputTimer.Start();
                SetStatus("Risultato copiato negli appunti.");
            }
            catch (ExternalException) {
                copiedOutputTimer.Stop(); copiedRuntimeOutput = null; copyRuntimeErrorFor = text;
                UpdateCopyOutputState();
                SetStatus("Gli appunti sono occupati. Il risultato resta qui: premi Copia per riprovare.");
            }
            catch (Exception ex) { copiedOutputTimer.Stop(); copiedRuntimeOutput = null; UpdateCopyOutputState(); ShowError("Copia non riuscita", ex); }
        }

        /// <summary>
        /// Builds a key from the runner state, step count, output line count and input variable,
        /// for example "Running:12:3:", and plays a panel transition only when the key changes.
        /// Repeated refreshes with no visible change then do not animate again.
        /// </summary>
        private void AnimateRuntimeDeck() {
            string key = Runner == null ? "ready" : Runner.State + ":" + Runner.Steps + ":" + Runner.Output.Count + ":" + Runner.InputVariable;
            if (key != runtimeVisualKey) { FlowTransitions.Change(runtimePanel); runtimeVisualKey = key; }
        }

        /// <summary>
        /// Places the runtime cards top to bottom by hand with a running y cursor, scaled through
        /// S. y starts from AutoScrollPosition.Y, which is zero or negative, so bounds are set
        /// relative to the scrolled origin. Cards that are hidden do not advance y.
        /// </summary>
        private void LayoutRuntimeDeck() {
            if (!runtimeDeckReady) return;
            runtimePanel.SuspendLayout();
            // At scale 1 with a 300 px client width: width = 276, inner = 248, gap = 12. Width
            // never drops below 220 even in a narrow panel.
            int width = Math.Max(220, runtimePanel.ClientSize.Width - S(24)), inner = width - S(28), gap = S(12);
            int y = S(12) + runtimePanel.AutoScrollPosition.Y;
            runtimeStatusCard.SetBounds(S(12), y, width, S(142));
            runtimeTitle.SetBounds(S(16), S(15), inner, S(32));
            stepLabel.SetBounds(S(17), S(51), inner, S(22));
            runtimeInfo.SetBounds(S(17), S(80), inner, S(49));
            y += S(154);
            // With width 276, half = (276 - 12) / 2 = 132, and Ricomincia gets 276 - 132 - 12 =
            // 132, so the two buttons fill the row exactly.
            int half = (width - gap) / 2;
            runtimePlay.SetBounds(S(12), y, half, S(40));
            pauseButton.Bounds = runtimePlay.Bounds;
            resetButton.SetBounds(S(12) + half + gap, y, width - half - gap, S(40));
            y += S(52);
            // The input panel is placed only while the runner waits for input, and pushes the
            // cards below it down by 128 scaled pixels.
            bool waiting = Runner != null && Runner.State == RuntimeState.WaitingForInput;
            inputPanel.Visible = waiting;
            if (waiting) {
                inputPanel.SetBounds(S(12), y, width, S(116));
                inputQuestion.SetBounds(S(12), S(10), width - S(24), S(42));
                inputValue.SetBounds(S(12), S(65), width - S(120), S(32));
                inputPanel.Controls["RuntimeSend"].SetBounds(width - S(98), S(60), S(86), S(40));
                y += S(128);
            }
            runtimeOutputCard.SetBounds(S(12), y, width, S(172));
            outputLabel.SetBounds(S(16), S(16), inner - S(90), S(23));
            copyOutputButton.SetBounds(width - S(96), S(10), S(80), S(34));
            output.SetBounds(S(16), S(52), inner, S(101));
            // The placeholder label takes the output box's place and is shown only when the box is
            // empty.
            runtimeEmptyOutput.Bounds = output.Bounds;
            runtimeEmptyOutput.Visible = output.TextLength == 0;
            output.Visible = output.TextLength > 0;
            bool hasOutput = Runner != null && Runner.Output.Count > 0;
            // When output exists but the box is empty, the program printed a single empty line.
            // Two or more empty lines already give the box newline text, so the box would show
            // instead.
            runtimeEmptyOutput.Text = hasOutput ? "Il programma ha prodotto una riga vuota." :
                Runner != null && Runner.State == RuntimeState.Completed ? "Il programma non ha mostrato risultati.\nAggiungi un blocco Output per mostrare un valore." :
                "Il risultato apparirà qui.\nPremi Esegui per avviare il flowchart.";
            UpdateCopyOutputState();
            y += S(184);
            runtimeDetailsToggle.Text = runtimeDetailsOpen ? "Nascondi dettagli" : "Mostra dettagli";
            runtimeDetailsToggle.SetBounds(S(12), y, width, S(34));
            y += S(46);
            runtimeDetailsCard.Visible = runtimeDetailsOpen;
            if (runtimeDetailsOpen) {
                runtimeDetailsCard.SetBounds(S(12), y, width, S(238));
                varsLabel.SetBounds(S(16), S(15), inner, S(23));
                variables.SetBounds(S(12), S(47), width - S(24), S(100));
                if (variables.Columns.Count > 1) {
                    // The two list columns split the card in half. Each has a floor (90 and 80),
                    // and the value column is 5 px narrower, which leaves room for the list edge.
                    variables.Columns[0].Width = Math.Max(90, (width - S(28)) / 2);
                    variables.Columns[1].Width = Math.Max(80, (width - S(28)) / 2 - 5);
                }
                runtimeEmptyVariables.Bounds = variables.Bounds;
                runtimeEmptyVariables.Visible = variables.Items.Count == 0;
                variables.Visible = variables.Items.Count > 0;
                runtimeDetailsCard.Controls["RuntimeSpeedLabel"].SetBounds(S(16), S(161), inner, S(22));
                runtimeSpeedButton.SetBounds(S(16), S(186), inner, S(36));
                y += S(250);
            }
            locateButton.SetBounds(S(12), y, width, S(36));
            locateButton.Enabled = Runner != null;
            y += S(50);
            // Subtracting the negative scroll offset turns y back into total content height, which
            // sets how far the panel can scroll.
            runtimePanel.AutoScrollMinSize = new Size(0, y - runtimePanel.AutoScrollPosition.Y);
            // Esegui and Pausa follow the timer, not the runner state, so a paused run shows
            // Esegui.
            bool running = runTimer.Enabled;
            runtimePlay.Visible = !running;
            pauseButton.Visible = running;
            // Esegui is disabled while input is awaited. The run can only continue through Invia.
            runtimePlay.Enabled = !waiting;
            runtimePlay.Text = Runner != null && (Runner.State == RuntimeState.Completed || Runner.State == RuntimeState.Error) ? "Riprova" : "Esegui";
            runtimePanel.ResumeLayout();
        }

        /// <summary>
        /// Resolves and migrates the recovery path, builds the interface, wires canvas, theme and
        /// text events, and loads the Parity example so the window always has a document. Opening
        /// the path argument or offering recovery is deferred to Shown, when dialogs can be
        /// parented to a visible window.
        /// </summary>
        public MainForm(string path = null, bool skipRecovery = false) {
            SuspendLayout();
            ignoreRecovery = skipRecovery;
            recoveryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drasaza", "recupero.drasaza");
            // Each older recovery file is moved only while the new path does not exist, so after
            // the first successful move the second check fails. If a move throws, recoveryPath is
            // pointed at that older file instead, and it is used in place.
            if (!skipRecovery) {
                string oldFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                foreach (string legacyRecovery in new[] { Path.Combine(oldFolder, "Drasaza", "recupero.flow"), Path.Combine(oldFolder, "FlowLab", "recupero.flow") }) {
                    if (!File.Exists(recoveryPath) && File.Exists(legacyRecovery)) {
                        try { Directory.CreateDirectory(Path.GetDirectoryName(recoveryPath)); File.Move(legacyRecovery, recoveryPath); }
                        catch { recoveryPath = legacyRecovery; }
                    }
                }
            }
            Text = "Drasaza";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1420, 900);
            MinimumSize = new Size(1120, 720);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Font = Ui.Font(9.5f);
            ForeColor = Ui.Ink;
            BackColor = Ui.Paper;
            KeyPreview = true;
            // Failure to read the executable's icon is ignored and the default icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BuildInterface();
            // 650 ms matches the Normale entry, the speed selected by default.
            runTimer.Interval = 650; runTimer.Tick += (_, _) => RunTick();
            // Recovery writes are debounced. MarkDirty and InspectorEdited restart this 3500 ms
            // timer, so a save happens only after 3.5 s without further edits.
            recoveryTimer.Interval = 3500; recoveryTimer.Tick += (_, _) => SaveRecovery();
            // Before the canvas mutates, pending inspector text is committed and an undo snapshot
            // is taken. After the change, the document is marked dirty and the inspector reloads.
            Canvas.DiagramChanging += (_, _) => { CommitInspector(); PrepareMutation(); };
            Canvas.DiagramChanged += (_, _) => { MarkDirty(); LoadInspector(); };
            // When the canvas copies blocks, the snapshot it copies receives the inspector's
            // uncommitted text for the edited node. A copy then includes what was just typed
            // without mutating Document.
            Canvas.PrepareClipboardSnapshot = snapshot => {
                if (loadingInspector) return;
                FlowNode n = snapshot.Nodes.FirstOrDefault(x => x.Id == editingNodeId);
                if (n != null) { IoInstruction.Apply(n, expression.Text); n.Prompt = prompt.Text; }
            };
            // A selection change commits the text of the previous node while editingNodeId still
            // names it, then LoadInspector switches to the new selection. This is skipped while a
            // document swap sets changingDocument.
            Canvas.SelectionChanged += (_, _) => { if (!changingDocument) { CommitInspector(); FlowTransitions.Change(inspector); LoadInspector(); } };
            // An edit request on a canvas block leaves canvas-only mode, opens the Blocco tab and
            // selects the block's text for typing.
            Canvas.EditRequested += (_, _) => { SetCanvasFocus(false); tabs.SelectedTab = blockTab; expression.Focus(); expression.SelectAll(); };
            Canvas.StatusChanged += (_, e) => SetStatus(e.Message);
            Canvas.ViewChanged += (_, _) => {
                // The label is only rewritten when the rounded percentage changes. For example,
                // Zoom 1.18 gives "118%".
                string text = (Canvas.Zoom * 100f).ToString("0") + "%";
                if (zoomLabel.Text != text) zoomLabel.Text = text;
            };
            Canvas.ConnectionStateChanged += (_, _) => UpdateContext();
            Ui.ThemeChanged += OnThemeChanged;
            expression.TextChanged += (_, _) => InspectorEdited();
            prompt.TextChanged += (_, _) => InspectorEdited();
            titleEdit.TextChanged += (_, _) => InspectorEdited();
            FormClosing += OnClosing;
            // First the path argument is tried. Recovery is offered only when nothing opened. Home
            // is shown only when no path was given, so a path that fails to open leaves the editor
            // on the example document.
            Shown += (_, _) => {
                Ui.FitStartupToScreen(this);
                bool opened = false;
                if (!string.IsNullOrWhiteSpace(path)) opened = LoadPath(path);
                if (!opened && !ignoreRecovery && File.Exists(recoveryPath)) {
                    if (FlowMessageDialog.Show(this, "È disponibile un diagramma della sessione precedente. Vuoi recuperarlo?", "Recupera il lavoro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                        try { LoadRecovery(); opened = true; } catch (Exception ex) { ShowError("Recupero non riuscito", ex); }
                    }
                }
                if (!opened && string.IsNullOrWhiteSpace(path)) ShowHome();
                Canvas.FitToView();
            };
            // ownedRecovery is still null here, so the DeleteRecovery inside SetDocument leaves
            // the recovery file on disk for the prompt in Shown.
            SetDocument(Examples.Parity(), null, false);
            Ui.ApplyTheme(this);
            UpdateThemeButton();
            ResumeLayout(true);
        }

        /// <summary>
        /// Lays out the shell as four rows: header 72, command bar 58, workspace fill, status bar
        /// 30. The workspace body has three columns: palette 198, canvas fill, sidebar 324.
        /// SetCanvasFocus and EnterEditor later change these sizes, so their numbers must stay
        /// equal to the ones set here.
        /// </summary>
        private void BuildInterface() {
            shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty, Padding = Padding.Empty };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            Controls.Add(shell);

            var header = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Margin = Padding.Empty };
            shell.Controls.Add(header, 0, 0);
            header.Controls.Add(new BrandMark { Location = new Point(21, 16) });
            var title = Ui.Label("Drasaza", 20f, Ui.Ink, true); title.SetBounds(73, 11, 128, 32);
            header.Controls.Add(title);
            var subtitle = Ui.Label("La logica prende forma.", 8.8f, Ui.Muted); subtitle.SetBounds(75, 44, 220, 19);
            header.Controls.Add(subtitle);
            var versionLabel = Ui.Label("v1", 8.3f, Ui.Muted, true);
            versionLabel.SetBounds(208, 24, 60, 20);
            header.Controls.Add(versionLabel);
            versionLabel.BringToFront();

            var files = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Height = 37, Anchor = AnchorStyles.Top | AnchorStyles.Right, Top = 20, FlowDirection = FlowDirection.LeftToRight };
            var homeButton = Ui.Button("Home", 68, ShowHome); homeButton.AccessibleName = "Pagina iniziale";
            files.Controls.Add(homeButton);
            files.Controls.Add(Ui.Button("Nuovo", 76, NewDocument));
            files.Controls.Add(Ui.Button("Apri", 68, OpenDocument));
            files.Controls.Add(Ui.Button("Salva", 76, () => SaveDocument(false)));
            var moreButton = Ui.Button("Altro  ···", 87, () => ShowMore(files));
            files.Controls.Add(moreButton);
            files.Controls.Add(Ui.Button("Esempi", 82, ChooseExample));
            files.Controls.Add(Ui.Button("Guida", 70, ShowGuide));
            foreach (FlowButton button in files.Controls) button.PreserveOriginalStyle = false;
            header.Controls.Add(files);
            // The file buttons are right-aligned by hand whenever the header resizes. The line
            // below sets a first position from the form width before the header has its final
            // size.
            header.Resize += (_, _) => files.Left = header.ClientSize.Width - files.PreferredSize.Width - 18;
            files.Left = Width - files.PreferredSize.Width - 18;
            // Draws a one-pixel separator along the bottom edge of the header.
            header.Paint += (s, e) => { using (Pen line = new Pen(Ui.Line)) e.Graphics.DrawLine(line, 0, header.Height - 1, header.Width, header.Height - 1); };

            commandHost = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Margin = Padding.Empty };
            shell.Controls.Add(commandHost, 0, 1);
            FlowLayoutPanel commands = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Location = new Point(20, 11), Margin = Padding.Empty };
            commandHost.Controls.Add(commands);
            checkButton = Ui.Button("Verifica", 112, () => Verify(true), true); checkButton.Glyph = ButtonGlyph.Check; commands.Controls.Add(checkButton);
            runButton = Ui.Button("Esegui", 106, StartRun, true); runButton.Glyph = ButtonGlyph.Play; runButton.Accent = Ui.Green; commands.Controls.Add(runButton);
            stepButton = Ui.Button("Un passo", 120, SingleStep); stepButton.Glyph = ButtonGlyph.Step; commands.Controls.Add(stepButton);
            commands.Controls.Add(Ui.Button("Prova dati", 101, ShowTests));
            commands.Controls.Add(new Panel { Width = 1, Height = 22, Margin = new Padding(9, 6, 16, 0), BackColor = Ui.Line, Tag = "line" });
            undoButton = Ui.Button("", 37, Undo); undoButton.Glyph = ButtonGlyph.Undo; undoButton.AccessibleName = "Annulla"; redoButton = Ui.Button("", 37, Redo); redoButton.Glyph = ButtonGlyph.Redo; redoButton.AccessibleName = "Ripeti";
            commands.Controls.Add(undoButton); commands.Controls.Add(redoButton);
            tips.SetToolTip(undoButton, "Annulla (Ctrl+Z)"); tips.SetToolTip(redoButton, "Ripeti (Ctrl+Y)");
            tips.SetToolTip(checkButton, "Verifica struttura, espressioni e variabili (F6)");
            tips.SetToolTip(stepButton, "Esegui un blocco (F10)");
            tips.SetToolTip(runButton, "Avvia o riprendi la simulazione (F5)");
            var utility = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Top = 11, Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = Padding.Empty };
            var exportButton = Ui.Button("Esporta", 109, ShowExport); exportButton.Glyph = ButtonGlyph.Export; utility.Controls.Add(exportButton);
            tips.SetToolTip(exportButton, "Esporta il diagramma in PDF, SVG o PNG. Salva conserva il progetto .drasaza.");
            themeButton = Ui.Button("Tema scuro", 133, () => Ui.SetDarkMode(!Ui.IsDark, remember: true)); themeButton.Glyph = ButtonGlyph.Moon; utility.Controls.Add(themeButton);
            commandHost.Controls.Add(utility);
            // The utility group (Esporta, theme) is right-aligned on resize and again once the
            // form is shown, when the final width is known.
            Action arrangeCommand = () => utility.Left = commandHost.ClientSize.Width - utility.PreferredSize.Width - 12;
            commandHost.Resize += (_, _) => arrangeCommand(); Shown += (_, _) => arrangeCommand();

            var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = Padding.Empty, Margin = Padding.Empty };
            editorBody = body;
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 198f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 324f));
            workspaceHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            shell.Controls.Add(workspaceHost, 0, 2);
            workspaceHost.Controls.Add(body);

            BuildPalette(body);
            // Centre rows: title 64, context hint 57, canvas fill, view bar 44. SetCanvasFocus
            // collapses the first two to zero.
            TableLayoutPanel center = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Ui.Paper, Tag = "paper" };
            center.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));
            center.RowStyles.Add(new RowStyle(SizeType.Absolute, 57f));
            center.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            center.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            body.Controls.Add(center, 1, 0);

            titlePanel.Dock = DockStyle.Fill; titlePanel.BackColor = Ui.Paper; titlePanel.Margin = Padding.Empty; titlePanel.Tag = "paper";
            documentTitle.SetBounds(20, 10, 500, 28); documentTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; documentTitle.Cursor = Cursors.Hand;
            // Clicking the title clears the selection so the inspector switches to title mode,
            // then focuses the title box.
            documentTitle.Click += (s,e) => { Canvas.SelectNode(null); tabs.SelectedTab = blockTab; titleEdit.Focus(); titleEdit.SelectAll(); };
            statsLabel.SetBounds(20, 39, 500, 20); statsLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            titlePanel.Controls.Add(documentTitle); titlePanel.Controls.Add(statsLabel);
            center.Controls.Add(titlePanel, 0, 0);
            contextPanel.Dock = DockStyle.Fill;
            contextPanel.BackColor = Ui.Surface;
            contextPanel.Margin = new Padding(12, 0, 12, 9);
            contextTitle.SetBounds(12, 6, 350, 20); contextTitle.AutoEllipsis = true;
            contextDetail.SetBounds(12, 27, 350, 17); contextDetail.AutoEllipsis = true;
            contextPanel.Controls.Add(contextTitle); contextPanel.Controls.Add(contextDetail);
            cancelLinkButton = Ui.Button("Annulla · Esc", 112, () => { Canvas.CancelConnection(); Canvas.Focus(); });
            cancelLinkButton.Height = 32; cancelLinkButton.Top = 8; cancelLinkButton.Visible = false;
            contextPanel.Controls.Add(cancelLinkButton);
            contextPanel.Resize += (s, e) => ArrangeContext();
            center.Controls.Add(contextPanel, 0, 1);
            Canvas.Dock = DockStyle.Fill;
            Canvas.Margin = Padding.Empty;
            center.Controls.Add(Canvas, 0, 2);
            Panel viewbar = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Margin = Padding.Empty };
            center.Controls.Add(viewbar, 0, 3);
            Label viewHint = Ui.Label("Rotella premuta: sposta · Destro: menu", 8.2f, Ui.Muted);
            viewHint.AutoEllipsis = true;
            viewHint.SetBounds(15, 13, 365, 20);
            viewbar.Controls.Add(viewHint);
            viewHint.Visible = false;
            focusCanvasButton = Ui.Button("Solo foglio", 112, () => SetCanvasFocus(!canvasFocus));
            focusCanvasButton.SetBounds(12, 6, 112, 32);
            viewbar.Controls.Add(focusCanvasButton);
            tips.SetToolTip(focusCanvasButton, "F8: nasconde o ripristina i pannelli. Rotella premuta: sposta. Destro: menu. Rotella: zoom.");
            tips.SetToolTip(viewHint, "Trascina il sinistro sul foglio per selezionare. Trascina con la rotella premuta per spostare la vista. Destro: menu. Rotella: zoom. Ctrl o Maiusc aggiunge alla selezione.");
            FlowLayoutPanel views = new FlowLayoutPanel { WrapContents = false, Width = 438, Height = 34, Top = 4, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            gridButton = Ui.Button("Griglia: ON", 110, () => SetGrid(!Canvas.SnapToGrid, persist: true)); views.Controls.Add(gridButton);
            tips.SetToolTip(gridButton, "Allinea alla griglia di 24 unità al rilascio. Alt: posizionamento libero. I gruppi mantengono le distanze interne.");
            // The saved grid preference is applied without writing it back.
            SetGrid(learningStore.State.Grid, persist: false);
            // Zoom steps of 0.85 and 1.18 per click. The zoom label resets to 100% when clicked.
            views.Controls.Add(Ui.Button("−", 33, () => Canvas.ZoomBy(0.85f)));
            zoomLabel.Size = new Size(46, 32); zoomLabel.TextAlign = ContentAlignment.MiddleCenter; zoomLabel.Margin = Padding.Empty; views.Controls.Add(zoomLabel);
            zoomLabel.Cursor = Cursors.Hand;
            zoomLabel.Click += (s, e) => Canvas.Zoom = 1f;
            tips.SetToolTip(zoomLabel, "Clicca per tornare al 100%");
            views.Controls.Add(Ui.Button("+", 33, () => Canvas.ZoomBy(1.18f)));
            FlowButton fitButton = Ui.Button("Tutto", 77, () => Canvas.FitToView());
            fitButton.AccessibleDescription = "Centra e regola lo zoom per mostrare tutti i blocchi e le frecce, senza spostarli.";
            tips.SetToolTip(fitButton, "Mostra l’intero diagramma: centra la vista e adatta lo zoom. I blocchi restano al loro posto.");
            views.Controls.Add(fitButton);
            views.Controls.Add(Ui.Button("Riordina", 80, ArrangeDiagram));
            viewbar.Controls.Add(views);
            // Right-aligns the zoom group and shrinks the focus button to fit the space left,
            // between 72 and 112 px. Example: if views.Left is 90, the width is max(72, 90 - 12 -
            // 8) = 72, and because that is under 100 the short text "Foglio" is used.
            Action arrangeView = () => {
                views.Left = viewbar.ClientSize.Width - views.Width - 8;
                focusCanvasButton.Width = Math.Min(112, Math.Max(72, views.Left - focusCanvasButton.Left - 8));
                focusCanvasButton.Text = canvasFocus ? "Pannelli · F8" : (focusCanvasButton.Width < 100 ? "Foglio" : "Solo foglio");
                focusCanvasButton.AccessibleName = canvasFocus ? "Mostra i pannelli, F8" : "Nascondi i pannelli, F8";
                viewHint.Width = Math.Max(70, views.Left - 26);
            };
            viewbar.Resize += (_, _) => arrangeView(); Shown += (_, _) => arrangeView();

            tabs.Dock = DockStyle.Fill; tabs.Font = Ui.Font(9f, FontStyle.Bold); tabs.Margin = Padding.Empty;
            tabs.AddPage(blockTab, "Blocco"); tabs.AddPage(verifyTab, "Verifica"); tabs.AddPage(runTab, "Esecuzione");
            // The right sidebar gives 60% of its height to the tabs and 40% to the live pseudocode
            // preview.
            TableLayoutPanel right = new TableLayoutPanel { Name = "RightSidebar", Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 1, RowCount = 2 };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
            right.Controls.Add(tabs, 0, 0);
            // The preview works from a clone with the inspector's uncommitted text applied, so it
            // follows typing without touching Document. During loading or a document swap, the
            // clone is returned unchanged.
            livePseudocode = new PseudocodePreview(() => {
                if (Document == null) return null;
                Diagram candidate = DiagramIO.Clone(Document);
                if (!loadingInspector && !changingDocument) {
                    FlowNode current = candidate.Nodes.FirstOrDefault(n => n.Id == editingNodeId);
                    if (current != null) { IoInstruction.Apply(current, expression.Text); current.Prompt = prompt.Text; }
                }
                return candidate;
            });
            right.Controls.Add(livePseudocode, 0, 1);
            body.Controls.Add(right, 2, 0);
            // The tab pages are built after the tabs and sidebar exist, since each Build method
            // adds its controls to a page.
            BuildInspector(); BuildValidation(); BuildRuntime();
            Panel footer = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Margin = Padding.Empty };
            status.Dock = DockStyle.Fill; status.Padding = new Padding(16, 5, 10, 0); status.AutoEllipsis = true;
            footer.Controls.Add(status);
            shell.Controls.Add(footer, 0, 3);
            // Home is built last because it sits in workspaceHost next to the editor body and is
            // shown by toggling visibility.
            BuildHome();
        }

        /// <summary>
        /// Creates the scrollable home page over the editor area, hidden by default. HomeScreen
        /// receives callbacks into this form. Opening a recent project first asks to save unsaved
        /// changes.
        /// </summary>
        private void BuildHome() {
            homePanel = new FlowScrollPanel {
                Dock = DockStyle.Fill, BackColor = Ui.Paper, Tag = "paper", Visible = false,
                Name = "HomeScroll", AccessibleName = "Pagina iniziale di Drasaza"
            };
            workspaceHost.Controls.Add(homePanel);
            homeScreen = new HomeScreen(ShowLearning, ResumeHomeLesson, NewDocument, EnterEditor, OpenDocument, path => {
                if (ConfirmDiscard()) LoadPath(path);
            }, () => ShowLearningPage(dialog => dialog.OpenWorkshop()), () => TutorDialog.ShowGlossary(this), ShowLegacyLearning,
                () => Ui.SetDarkMode(!Ui.IsDark, remember: true));
            homeFrame = new Panel { Dock = DockStyle.Top, BackColor = Ui.Paper, Tag = "paper", Margin = Padding.Empty };
            homePanel.Controls.Add(homeFrame);
            homeScreen.Name = "HomeContent";
            homeFrame.Controls.Add(homeScreen);
            // Three sources can trigger LayoutHome. The arrangingHome guard stops the size changes
            // that LayoutHome makes itself from calling it again.
            homePanel.Resize += (s, e) => LayoutHome();
            homeFrame.SizeChanged += (s, e) => LayoutHome();
            homeScreen.SizeChanged += (s, e) => LayoutHome();
        }

        /// <summary>
        /// Centres the home content at most 1160 scaled pixels wide, with a margin of 24 scaled
        /// pixels all round. Example at scale 1 and width 1400: margin 24, content 1160, left (1400
        /// - 1160) / 2 = 120. Narrow panels below 100 px are skipped, and the content never goes
        /// below 280 px.
        /// </summary>
        private void LayoutHome() {
            if (arrangingHome || homeScreen == null || homePanel.ClientSize.Width < 100) return;
            arrangingHome = true;
            try {
                float textScale = NativeTheme.DpiScale(homePanel);
                int marginX = (int)Math.Round(24f * textScale);
                // The frame's width is used once it has been sized, falling back to the scroll
                // panel width on the first pass.
                int width = homeFrame.ClientSize.Width <= 0 ? homePanel.ClientSize.Width : homeFrame.ClientSize.Width;
                int contentWidth = Math.Min((int)Math.Round(1160f * textScale), Math.Max(280, width - marginX * 2));
                homeScreen.Width = contentWidth;
                homeScreen.PerformLayout();
                homeFrame.Height = homeScreen.Height + marginX * 2;
                homePanel.AutoScrollMinSize = new Size(0, homeFrame.Height);
                homeScreen.Left = Math.Max(marginX, (width - contentWidth) / 2);
                homeScreen.Top = marginX;
            } finally { arrangingHome = false; }
        }

        /// <summary>
        /// Collects the data the home page shows: completed lesson count, a lesson to resume, the
        /// current document's title and block count, whether it is dirty, and recent projects.
        /// </summary>
        private void RefreshHomeState() {
            if (homeScreen == null) return;
            // The lesson to resume is TutorDialog's first recommendation: the most recently touched
            // unfinished lesson that shows work. Without one the resume row stays hidden.
            TutorStore tutor = new TutorStore();
            TutorLesson resume = Tutor.Lessons.Where(l => tutor.Peek(l.id) is TutorSession s && !s.Completed && (s.Step > 0 || s.Drafts.Count > 0 || s.Document.Nodes.Count != l.Seed().Nodes.Count)).OrderByDescending(l => tutor.LastTouched(l.id)).FirstOrDefault();
            homeLessonToResume = resume?.id;
            homeScreen.SetState(tutor.CompletedCount(), resume?.title, Document == null ? "Il tuo foglio" : Document.Title,
                Document == null ? 0 : Document.Nodes.Count, dirty, RecentProjects.Read());
            homeScreen.RefreshPalette();
            LayoutHome();
        }

        /// <summary>
        /// Opens the lesson picked by RefreshHomeState, or the general learning page when there is
        /// none. The id is copied into a local so the callback does not depend on the field
        /// changing later.
        /// </summary>
        private void ResumeHomeLesson() {
            if (string.IsNullOrEmpty(homeLessonToResume)) ShowLearning();
            else { string id = homeLessonToResume; ShowLearningPage(dialog => dialog.SelectLesson(id)); }
        }

        /// <summary>
        /// Switches the workspace to the home page. Pending text is committed and an automatic run
        /// is paused, but the runner and the document stay, so EnterEditor returns to the same
        /// state. The command row is collapsed to zero height.
        /// </summary>
        internal void ShowHome() {
            // The transition plays only when actually switching from the editor.
            if (homePanel != null && !homePanel.Visible) FlowTransitions.Change(shell);
            CommitInspector();
            PauseRun();
            RefreshHomeState();
            editorBody.Visible = false;
            homePanel.Visible = true;
            homePanel.BringToFront();
            commandHost.Visible = false;
            shell.RowStyles[1].Height = 0f;
            LayoutHome();
            FlowTransitions.Enter(homeScreen);
            SetStatus(learningStore.Error ?? "Crea o riprendi un flowchart. Il lavoro resta sul computer.");
        }

        /// <summary>
        /// Shows the editor again and restores the command row to the 58 px set in BuildInterface.
        /// It returns before touching anything if the home page has not been built yet.
        /// </summary>
        internal void EnterEditor() {
            if (homePanel != null && homePanel.Visible) FlowTransitions.Change(shell);
            if (homePanel == null) return;
            homePanel.Visible = false;
            editorBody.Visible = true;
            commandHost.Visible = true;
            shell.RowStyles[1].Height = 58f;
            Canvas.Focus();
        }

        private void ShowLearning() {
            ShowLearningPage(null);
        }

        /// <summary>
        /// Opens the tutor dialog. destination runs once the dialog is shown, for example to select
        /// a lesson. On OK, and only if unsaved work may be discarded, the editor gets either the
        /// tutor's document, marked dirty, or a clean practice example. The home state is refreshed
        /// either way.
        /// </summary>
        private void ShowLearningPage(Action<TutorDialog> destination) {
            CommitInspector();
            PauseRun();
            using (var dialog = new TutorDialog(new TutorStore(), learningStore)) {
                if (destination != null) dialog.Shown += (s, e) => destination(dialog);
                if (dialog.ShowDialog(this) == DialogResult.OK && ConfirmDiscard()) {
                    SetDocument(dialog.EditorDocument ?? LearningContent.Current.Practice(dialog.PracticeExample), null, dialog.EditorDocument != null);
                    EnterEditor(); Canvas.FitToView();
                }
            }
            RefreshHomeState();
        }

        /// <summary>
        /// The undo snapshot, the arrangement and MarkDirty are passed together to the canvas
        /// animation as one callback, so a single Ctrl+Z undoes the whole rearrangement.
        /// </summary>
        private void ArrangeDiagram() {
            CommitInspector();
            Canvas.ArrangeAnimated(() => { PrepareMutation(); Tutor.Arrange(Document); MarkDirty(); });
            LoadInspector();
            SetStatus("Caselle riordinate. Ctrl+Z per annullare.");
        }

        /// <summary>
        /// The explanation uses the runner's current variables when a run exists, otherwise null,
        /// and the heading tells the user which case applies.
        /// </summary>
        private void ExplainSelectedBlock() {
            CommitInspector();
            FlowNode node = SelectedNode;
            if (node == null) { SetStatus("Scegli una casella per leggerne la spiegazione."); return; }
            string observed = Runner == null ? "Non ci sono ancora valori osservati.\n\n" : "Se esegui questa casella con i valori dell'ultimo passo:\n\n";
            TutorTextDialog.ShowText(this, "La tua casella, spiegata", observed + TutorDiagnostics.Explain(node, Runner == null ? null : Runner.Variables));
        }

        /// <summary>
        /// Older learning dialog. It can only load a clean practice example, after the same save
        /// confirmation.
        /// </summary>
        private void ShowLegacyLearning() {
            CommitInspector(); PauseRun();
            using (var dialog = new LearningDialog(learningStore)) {
                if (dialog.ShowDialog(this) == DialogResult.OK && ConfirmDiscard()) SetDocument(LearningContent.Current.Practice(dialog.PracticeExample), null, false);
            }
            RefreshHomeState();
        }

        /// <summary>
        /// Applies snapping. Only a user toggle (persist true) saves the preference, and a save
        /// error from the store replaces the confirmation in the status bar.
        /// </summary>
        private void SetGrid(bool enabled, bool persist) {
            Canvas.SnapToGrid = enabled;
            gridButton.Text = enabled ? "Griglia: ON" : "Griglia: OFF";
            gridButton.AccessibleName = enabled ? "Snap alla griglia attivo" : "Snap alla griglia disattivo";
            if (persist) { learningStore.State.Grid = enabled; learningStore.Save(); SetStatus(learningStore.Error ?? (enabled ? "Griglia attiva: allineamento al rilascio. Alt per spostare liberamente." : "Griglia disattivata: posizionamento libero.")); }
        }

        private void BuildPalette(TableLayoutPanel body) {
            var palette = new FlowScrollPanel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Margin = Padding.Empty, AutoScroll = true };
            body.Controls.Add(palette, 0, 0);
            blockPalette = palette;
            PopulatePalette();
        }

        /// <summary>
        /// Rebuilds the palette from scratch, disposing the old controls, because the number of
        /// block buttons depends on IoInstruction.Separate. With separate I/O there are six
        /// buttons, otherwise five with one combined read/print block. Buttons sit 65 px apart from
        /// y 77, and toggleOffset moves everything below them down by one button. Six buttons: the
        /// last starts at 402 and the toggle at 475. Five buttons: the toggle is at 410.
        /// </summary>
        private void PopulatePalette() {
            FlowScrollPanel palette = blockPalette;
            foreach (Control control in palette.Controls.Cast<Control>().ToArray()) { palette.Controls.Remove(control); control.Dispose(); }
            var title = Ui.Label("Aggiungi un blocco", 11f, Ui.Ink, true); title.SetBounds(15, 18, 166, 25); palette.Controls.Add(title);
            var help = Ui.Label("Clic: casella scollegata", 8.5f, Ui.Muted); help.SetBounds(15, 45, 162, 21); palette.Controls.Add(help);
            NodeKind[] kinds = IoInstruction.Separate
                ? new[] { NodeKind.Start, NodeKind.Input, NodeKind.Output, NodeKind.Process, NodeKind.Decision, NodeKind.End }
                : new[] { NodeKind.Start, NodeKind.Input, NodeKind.Process, NodeKind.Decision, NodeKind.End };
            string[] labels = IoInstruction.Separate
                ? new[] { "Il punto di partenza", "Leggi un dato", "Stampa un risultato", "Calcola o assegna", "Scegli un percorso", "Termina il percorso" }
                : new[] { "Il punto di partenza", "Leggi o stampa", "Calcola o assegna", "Scegli un percorso", "Termina il percorso" };
            for (int i = 0; i < kinds.Length; i++) {
                NodeKind kind = kinds[i];
                var button = new BlockButton(kind, labels[i]); button.SetBounds(13, 77 + i * 65, 164, 60);
                button.AccessibleDescription = "Trascina sulla freccia per creare e collegare. Un clic aggiunge una casella scollegata.";
                tips.SetToolTip(button, button.AccessibleDescription);
                // A click adds an unconnected block and opens the Blocco tab. chooseIo is
                // requested only for the combined read/print button.
                Canvas.WirePalette(button, kind, () => { CommitInspector(); Canvas.AddLooseNode(kind); tabs.SelectedTab = blockTab; }, CommitInspector,
                    chooseIo: kind == NodeKind.Input && !IoInstruction.Separate);
                palette.Controls.Add(button);
            }
            int toggleOffset = IoInstruction.Separate ? 65 : 0;
            var toggle = new CheckBox { Name = "SeparateIo", Text = "Separa Input e Output", Checked = IoInstruction.Separate, AutoSize = false, ForeColor = Ui.Ink, BackColor = Ui.Surface, Font = Ui.Font(8.5f) };
            toggle.SetBounds(15, 410 + toggleOffset, 165, 40);
            palette.Controls.Add(toggle);
            // Changing the I/O mode commits pending text and cancels any half-made link first. It
            // then redraws I/O blocks, reloads the inspector and rebuilds this palette for the new
            // button count.
            toggle.CheckedChanged += (s, e) => {
                CommitInspector(); Canvas.CancelConnection(); FlowTransitions.Change(palette.Parent);
                Ui.SetSeparateIo(toggle.Checked, true);
                Canvas.RefreshIoPresentation(); LoadInspector(); PopulatePalette();
            };
            var dragHint = Ui.Label("TRASCINA SULLA FRECCIA", 8.1f, Ui.Muted, true);
            dragHint.SetBounds(15, 465 + toggleOffset, 165, 22); palette.Controls.Add(dragHint);
            var hint = Ui.Label("Trascina un blocco dal menu sulla freccia blu. Tieni premuto un blocco sul foglio per staccarlo e spostarlo. Il + continua il percorso.", 9f, Ui.Muted);
            hint.SetBounds(15, 494 + toggleOffset, 162, 110); palette.Controls.Add(hint);
            palette.AutoScrollMinSize = new Size(0, 616 + toggleOffset);
        }

        /// <summary>
        /// Creates every inspector control once at a starting position. LoadInspector decides which
        /// are visible and LayoutInspector repositions them per block kind. Controls tagged "title"
        /// form the view shown when nothing is selected.
        /// </summary>
        private void BuildInspector() {
            inspector.Dock = DockStyle.Fill; inspector.AutoScroll = true; blockTab.Controls.Add(inspector);

            selectionTitle.SetBounds(17, 18, 279, 35);
            inspector.Controls.Add(selectionTitle);
            selectionHelp.SetBounds(18, 57, 273, 51); selectionHelp.AutoEllipsis = true;
            inspector.Controls.Add(selectionHelp);
            groupHelp.SetBounds(18, 214, 272, 200);
            groupHelp.Visible = false; inspector.Controls.Add(groupHelp);

            var titleLabel = Ui.Label("NOME DEL DIAGRAMMA", 8.4f, Ui.Muted, true); titleLabel.SetBounds(18, 133, 274, 24); titleLabel.Tag = "title";
            inspector.Controls.Add(titleLabel);
            titleEdit.SetBounds(18, 159, 272, 30); titleEdit.MaxLength = 150; titleEdit.Tag = "title"; inspector.Controls.Add(titleEdit);
            var guide = Ui.Label("1  Premi + su Inizio o sul blocco precedente.\n\n2  Clicca sul foglio e scegli la casella da inserire nel percorso.\n\n3  Scrivi a destra, poi premi Verifica ed Esegui. Per una casella scollegata usa i pulsanti a sinistra.", 9.7f, Ui.Muted);
            guide.SetBounds(18, 219, 272, 192); guide.Tag = "title"; inspector.Controls.Add(guide);

            expressionLabel.SetBounds(18, 127, 272, 24);
            inspector.Controls.Add(expressionLabel);
            expression.SetBounds(18, 157, 272, 107); expression.AcceptsTab = false; inspector.Controls.Add(expression);
            // Ctrl+Enter commits the block text. SuppressKeyPress keeps the Enter from adding a
            // new line to the multiline box.
            expression.KeyDown += (s, e) => { if (e.Control && e.KeyCode == Keys.Return) { CommitInspector(); e.SuppressKeyPress = true; } };
            promptLabel.SetBounds(18, 277, 270, 22);
            inspector.Controls.Add(promptLabel);
            prompt.SetBounds(18, 303, 272, 28); prompt.MaxLength = 1024; inspector.Controls.Add(prompt);
            syntaxHelp.SetBounds(18, 282, 272, 96); inspector.Controls.Add(syntaxHelp);
            applyButton = Ui.Button("Aggiorna blocco", 272, () => { CommitInspector(); LoadInspector(); SetStatus("Contenuto aggiornato. Premi Verifica per controllarlo."); }, true);
            applyButton.SetBounds(18, 389, 272, 35); inspector.Controls.Add(applyButton); tips.SetToolTip(applyButton, "Aggiorna il contenuto (Ctrl+Invio). Le modifiche vengono applicate anche quando cambi selezione.");

            linksLabel.SetBounds(18, 450, 272, 22);
            inspector.Controls.Add(linksLabel);
            // Next and Sì share one position. LoadInspector shows Next for ordinary blocks and
            // Sì/No only for decisions.
            nextButton = Ui.Button("+  Collega o aggiungi", 272, () => BeginLink("next")); nextButton.SetBounds(18, 480, 272, 38); inspector.Controls.Add(nextButton);
            yesButton = Ui.Button("Sì  →  Collega", 272, () => BeginLink("true")); yesButton.Accent = Ui.Green; yesButton.SetBounds(18, 480, 272, 38); inspector.Controls.Add(yesButton);
            noButton = Ui.Button("No  →  Collega", 272, () => BeginLink("false")); noButton.Accent = Ui.Red; noButton.SetBounds(18, 524, 272, 38); inspector.Controls.Add(noButton);
            // Mnemonics are off so an ampersand in a user branch label is shown as text.
            yesButton.UseMnemonic = noButton.UseMnemonic = false;
            branchStyleButton = Ui.Button("Etichette e colori delle uscite", 272, EditBranchStyles);
            inspector.Controls.Add(branchStyleButton);
            disconnectButton = Ui.Button("Scollega le uscite", 272, Disconnect);
            disconnectButton.SetBounds(18, 574, 272, 34); inspector.Controls.Add(disconnectButton);
            foreach (FlowButton button in new[] { nextButton, yesButton, noButton }) tips.SetToolTip(button, "Clicca un blocco di arrivo, oppure un punto vuoto per scegliere un nuovo blocco già collegato. Esc annulla.");

            duplicateButton = Ui.Button("Duplica", 131, () => { CommitInspector(); Canvas.DuplicateSelected(); }); duplicateButton.SetBounds(18, 631, 131, 34); inspector.Controls.Add(duplicateButton);
            deleteButton = Ui.Button("Elimina", 131, () => { CommitInspector(); Canvas.DeleteSelection(); }); deleteButton.Accent = Ui.Red; deleteButton.SetBounds(159, 631, 131, 34); inspector.Controls.Add(deleteButton);
            inspector.AutoScrollMinSize = new Size(0, 688);
        }

        /// <summary>
        /// Builds the Verifica tab from a fixed intro at the top, the issue list filling the middle
        /// and a Ricontrolla bar at the bottom. The fill panel is brought to front so it is docked
        /// last and takes only the space left between the two docked edges.
        /// </summary>
        private void BuildValidation() {
            Panel page = new Panel { Dock = DockStyle.Fill, AutoScroll = false }; verifyTab.Controls.Add(page);
            Panel intro = new Panel { Dock = DockStyle.Top, Height = 165 };
            verifySummary.SetBounds(17, 17, 279, 51); intro.Controls.Add(verifySummary);
            verifyIntro.SetBounds(18, 73, 274, 70); intro.Controls.Add(verifyIntro);
            page.Controls.Add(intro);
            issuePanel.Dock = DockStyle.Fill;
            issuePanel.AutoScroll = true;
            page.Controls.Add(issuePanel);
            issuePanel.BringToFront();
            // Activating an issue that names a node selects and centres that node and shows its
            // message and suggestion. Issues without a node are ignored.
            issuePanel.IssueActivated += issue => {
                if (string.IsNullOrEmpty(issue.NodeId)) return;
                CommitInspector(); Canvas.SelectNode(issue.NodeId); Canvas.CenterOnNode(issue.NodeId);
                tabs.SelectedTab = blockTab; SetStatus(issue.Message + " " + issue.Suggestion);
            };
            Panel action = new Panel { Dock = DockStyle.Bottom, Height = 51 };
            var verifyAgain = Ui.Button("Ricontrolla", 272, () => Verify(true), true); verifyAgain.SetBounds(18, 7, 272, 35); action.Controls.Add(verifyAgain);
            page.Controls.Add(action);
        }

        private void BuildRuntime() {
            BuildRuntimeDeck();
        }

        /// <summary>
        /// Replaces the document wholesale. It stops and discards any run, clears undo and redo,
        /// issues, selection and highlights, and sets changingDocument and loadingInspector so
        /// canvas events raised during the swap neither commit nor snapshot. The recovery file
        /// owned for the previous document is deleted first. A document loaded as dirty (recovered
        /// or generated) starts the recovery timer straight away.
        /// </summary>
        internal void SetDocument(Diagram diagram, string path, bool isDirty) {
            if (!ignoreRecovery) DeleteRecovery();
            EnterEditor();
            changingDocument = true; loadingInspector = true; runTimer.Stop(); automatic = false; Runner = null; ownedRecovery = null;
            Document = diagram; currentPath = path; dirty = isDirty; editingNodeId = null;
            undo.Clear(); redo.Clear(); issues.Clear();
            Canvas.Diagram = Document; Canvas.SelectNode(null); Canvas.SelectEdge(null); Canvas.CurrentNodeId = null; Canvas.CurrentEdgeId = null; Canvas.IssueNodeIds = new HashSet<string>();
            tabs.SelectedTab = blockTab;
            changingDocument = false; loadingInspector = false;
            LoadInspector(); UpdateDocumentLabels(); ClearValidation(); RefreshRuntime();
            // Fitting is deferred until after pending layout. Before the window handle exists, as
            // in the constructor, it is skipped and the Shown handler fits instead.
            BeginInvokeIfReady(() => Canvas.FitToView());
            SetStatus("Trascina sul foglio per selezionare. F6 verifica · F10 esegue un passo.");
            if (isDirty && !ignoreRecovery) recoveryTimer.Start();
        }

        private void BeginInvokeIfReady(Action action) { if (IsHandleCreated) BeginInvoke(action); }

        /// <summary>
        /// Looked up from the canvas selection on every access, so it is null when no node is
        /// selected or no document exists.
        /// </summary>
        private FlowNode SelectedNode => Document == null ? null : Document.Nodes.FirstOrDefault(n => n.Id == Canvas.SelectedNodeId);

        /// <summary>
        /// Fills the inspector in one of four modes: one node, a group (more than one selected), an
        /// edge (single edge, no node), or the diagram title (nothing selected). editingNodeId is
        /// reassigned and the text boxes are overwritten here, which is why every selection path
        /// calls CommitInspector first. Without that, unsaved typing for the previous node would be
        /// lost.
        /// </summary>
        private void LoadInspector() {
            inspector.SuspendLayout();
            try {
                loadingInspector = true;
                FlowNode node = SelectedNode;
                editingNodeId = node == null ? null : node.Id;
                bool group = Canvas.SelectionCount > 1;
                bool edge = node == null && !group && !string.IsNullOrEmpty(Canvas.SelectedEdgeId);
                editingTitle = node == null && !edge && !group;
                foreach (Control control in inspector.Controls) if ((string)control.Tag == "title") control.Visible = node == null && !edge && !group;
                groupHelp.Visible = group;
                titleEdit.Text = Document == null ? "" : Document.Title;
                expression.Visible = expressionLabel.Visible = syntaxHelp.Visible = applyButton.Visible = node != null;
                prompt.Visible = promptLabel.Visible = node != null && node.Kind == NodeKind.Input;
                nextButton.Visible = node != null && node.Kind != NodeKind.End && node.Kind != NodeKind.Decision;
                yesButton.Visible = noButton.Visible = branchStyleButton.Visible = node != null && node.Kind == NodeKind.Decision;
                linksLabel.Visible = disconnectButton.Visible = node != null && node.Kind != NodeKind.End;
                duplicateButton.Visible = node != null || group; deleteButton.Visible = node != null || edge || group;
                // For groups and edges there is no content editor, so duplicate and delete move up
                // to y 146, below the help text.
                SetBox(duplicateButton, 18, group ? 146 : 631, 131, 34); SetBox(deleteButton, 159, group || edge ? 146 : 631, 131, 34);
                duplicateButton.Text = group ? "Duplica gruppo" : "Duplica"; deleteButton.Text = group ? "Elimina gruppo" : "Elimina";
                if (node == null) {
                    selectionTitle.Text = group ? $"{Canvas.SelectionCount} blocchi selezionati" : edge ? "Collegamento" : "Il tuo diagramma";
                    selectionHelp.Text = group ? "La selezione si muove e si duplica insieme. I collegamenti interni vengono mantenuti." : edge ? "Questo collegamento unisce due blocchi. Premi Elimina per rimuoverlo." : "Dai un nome al progetto e costruisci il tuo algoritmo sul foglio.";
                    expression.Text = ""; prompt.Text = "";
                }
                else {
                    selectionTitle.Text = node.Kind == NodeKind.Input || node.Kind == NodeKind.Output ? "Input / Output" : Ui.KindName(node.Kind);
                    selectionTitle.ForeColor = Ui.KindColor(node.Kind);
                    // The first error-severity issue for this node replaces the kind description,
                    // shown in red.
                    ValidationIssue nodeError = issues.FirstOrDefault(i => i.NodeId == node.Id && i.Severity == Severity.Error);
                    selectionHelp.Text = nodeError == null ? KindDescription(node.Kind) : nodeError.Message;
                    selectionHelp.ForeColor = nodeError == null ? Ui.Muted : Ui.Red;
                    expression.Text = IoInstruction.Editor(node);
                    prompt.Text = node.Prompt ?? "";
                    expressionLabel.Text = IoInstruction.IsIo(node.Kind) ? "ISTRUZIONE · LEGGI O STAMPA" :
                        (node.Kind == NodeKind.Decision ? "CONDIZIONE" : node.Kind == NodeKind.Process ? "OPERAZIONI" : "ETICHETTA");
                    syntaxHelp.Text = SyntaxHint(node.Kind);
                    syntaxHelp.Top = S(node.Kind == NodeKind.Input ? 344 : 282);
                    syntaxHelp.Height = S(node.Kind == NodeKind.Input ? 39 : 96);
                    nextButton.Text = LinkLabel("next", "+  Collega o aggiungi");
                    yesButton.Text = LinkLabel("true", node.GetBranchLabel("true") + "  →  Collega o aggiungi");
                    noButton.Text = LinkLabel("false", node.GetBranchLabel("false") + "  →  Collega o aggiungi");
                    // Branch colours are stored as HTML colour strings and converted for the
                    // button accents.
                    yesButton.Accent = ColorTranslator.FromHtml(node.GetBranchColor("true"));
                    noButton.Accent = ColorTranslator.FromHtml(node.GetBranchColor("false"));
                    // Disconnect is enabled only when the node has at least one outgoing edge.
                    disconnectButton.Enabled = Document.Edges.Any(e => e.From == node.Id);
                }
                if (node == null) { selectionTitle.ForeColor = Ui.Ink; selectionHelp.ForeColor = Ui.Muted; }
                LayoutInspector(node, group, edge);
            } finally { loadingInspector = false; inspector.ResumeLayout(true); }
            // Evaluated after the finally block, because InspectorHasChanges always returns false
            // while loadingInspector is set.
            applyButton.Enabled = InspectorHasChanges();
            UpdateContext();
        }

        /// <summary>
        /// Stacks the node editor with a running y in unscaled units, and SetBox scales each
        /// placement. Scroll is reset to the top first because bounds are relative to the scrolled
        /// origin. For a Decision: expression 143–215, apply at 227, help at 274, links label at
        /// 356, Sì at 381, No at 425, branch style at 469, disconnect at 518, duplicate and delete
        /// at 560, scroll height S(610).
        /// </summary>
        private void LayoutInspector(FlowNode node, bool group, bool edge) {
            inspector.SuspendLayout();
            inspector.AutoScrollPosition = Point.Empty;
            if (node != null) {
                int y = 117;
                SetBox(expressionLabel, 18, y, 272, 21); y += 26;
                // Text box heights by kind: Process 96, Decision 72, Output 76, everything else
                // 44.
                int expressionHeight = node.Kind == NodeKind.Process ? 96 : node.Kind == NodeKind.Decision ? 72 : node.Kind == NodeKind.Output ? 76 : 44;
                SetBox(expression, 18, y, 272, expressionHeight); y += expressionHeight + 12;
                // Prompt space is reserved for both I/O kinds because InspectorEdited can switch
                // prompt visibility while a read or print instruction is being typed.
                if (IoInstruction.IsIo(node.Kind)) {
                    SetBox(promptLabel, 18, y, 272, 21); y += 26;
                    SetBox(prompt, 18, y, 272, 28); y += 40;
                }
                int helpHeight = node.Kind == NodeKind.Input ? 72 : node.Kind == NodeKind.Start || node.Kind == NodeKind.End ? 38 : node.Kind == NodeKind.Process ? 83 : 72;
                SetBox(applyButton, 18, y, 272, 35); y += 47;
                SetBox(syntaxHelp, 18, y, 272, helpHeight); y += helpHeight + 10;
                if (node.Kind != NodeKind.End) {
                    SetBox(linksLabel, 18, y, 272, 20); y += 25;
                    SetBox(nextButton, 18, y, 272, 36); SetBox(yesButton, 18, y, 272, 36); y += 44;
                    if (node.Kind == NodeKind.Decision) { SetBox(noButton, 18, y, 272, 36); y += 44; SetBox(branchStyleButton, 18, y, 272, 30); y += 38; }
                    y += 11;
                }
                if (node.Kind != NodeKind.End) { SetBox(disconnectButton, 18, y, 272, 31); y += 42; }
                SetBox(duplicateButton, 18, y, 131, 34); SetBox(deleteButton, 159, y, 131, 34);
                inspector.AutoScrollMinSize = new Size(0, S(y + 50));
            } else {
                SetBox(duplicateButton, 18, 146, 131, 34);
                SetBox(deleteButton, 159, 146, 131, 34);
                inspector.AutoScrollMinSize = new Size(0, S(group ? 443 : edge ? 210 : 433));
            }
            inspector.ResumeLayout();
        }

        /// <summary>
        /// Right-aligns the cancel button and gives both context labels the remaining width, at
        /// least 50 scaled pixels, leaving room for the button only while it is visible.
        /// </summary>
        private void ArrangeContext() {
            if (cancelLinkButton == null) return;
            cancelLinkButton.Left = contextPanel.ClientSize.Width - cancelLinkButton.Width - S(8);
            int available = Math.Max(S(50), contextPanel.ClientSize.Width - S(24) - (cancelLinkButton.Visible ? cancelLinkButton.Width + S(12) : 0));
            contextTitle.Width = available;
            contextDetail.Width = available;
        }

        /// <summary>
        /// Updates the strip above the canvas. While a link is being drawn, it highlights and names
        /// the branch being connected (the decision's label, or "Prossimo passaggio") and shows the
        /// cancel button. Otherwise it describes the current selection.
        /// </summary>
        private void UpdateContext() {
            if (cancelLinkButton == null) return;
            contextPanel.Emphasized = Canvas.IsConnecting;
            contextPanel.BackColor = Canvas.IsConnecting ? Ui.Tint : Ui.Surface;
            contextTitle.BackColor = contextDetail.BackColor = contextPanel.BackColor;
            cancelLinkButton.Visible = Canvas.IsConnecting;
            if (Canvas.IsConnecting) {
                FlowNode source = Document.Nodes.FirstOrDefault(n => n.Id == Canvas.ConnectionSourceId);
                string branch = source != null && source.Kind == NodeKind.Decision ? "Ramo " + source.GetBranchLabel(Canvas.ConnectionBranch) : "Prossimo passaggio";
                contextTitle.Text = Canvas.IsBlockPickerOpen ? "Scegli il blocco da aggiungere" : branch + " · scegli dove continuare";
                contextDetail.Text = "Clicca un blocco, oppure il foglio per crearne uno collegato.";
                contextTitle.ForeColor = Ui.Blue;
            }
            else {
                contextTitle.ForeColor = Ui.Ink;
                contextTitle.Text = Canvas.SelectionCount > 1 ? $"{Canvas.SelectionCount} blocchi selezionati" : SelectedNode != null ? Ui.KindName(SelectedNode.Kind) + " selezionato" : "Trascina il sinistro per selezionare";
                contextDetail.Text = Canvas.SelectionCount > 1 ? "Trascinane uno per spostare il gruppo · Ctrl+D duplica" : SelectedNode != null ? "Modifica a destra · Premi + sul blocco per continuare" : "Rotella premuta per spostare · Destro per i comandi";
            }
            tips.SetToolTip(contextDetail, contextDetail.Text);
            ArrangeContext();
            contextPanel.Invalidate();
        }

        /// <summary>
        /// The button names the theme it will switch to, not the one in use.
        /// </summary>
        private void UpdateThemeButton() {
            if (themeButton == null) return;
            themeButton.Text = Ui.IsDark ? "Tema chiaro" : "Tema scuro";
            themeButton.Glyph = Ui.IsDark ? ButtonGlyph.Sun : ButtonGlyph.Moon;
            themeButton.AccessibleName = Ui.IsDark ? "Attiva il tema chiaro" : "Attiva il tema scuro";
            tips.SetToolTip(themeButton, "Passa al tema " + (Ui.IsDark ? "chiaro" : "scuro") + ". La scelta viene ricordata alla riapertura.");
            themeButton.Invalidate();
        }

        /// <summary>
        /// Ui.ThemeChanged is a static event, so a disposed form ignores it. Dispose also
        /// unsubscribes.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e) {
            if (IsDisposed || Disposing) return;
            UpdateThemeButton();
            if (homeScreen != null) homeScreen.RefreshPalette();
            Ui.StyleMenu(moreMenu);
            UpdateContext();
            Invalidate(true);
        }

        private void LayoutTabs() {
            tabs.SetScale(dpiScale);
        }

        /// <summary>
        /// Builds the label for a link button. Without an existing edge on that branch, the
        /// fallback is used. Otherwise it names the target, flattened to one line and, when longer
        /// than 19 characters, cut to 17 plus an ellipsis. Example: "somma = somma + numero"
        /// becomes "somma = somma + n…". Decisions prefix the branch label, other blocks
        /// "Prossimo".
        /// </summary>
        private string LinkLabel(string branch, string fallback) {
            FlowEdge edge = Document.Edges.FirstOrDefault(x => x.From == Canvas.SelectedNodeId && x.Branch == branch);
            FlowNode target = edge == null ? null : Document.Nodes.FirstOrDefault(x => x.Id == edge.To);
            if (target == null) return fallback;
            string summary = (target.Text ?? Ui.KindName(target.Kind)).Replace("\r", "").Replace("\n", " ");
            if (summary.Length > 19) summary = summary.Substring(0, 17) + "…";
            return (SelectedNode != null && SelectedNode.Kind == NodeKind.Decision ? SelectedNode.GetBranchLabel(branch) : "Prossimo") + " → " + summary + " · Cambia";
        }

        /// <summary>
        /// Help text shown under the title when the selected node has no error.
        /// </summary>
        private static string KindDescription(NodeKind k) {
            switch (k) {
                case NodeKind.Start: return "Ogni diagramma ha un solo punto di partenza. Collegalo al primo passaggio.";
                case NodeKind.End: return "Il programma termina quando arriva qui. Puoi usare più blocchi Fine.";
                case NodeKind.Input: return "Leggi: chiede un valore a chi esegue il programma e lo salva in una variabile.";
                case NodeKind.Output: return "Stampa: mostra un valore, un calcolo oppure un messaggio tra virgolette.";
                case NodeKind.Decision: return "Valuta una condizione e sceglie uno dei due percorsi. Puoi dare un nome e un colore a ogni uscita.";
                default: return "Assegna valori e fai calcoli. Per più istruzioni, vai a capo.";
            }
        }

        /// <summary>
        /// Syntax example shown under the editor. Input and Output share one hint, and Start/End
        /// fall to the label hint.
        /// </summary>
        private static string SyntaxHint(NodeKind k) {
            switch (k) {
                case NodeKind.Process: return "Esempio:\ntotale = totale + numero\ni = i + 1\n\nUsa il punto per i decimali: 2.5";
                case NodeKind.Decision: return "Esempi: n > 0   oppure   n % 2 == 0\n\nConfronti: ==  !=  <  <=  >  >=\nPiù condizioni: n >= 1 e n <= 10";
                case NodeKind.Input:
                case NodeKind.Output: return "Scrivi leggi numero per ricevere un dato, oppure stampa numero per mostrarlo. Per un messaggio: stampa \"Ciao!\".";
                default: return "L'etichetta è descrittiva: non contiene calcoli.";
            }
        }

        /// <summary>
        /// Writes pending inspector text into Document. For a node, nothing happens if neither the
        /// instruction nor the prompt changed. Otherwise PrepareMutation first stores the pre-edit
        /// diagram as an undo step. In title mode a blank title becomes "Senza titolo" and others
        /// are trimmed. Flags and a missing document make it a no-op, which keeps programmatic
        /// loads from being recorded as edits.
        /// </summary>
        internal void CommitInspector() {
            if (loadingInspector || changingDocument || Document == null) return;
            FlowNode node = Document.Nodes.FirstOrDefault(n => n.Id == editingNodeId);
            if (node != null) {
                if (!IoInstruction.Changed(node, expression.Text) && (node.Prompt ?? "") == prompt.Text) return;
                PrepareMutation();
                Canvas.ApplyTextEdit(node, () => { IoInstruction.Apply(node, expression.Text); node.Prompt = prompt.Text; });
                MarkDirty(); Canvas.Invalidate();
                // The apply button is disabled because the inspector now matches the node.
                if (applyButton != null) applyButton.Enabled = false;
                return;
            }
            if (editingTitle) {
                string next = string.IsNullOrWhiteSpace(titleEdit.Text) ? "Senza titolo" : titleEdit.Text.Trim();
                if (Document.Title != next) { PrepareMutation(); Document.Title = next; MarkDirty(); }
            }
        }

        /// <summary>
        /// Runs the same comparisons as CommitInspector without mutating anything. The apply
        /// button, the unsaved marker and the undo menu item use it.
        /// </summary>
        private bool InspectorHasChanges() {
            if (loadingInspector || changingDocument || Document == null) return false;
            FlowNode node = Document.Nodes.FirstOrDefault(n => n.Id == editingNodeId);
            if (node != null) return IoInstruction.Changed(node, expression.Text) || (node.Prompt ?? "") != prompt.Text;
            if (!editingTitle) return false;
            string next = string.IsNullOrWhiteSpace(titleEdit.Text) ? "Senza titolo" : titleEdit.Text.Trim();
            return Document.Title != next;
        }

        /// <summary>
        /// Reacts to typing without changing Document. The canvas previews the new text, the title
        /// colour and prompt visibility follow the kind the text would give (for example read
        /// versus print), and the recovery timer restarts.
        /// </summary>
        private void InspectorEdited() {
            if (loadingInspector || changingDocument || Document == null) return;
            Canvas.PreviewText(editingNodeId, expression.Text);
            FlowNode edited = Document.Nodes.FirstOrDefault(n => n.Id == editingNodeId);
            if (edited != null) { NodeKind shown = IoInstruction.VisualKind(edited); selectionTitle.ForeColor = Ui.KindColor(shown); prompt.Visible = promptLabel.Visible = shown == NodeKind.Input; }
            if (applyButton != null) applyButton.Enabled = InspectorHasChanges();
            UpdateDocumentLabels();
            if (!ignoreRecovery) { recoveryTimer.Stop(); recoveryTimer.Start(); }
        }

        /// <summary>
        /// Takes the undo snapshot before an edit. When more than 80 snapshots exist, the 80 newest
        /// are kept: Take(80) reads from the top (newest), and Reverse pushes them back oldest
        /// first so the order is preserved. Any edit also clears redo, discards the running
        /// simulation and drops validation results, since all of them describe the old diagram. It
        /// is skipped during a document swap.
        /// </summary>
        private void PrepareMutation() {
            if (changingDocument || Document == null) return;
            undo.Push(DiagramIO.Clone(Document));
            if (undo.Count > 80) { var items = undo.Take(80).Reverse().ToArray(); undo.Clear(); foreach (Diagram item in items) undo.Push(item); }
            redo.Clear(); ResetRun(false); issues.Clear(); Canvas.IssueNodeIds = new HashSet<string>(); ClearValidation();
        }

        private void MarkDirty() {
            dirty = true;
            UpdateDocumentLabels();
            if (!ignoreRecovery) { recoveryTimer.Stop(); recoveryTimer.Start(); }
        }

        /// <summary>
        /// Also reschedules the pseudocode preview. The "•" and "*" markers appear when the
        /// document is dirty or the inspector holds uncommitted text. An unsaved document shows
        /// "Progetto locale" instead of a file name.
        /// </summary>
        private void UpdateDocumentLabels() {
            if (livePseudocode != null) livePseudocode.Schedule();
            bool changed = dirty || InspectorHasChanges();
            documentTitle.Text = Document.Title + (changed ? "  •" : "");
            statsLabel.Text = $"{Document.Nodes.Count} {(Document.Nodes.Count == 1 ? "blocco" : "blocchi")}   ·   {Document.Edges.Count} {(Document.Edges.Count == 1 ? "collegamento" : "collegamenti")}   ·   {(currentPath == null ? "Progetto locale" : Path.GetFileName(currentPath))}";
            Text = (changed ? "* " : "") + Document.Title + " — Drasaza v1";
            undoButton.Enabled = undo.Count > 0; redoButton.Enabled = redo.Count > 0;
        }

        /// <summary>
        /// Pending text is committed first, so it becomes its own undo entry and this undo reverts
        /// exactly that typing. The current diagram goes onto redo before the snapshot is restored.
        /// </summary>
        private void Undo() {
            Canvas.CancelConnection(); CommitInspector();
            if (undo.Count == 0) return;
            redo.Push(DiagramIO.Clone(Document)); ApplyHistory(undo.Pop()); SetStatus("Modifica annullata.");
        }

        private void Redo() {
            Canvas.CancelConnection(); CommitInspector();
            if (redo.Count == 0) return;
            Diagram d = redo.Pop(); undo.Push(DiagramIO.Clone(Document)); ApplyHistory(d); SetStatus("Modifica ripetuta.");
        }

        /// <summary>
        /// Swaps in a history snapshot and keeps the selection by id. The selected edge is restored
        /// only if it still exists in the snapshot. The document counts as dirty afterwards,
        /// because the restored state is not known to match the saved file.
        /// </summary>
        private void ApplyHistory(Diagram d) {
            string[] selection = Canvas.SelectedNodeIds.ToArray();
            string selectedEdge = Canvas.SelectedEdgeId;
            changingDocument = true; ResetRun(false); Document = d; Canvas.Diagram = d; Canvas.SelectNodes(selection);
            if (!string.IsNullOrEmpty(selectedEdge) && d.Edges.Any(edge => edge.Id == selectedEdge)) Canvas.SelectEdge(selectedEdge);
            editingNodeId = null; changingDocument = false; issues.Clear(); Canvas.IssueNodeIds = new HashSet<string>(); ClearValidation();
            LoadInspector(); MarkDirty(); Canvas.Invalidate();
        }

        /// <summary>
        /// Starts drawing a link from the selected node. branch is "next", "true" or "false",
        /// matching FlowEdge.Branch.
        /// </summary>
        private void BeginLink(string branch) {
            CommitInspector();
            if (SelectedNode == null) return;
            Canvas.BeginConnect(SelectedNode.Id, branch); Canvas.Focus();
            SetStatus("Clicca un blocco, oppure un punto vuoto per scegliere un nuovo blocco già collegato. Esc annulla.");
        }

        /// <summary>
        /// Edits a decision's branch labels and colours. If the dialog is confirmed with the same
        /// four values, nothing is recorded, so no empty undo step appears.
        /// </summary>
        private void EditBranchStyles() {
            CommitInspector();
            FlowNode node = SelectedNode;
            if (node == null || node.Kind != NodeKind.Decision) return;
            using (var dialog = new BranchStyleDialog(node)) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (node.GetBranchLabel("true") == dialog.TrueLabel && node.GetBranchLabel("false") == dialog.FalseLabel && node.GetBranchColor("true") == dialog.TrueColor && node.GetBranchColor("false") == dialog.FalseColor) return;
                PrepareMutation();
                node.TrueLabel = dialog.TrueLabel; node.FalseLabel = dialog.FalseLabel; node.TrueColor = dialog.TrueColor; node.FalseColor = dialog.FalseColor;
                MarkDirty(); Canvas.Invalidate(); LoadInspector(); SetStatus("Etichette e colori aggiornati.");
            }
        }

        /// <summary>
        /// Removes every outgoing edge of the selected node in one undo step. A node with no
        /// outgoing edges is left alone.
        /// </summary>
        private void Disconnect() {
            CommitInspector();
            if (SelectedNode == null) return;
            string id = SelectedNode.Id;
            if (!Document.Edges.Any(e => e.From == id)) return;
            PrepareMutation(); Document.Edges.RemoveAll(e => e.From == id); MarkDirty(); LoadInspector(); Canvas.Invalidate(); SetStatus("Collegamenti in uscita rimossi.");
        }

        /// <summary>
        /// Runs the validator on the committed document and leaves canvas-only mode so results are
        /// visible. Only error-severity issues that name a node are highlighted on the canvas. It
        /// returns true when there are no errors, so warnings alone do not block a run.
        /// </summary>
        internal bool Verify(bool show) {
            SetCanvasFocus(false); CommitInspector(); issues = Validator.Validate(Document);
            Canvas.IssueNodeIds = new HashSet<string>(issues.Where(i => i.Severity == Severity.Error && !string.IsNullOrEmpty(i.NodeId)).Select(i => i.NodeId));
            Canvas.Invalidate(); RenderIssues(); if (show) tabs.SelectedTab = verifyTab;
            int errors = issues.Count(x => x.Severity == Severity.Error);
            SetStatus(errors == 0 ? "Nessun errore bloccante. Esegui o prova i tuoi dati per controllare il risultato." : errors + (errors == 1 ? " errore" : " errori") + " da correggere. Clicca una segnalazione per trovare il blocco.");
            return errors == 0;
        }

        private void ClearValidation() {
            issuePanel.SetIssues(null, completed: false);
            verifySummary.Text = "Controlla il diagramma";
            verifySummary.ForeColor = Ui.Ink;
            verifyIntro.Text = "La verifica controlla struttura, espressioni e variabili. Prova dati confronta anche i risultati.";
        }

        /// <summary>
        /// Shows a green summary when there are no errors (with a warning count if any) and a red
        /// error count otherwise.
        /// </summary>
        private void RenderIssues() {
            int errors = issues.Count(i => i.Severity == Severity.Error), warnings = issues.Count(i => i.Severity == Severity.Warning);
            verifySummary.Text = errors == 0 ? "Pronto per la prova" : errors + " " + (errors == 1 ? "errore da correggere" : "errori da correggere");
            verifySummary.ForeColor = errors == 0 ? Ui.Green : Ui.Red;
            verifyIntro.Text = errors == 0 ? "Struttura e sintassi: nessun errore. " + (warnings > 0 ? warnings + " avvisi da valutare. " : "") + "Esegui l'algoritmo con i tuoi dati." : "Clicca una segnalazione per raggiungere il blocco. Correggi il problema e premi Ricontrolla.";
            issuePanel.SetIssues(issues, completed: true);
        }

        /// <summary>
        /// Reuses an unfinished runner. Otherwise the diagram must pass Verify, and a new
        /// Interpreter is created with 10000, the same limit the step label reports. It returns
        /// false when verification fails or the new runner is already in the Error state.
        /// </summary>
        private bool EnsureRunner() {
            CommitInspector(); if (Runner != null && Runner.State != RuntimeState.Completed && Runner.State != RuntimeState.Error) return true;
            if (!Verify(false)) { tabs.SelectedTab = verifyTab; return false; }
            Runner = new Interpreter(Document, 10000); automatic = false; RefreshRuntime(); return Runner.State != RuntimeState.Error;
        }

        /// <summary>
        /// A finished run is restarted. If the runner is waiting for input, only the input box gets
        /// focus: automatic is already true, so SubmitInput starts the timer once a value is
        /// accepted.
        /// </summary>
        internal void StartRun() {
            SetCanvasFocus(false);
            if (Runner != null && (Runner.State == RuntimeState.Completed || Runner.State == RuntimeState.Error)) ResetRun(false);
            if (!EnsureRunner()) return;
            tabs.SelectedTab = runTab; automatic = true;
            if (Runner.State == RuntimeState.WaitingForInput) { inputValue.Focus(); return; }
            runTimer.Start(); RefreshRuntime();
        }

        /// <summary>
        /// Unlike StartRun, a finished run is not restarted here; the user is pointed to
        /// Ricomincia. The timer is stopped and exactly one step runs.
        /// </summary>
        internal void SingleStep() {
            SetCanvasFocus(false); CommitInspector();
            if (Runner != null && (Runner.State == RuntimeState.Completed || Runner.State == RuntimeState.Error)) { tabs.SelectedTab = runTab; SetStatus("La simulazione è terminata. Premi Ricomincia per ripartire."); return; }
            if (!EnsureRunner()) return;
            runTimer.Stop(); automatic = false; tabs.SelectedTab = runTab;
            if (Runner.State == RuntimeState.WaitingForInput) { inputValue.Focus(); return; }
            Runner.Step(); RefreshRuntime();
        }

        /// <summary>
        /// A tick is skipped while the previous one is still running and, except at Istantanea,
        /// while the canvas is still animating the last step, so steps never outrun the animation.
        /// At Istantanea up to 240 steps run per tick but the batch stops after about 6 ms, keeping
        /// the window responsive. The timer stops on completion, error or an input request.
        /// </summary>
        private void RunTick() {
            if (ticking || Runner == null || (speed.SelectedIndex != 3 && Canvas.HasFlowAnimation)) return;
            ticking = true;
            try {
                int steps = speed.SelectedIndex == 3 ? 240 : 1;
                Stopwatch timer = Stopwatch.StartNew();
                for (int i = 0; i < steps; i++) {
                    if (Runner.State == RuntimeState.Completed || Runner.State == RuntimeState.Error || Runner.State == RuntimeState.WaitingForInput) break;
                    Runner.Step();
                    if (steps > 1 && timer.ElapsedMilliseconds >= 6) break;
                }
                if (Runner.State == RuntimeState.Completed || Runner.State == RuntimeState.Error || Runner.State == RuntimeState.WaitingForInput) runTimer.Stop();
                RefreshRuntime();
            } finally { ticking = false; }
        }

        /// <summary>
        /// Stops automatic stepping but keeps the runner, so Esegui resumes where it paused.
        /// </summary>
        private void PauseRun() { runTimer.Stop(); automatic = false; RefreshRuntime(); }

        /// <summary>
        /// Discards the runner and the canvas highlights. Only the Ricomincia button (focus true)
        /// also switches to the runtime tab and reports the reset.
        /// </summary>
        private void ResetRun(bool focus) {
            runTimer.Stop(); automatic = false; Runner = null; Canvas.CurrentNodeId = null; Canvas.CurrentEdgeId = null; RefreshRuntime();
            if (focus) { tabs.SelectedTab = runTab; SetStatus("Simulazione azzerata. Puoi ricominciare con nuovi valori."); }
        }

        /// <summary>
        /// If ProvideInput rejects the value, the text stays in the box for correction and the
        /// runtime refresh shows the runner's message. An accepted value clears the box and, in
        /// automatic mode, resumes the timer.
        /// </summary>
        internal void SubmitInput() {
            if (Runner == null || Runner.State != RuntimeState.WaitingForInput) return;
            bool accepted = Runner.ProvideInput(inputValue.Text);
            if (accepted) {
                inputValue.Clear();
                if (automatic && Runner.State != RuntimeState.Completed && Runner.State != RuntimeState.Error) runTimer.Start();
            }
            RefreshRuntime();
        }

        /// <summary>
        /// Mirrors the runner into the UI. When Runner is a different instance from the one
        /// displayed (new or null), the shown rows, output and input tracking are reset so the
        /// incremental updates below start from empty.
        /// </summary>
        private void RefreshRuntime() {
            if (runtimePanel == null) return;
            AnimateRuntimeDeck();
            if (!ReferenceEquals(displayedRunner, Runner)) {
                displayedRunner = Runner; displayedOutputCount = 0; runtimeRows.Clear(); displayedInputNode = null;
                displayedInputStep = -1; observedFlowStep = -1;
                variables.Items.Clear(); output.Clear();
            }
            if (Runner == null) {
                runtimeTitle.Text = "Pronto a partire"; runtimeTitle.ForeColor = Ui.Ink;
                runtimeInfo.Text = "Premi Esegui per seguire il flusso oppure Un passo per avanzare di un blocco.";
                stepLabel.Text = "0 passi"; inputPanel.Visible = false;
            }
            else {
                switch (Runner.State) {
                    case RuntimeState.Completed: runtimeTitle.Text = "Esecuzione finita"; runtimeTitle.ForeColor = Ui.Green; break;
                    case RuntimeState.Error: runtimeTitle.Text = "C'è un problema"; runtimeTitle.ForeColor = Ui.Red; break;
                    case RuntimeState.WaitingForInput: runtimeTitle.Text = "Serve un valore"; runtimeTitle.ForeColor = Ui.Blue; break;
                    default: runtimeTitle.Text = runTimer.Enabled ? "In esecuzione" : "In pausa"; runtimeTitle.ForeColor = Ui.Blue; break;
                }
                runtimeInfo.Text = Runner.State == RuntimeState.Error ? Runner.Error : Runner.LastMessage;
                stepLabel.Text = $"{Runner.Steps} {(Runner.Steps == 1 ? "passo eseguito" : "passi eseguiti")}  ·  limite 10.000";
                bool waiting = Runner.State == RuntimeState.WaitingForInput;
                inputPanel.Visible = waiting;
                if (waiting) {
                    inputQuestion.Text = Runner.InputPrompt;
                    inputValue.AccessibleName = "Valore per " + Runner.InputVariable;
                    // The box is cleared and focused only for a new request (different node or
                    // step), so refreshes during the same request do not wipe what is being typed.
                    bool refocus = displayedInputNode != Runner.CurrentNodeId || displayedInputStep != Runner.Steps;
                    if (refocus) { inputValue.Clear(); if (inputPanel.Visible) inputValue.Focus(); }
                    displayedInputNode = Runner.CurrentNodeId; displayedInputStep = Runner.Steps;
                }
                else { displayedInputNode = null; displayedInputStep = -1; }
                UpdateRuntimeVariables(); AppendRuntimeOutput();
                // While waiting, the highlighted node is the one asking for input. Otherwise it is
                // the last executed node, falling back to the current one.
                string shownNode = Runner.State == RuntimeState.WaitingForInput ? Runner.CurrentNodeId : Runner.LastNodeId ?? Runner.CurrentNodeId;
                // Animates only when the step or the highlight changed. In automatic mode the
                // animation lasts the timer interval minus 35 ms, at least 65: Normale gives 615
                // ms and Istantanea 65. Manual steps use 470 ms.
                if (observedFlowStep != Runner.Steps || Canvas.CurrentNodeId != shownNode || Canvas.CurrentEdgeId != Runner.LastEdgeId) {
                    Canvas.CurrentNodeId = shownNode;
                    Canvas.AnimateFlowStep(Runner.LastEdgeId, automatic ? Math.Max(65, runTimer.Interval - 35) : 470);
                    observedFlowStep = Runner.Steps;
                }
            }
            LayoutRuntime();
            pauseButton.Enabled = runTimer.Enabled;
            resetButton.Enabled = Runner != null;
            // "Riprendi" marks a run that is paused mid-way and can continue.
            runButton.Text = Runner != null && Runner.State == RuntimeState.Running && !runTimer.Enabled ? "Riprendi" : "Esegui";
            runButton.Enabled = !runTimer.Enabled; stepButton.Enabled = !runTimer.Enabled;
            if (Runner != null) UpdateRuntimeStatus();
        }

        private void UpdateRuntimeStatus() {
            switch (Runner.State) {
                case RuntimeState.Completed: SetStatus($"Esecuzione finita. {Runner.Steps} {(Runner.Steps == 1 ? "blocco eseguito" : "blocchi eseguiti")}. Premi Riprova per ricominciare."); break;
                case RuntimeState.Error: SetStatus("Esecuzione interrotta: " + Runner.Error + " Premi Riprova dopo la correzione."); break;
                case RuntimeState.WaitingForInput: SetStatus("In attesa del dato per «" + Runner.InputVariable + "». Inseriscilo e premi Invia."); break;
                case RuntimeState.Ready: SetStatus("Pronto per la prova. Premi Esegui oppure Un passo."); break;
                default: SetStatus(runTimer.Enabled ? "Simulazione in corso. Pausa ferma l'avanzamento; Ricomincia riparte da zero." : "Simulazione in pausa. Esegui riprende; Un passo avanza di un blocco."); break;
            }
        }

        /// <summary>
        /// Updates the variables list in place. Changed values are rewritten, new names are
        /// inserted at their sorted position, and names the runner no longer has are removed.
        /// BeginUpdate is called once, at the first actual change, and EndUpdate only if it was
        /// called, so a refresh with no changes does not redraw.
        /// </summary>
        private void UpdateRuntimeVariables() {
            bool update = false;
            try {
                foreach (var pair in Runner.Variables) {
                    string value = ValueFormatter.Format(pair.Value);
                    if (runtimeRows.TryGetValue(pair.Key, out ListViewItem row)) {
                        if (row.SubItems[1].Text != value) {
                            if (!update) { variables.BeginUpdate(); update = true; }
                            row.SubItems[1].Text = value;
                        }
                        continue;
                    }
                    if (!update) { variables.BeginUpdate(); update = true; }
                    row = new ListViewItem(pair.Key); row.SubItems.Add(value);
                    int insertAt = 0;
                    while (insertAt < variables.Items.Count && StringComparer.CurrentCulture.Compare(variables.Items[insertAt].Text, pair.Key) < 0) insertAt++;
                    variables.Items.Insert(insertAt, row);
                    runtimeRows.Add(pair.Key, row);
                }
                // The stale-row scan runs only when the counts differ, since after the loop above
                // equal counts mean no row is stale.
                if (runtimeRows.Count != Runner.Variables.Count) {
                    foreach (string stale in runtimeRows.Keys.Where(key => !Runner.Variables.ContainsKey(key)).ToArray()) {
                        if (!update) { variables.BeginUpdate(); update = true; }
                        variables.Items.Remove(runtimeRows[stale]); runtimeRows.Remove(stale);
                    }
                }
            } finally { if (update) variables.EndUpdate(); }
        }

        /// <summary>
        /// Appends only the lines added since the last refresh. A shorter output than before means
        /// a new run, so the box is cleared. Each line after the very first is preceded by a
        /// newline, joining it to text already shown.
        /// </summary>
        private void AppendRuntimeOutput() {
            int count = Runner.Output.Count;
            if (count < displayedOutputCount) { output.Clear(); displayedOutputCount = 0; }
            if (count == displayedOutputCount) return;
            int oldSelection = output.SelectionStart, oldLength = output.SelectionLength;
            // The box scrolls to the end only if the caret was already at the end with no
            // selection. Otherwise the user's selection is restored, clamped to the text length.
            bool followOutput = oldLength == 0 && oldSelection == output.TextLength;
            StringBuilder appended = new StringBuilder();
            for (int i = displayedOutputCount; i < count; i++) { if (i > 0) appended.Append(Environment.NewLine); appended.Append(Runner.Output[i]); }
            output.AppendText(appended.ToString());
            displayedOutputCount = count;
            if (followOutput) { output.SelectionStart = output.TextLength; output.ScrollToCaret(); }
            else output.Select(Math.Min(oldSelection, output.TextLength), Math.Min(oldLength, Math.Max(0, output.TextLength - oldSelection)));
        }

        private void LayoutRuntime() {
            LayoutRuntimeDeck();
        }

        /// <summary>
        /// Scales a layout value by the DPI ratio and rounds it. At 120 DPI (scale 1.25), 24
        /// becomes 30.
        /// </summary>
        private int S(int value) { return (int)Math.Round(value * dpiScale); }
        private void SetBox(Control c, int x, int y, int w, int h) { c.SetBounds(S(x), S(y), S(w), S(h)); }
        /// <summary>
        /// dpiScale is set here and every hand-placed layout is run again with it, since the
        /// earlier passes used scale 1.
        /// </summary>
        protected override void OnLoad(EventArgs e) { base.OnLoad(e); using (Graphics graphics = CreateGraphics()) dpiScale = graphics.DpiX / 96f; LayoutRuntime(); LoadInspector(); ArrangeContext(); LayoutTabs(); }

        /// <summary>
        /// Data tests require a diagram without errors. Otherwise the Verifica tab is opened.
        /// </summary>
        private void ShowTests() {
            CommitInspector();
            if (!Verify(false)) { tabs.SelectedTab = verifyTab; return; }
            PauseRun();
            using (TestDialog dialog = new TestDialog(Document)) dialog.ShowDialog(this);
        }

        private void NewDocument() {
            if (!ConfirmDiscard()) return;
            SetDocument(DiagramIO.CreateBlank(), null, false);
            Canvas.FitToView();
        }

        private void OpenDocument() {
            if (!ConfirmDiscard()) return;
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Diagrammi Drasaza (*.drasaza; *.flow)|*.drasaza;*.flow|Progetti Drasaza (*.drasaza)|*.drasaza|Diagrammi precedenti (*.flow)|*.flow|Tutti i file (*.*)|*.*", Title = "Apri un diagramma", CheckFileExists = true }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                LoadPath(dialog.FileName);
            }
        }

        /// <summary>
        /// Returns false after showing the error, which the Shown handler uses to decide whether to
        /// offer recovery.
        /// </summary>
        internal bool LoadPath(string path) {
            try {
                Diagram loaded = DiagramIO.Load(path);
                SetDocument(loaded, path, false); RecentProjects.Remember(path);
                return true;
            }
            catch (Exception ex) { ShowError("Impossibile aprire il diagramma", ex); return false; }
        }

        /// <summary>
        /// Saves go only to .drasaza. A new document, Save As, or a file opened in another format
        /// such as .flow always prompts for a path.
        /// </summary>
        private bool SaveDocument(bool saveAs) {
            // Pending text is committed so it is saved. The extension check ignores case, so
            // ".DRASAZA" is saved in place. A successful save clears dirty and removes this
            // window's recovery file.
            CommitInspector();
            string target = currentPath;
            if (target == null || saveAs || !string.Equals(Path.GetExtension(target), ".drasaza", StringComparison.OrdinalIgnoreCase)) {
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Progetto Drasaza (*.drasaza)|*.drasaza", Title = "Salva il diagramma", DefaultExt = "drasaza", AddExtension = true, FileName = SafeName(Document.Title) + ".drasaza", OverwritePrompt = true }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                    target = dialog.FileName;
                }
            }
            try {
                DiagramIO.Save(target, Document); RecentProjects.Remember(target);
                currentPath = target; dirty = false;
                if (!ignoreRecovery) DeleteRecovery();
                UpdateDocumentLabels(); SetStatus("Salvato: " + Path.GetFileName(target));
                return true;
            }
            catch (Exception ex) { ShowError("Salvataggio non riuscito", ex); return false; }
        }

        /// <summary>
        /// Returns true when the document may be replaced: it is clean, the user chose No, or chose
        /// Yes and the save succeeded. Cancel, or a cancelled save dialog, returns false.
        /// </summary>
        private bool ConfirmDiscard() {
            CommitInspector(); if (!dirty) return true;
            PauseRun(); DialogResult answer = FlowMessageDialog.Show(this, "Vuoi salvare le modifiche a «" + Document.Title + "»?", "Modifiche da salvare", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            return answer == DialogResult.No || (answer == DialogResult.Yes && SaveDocument(false));
        }

        /// <summary>
        /// The example is picked before the save question, so cancelling the picker never asks
        /// about unsaved changes.
        /// </summary>
        private void ChooseExample() {
            using (ExamplesDialog dialog = new ExamplesDialog()) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!ConfirmDiscard()) return;
                SetDocument(dialog.Selected, null, false); Canvas.FitToView();
            }
        }

        /// <summary>
        /// Builds the menu once and reuses it. Only the undo and redo states are refreshed on each
        /// open. Undo is also enabled with uncommitted inspector text, because Undo commits that
        /// text before reverting.
        /// </summary>
        private void ShowMore(Control anchor) {
            if (IsDisposed || Disposing) return;
            if (moreMenu == null || moreMenu.IsDisposed) {
                moreMenu = new FlowContextMenu { Font = Ui.Font(9.5f), ShowImageMargin = false, Padding = new Padding(4), BackColor = Ui.Surface, ForeColor = Ui.Ink };
                moreMenu.Items.Add("Salva con nome…", null, (s, e) => SaveDocument(true));
                moreMenu.Items.Add("Esporta…   PDF, SVG, PNG", null, (s, e) => ShowExport());
                moreMenu.Items.Add("Importa / modifica pseudocodice…", null, (s, e) => ShowPseudocode());
                moreMenu.Items.Add("Rinomina diagramma", null, (s, e) => { EnterEditor(); Canvas.SelectNode(null); tabs.SelectedTab = blockTab; titleEdit.Focus(); titleEdit.SelectAll(); });
                moreMenu.Items.Add("Home e progetti recenti", null, (s, e) => ShowHome());
                moreMenu.Items.Add(new ToolStripSeparator());
                moreUndo = (ToolStripMenuItem)moreMenu.Items.Add("Annulla modifica     Ctrl+Z", null, (s, e) => Undo());
                moreRedo = (ToolStripMenuItem)moreMenu.Items.Add("Ripeti modifica     Ctrl+Y", null, (s, e) => Redo());
                moreMenu.Items.Add(new ToolStripSeparator());
                moreMenu.Items.Add("Solo foglio / pannelli   F8", null, (s, e) => { EnterEditor(); SetCanvasFocus(!canvasFocus); });
                moreMenu.Items.Add("Rinomina variabile…", null, (s, e) => RenameDocumentVariable());
                moreMenu.Items.Add("Comandi rapidi", null, (s, e) => ShowShortcuts());
                moreMenu.Items.Add("Attiva icona e doppio clic dei progetti", null, (s, e) => {
                    try { InstallIntegration.InstallCurrent(); SetStatus("Apertura dei file attivata. I progetti .drasaza usano l'icona Drasaza e si aprono con doppio clic."); FlowMessageDialog.Show(this, "Drasaza è pronto per aprire i progetti con doppio clic.\n\nSe Windows aveva già un'altra app predefinita, scegli Drasaza da Apri con. I progetti e i progressi sono conservati.", "File Drasaza", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    catch (Exception ex) { ShowError("Configurazione non completata", ex); }
                });
                moreMenu.Items.Add("Leggi il mio flowchart", null, (s, e) => { CommitInspector(); TutorTextDialog.ShowText(this, "Il tuo flowchart, spiegato", TutorDiagnostics.Describe(Document)); });
                moreMenu.Items.Add("Spiega la casella selezionata", null, (s, e) => ExplainSelectedBlock());
                var motion = new ToolStripMenuItem("Animazioni dell’interfaccia") { Checked = UiMotion.PreferredEnabled, CheckOnClick = true };
                // SetEnabled returns false when the preference cannot be saved, and the status bar
                // reports it.
                motion.Click += (s, e) => { if (!UiMotion.SetEnabled(motion.Checked)) SetStatus("Non riesco a salvare la preferenza delle animazioni."); };
                moreMenu.Items.Add(motion);
                moreMenu.Items.Add("Autore e condizioni d’uso", null, (s, e) => TutorTextDialog.ShowText(this, "Drasaza · evnoza", "Drasaza — Condizioni d’uso\nCopyright © 2026 evnoza. Tutti i diritti riservati.\n\nDrasaza è un progetto di evnoza.\nÈ consentito scaricare e utilizzare gratuitamente le versioni ufficiali per uso personale, didattico e professionale. I diagrammi e gli elaborati creati dall’utente restano dell’utente.\n\nSenza autorizzazione scritta dell’autore non è consentito rimuovere o alterare l’attribuzione, rivendere il software, distribuirne versioni modificate o ripubblicarlo presentandolo come un proprio prodotto. Per condividere l’app, usa il collegamento al progetto ufficiale: https://github.com/evnoza/Drasaza\n\nNon viene concessa una licenza sul codice sorgente. Restano salvi i diritti inderogabili previsti dalla legge e quelli espressamente concessi dai termini delle piattaforme che ospitano il progetto. I componenti di terzi mantengono i propri titolari e le rispettive condizioni.\n\nIl software è fornito senza garanzie, nei limiti consentiti dalla legge. Conserva copie dei tuoi progetti e verifica i risultati con dati di prova.\n"));
                moreMenu.Items.Add("Informazioni su Drasaza", null, (s, e) => FlowMessageDialog.Show(this, "Drasaza v1\nUn progetto di evnoza.\nCopyright © 2026 evnoza. Tutti i diritti riservati.\n\nEditor e simulatore di diagrammi di flusso.\n\nTasto sinistro: seleziona. Rotella premuta: sposta la vista. Tasto destro: menu.\nClicca + per aggiungere un passaggio, oppure trascinalo sul foglio.\nTema chiaro e scuro con preferenza ricordata.\n\nSalva e riapri progetti .drasaza, importa anche .flow.\nEsporta PDF, SVG e PNG. Il lavoro resta sul computer.\n\nLa verifica aiuta a trovare errori di struttura e sintassi. I risultati vanno controllati con dati di prova.", "Drasaza v1", MessageBoxButtons.OK, MessageBoxIcon.Information));
            }
            Ui.StyleMenu(moreMenu);
            moreUndo.Enabled = undo.Count > 0 || InspectorHasChanges(); moreRedo.Enabled = redo.Count > 0;
            moreMenu.Show(anchor, new Point(S(245), anchor.Height));
        }

        /// <summary>
        /// Reports the exported file name only when the dialog returns OK.
        /// </summary>
        private void ShowExport() {
            CommitInspector();
            using (var dialog = new ExportDialog(Canvas)) if (dialog.ShowDialog(this) == DialogResult.OK) SetStatus("Esportato: " + Path.GetFileName(dialog.ExportedPath));
        }

        /// <summary>
        /// The pseudocode draft survives closing the dialog but is dropped once Document is a
        /// different instance. Applying generated code asks to save, loads the result as a dirty
        /// document and closes the dialog. dialog is declared before the using statement so the
        /// callback can close it.
        /// </summary>
        internal void ShowPseudocode() {
            CommitInspector();
            PauseRun();
            Canvas.CancelConnection();
            if (!ReferenceEquals(pseudocodeSource, Document)) { pseudocodeSource = Document; pseudocodeDraft = null; }
            PseudocodeDialog dialog = null;
            using (dialog = new PseudocodeDialog(Document, pseudocodeDraft, generated => {
                if (!ConfirmDiscard()) return;
                SetDocument(generated, null, true);
                Canvas.FitToView();
                SetStatus("Diagramma creato dal pseudocodice. Verifica ed esegui per provarlo.");
                dialog.Close();
            }, text => { pseudocodeDraft = text; }))
                dialog.ShowDialog(this);
        }

        private void ShowGuide() { using (GuideDialog dialog = new GuideDialog()) dialog.ShowDialog(this); }

        /// <summary>
        /// Cancels closing when the user backs out of saving. Otherwise it stops the run and
        /// deletes the recovery file this window owns.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e) {
            if (!ConfirmDiscard()) { e.Cancel = true; return; }
            runTimer.Stop(); if (!ignoreRecovery) DeleteRecovery();
        }

        /// <summary>
        /// Debounced recovery write. During a pointer drag it retries after another interval.
        /// CommitInspector can call MarkDirty and restart the timer, so the timer is stopped again
        /// before writing. Only dirty documents are written, and an existing recovery file that
        /// this window does not own is left alone (the IOException lands in the catch). The encoded
        /// bytes become ownedRecovery for later ownership checks.
        /// </summary>
        private void SaveRecovery() {
            recoveryTimer.Stop(); if (ignoreRecovery) return;
            if (Canvas.IsPointerGestureActive) { recoveryTimer.Start(); return; }
            CommitInspector();
            recoveryTimer.Stop(); if (!dirty) return;
            try {
                WithRecoveryLock(() => {
                    if (File.Exists(recoveryPath) && !OwnsCurrentRecovery()) throw new IOException("Recupero di un altro documento.");
                    byte[] encoded = DiagramIO.EncodeDocument(Document);
                    Directory.CreateDirectory(Path.GetDirectoryName(recoveryPath));
                    DiagramIO.Save(recoveryPath, Document);
                    ownedRecovery = encoded;
                });
            }
            catch { SetStatus("Recupero automatico non disponibile. Usa Salva per conservare il diagramma."); }
        }

        /// <summary>
        /// SetDocument clears ownedRecovery, so ownership of the loaded file is claimed afterwards.
        /// The recovered document is dirty, which also restarts the recovery timer.
        /// </summary>
        private void LoadRecovery() {
            WithRecoveryLock(() => {
                byte[] recovered = ReadRecovery();
                SetDocument(DiagramIO.DecodeDocument(recovered), null, true);
                ownedRecovery = recovered;
            });
        }

        /// <summary>
        /// Serialises recovery access across windows with a session-local named mutex. The name is
        /// the hex SHA-256 of the upper-cased full path, so every window using the same file shares
        /// one lock. WaitOne(0) does not wait: if another window holds the lock, an IOException is
        /// thrown. An abandoned mutex counts as acquired. It is released only if this call acquired
        /// it.
        /// </summary>
        private void WithRecoveryLock(Action action) {
            string key;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                key = "Local\\Drasaza.Recovery." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(recoveryPath).ToUpperInvariant()))).Replace("-", "");
            using (var mutex = new System.Threading.Mutex(false, key)) {
                bool acquired = false;
                try {
                    try { acquired = mutex.WaitOne(0); }
                    catch (System.Threading.AbandonedMutexException) { acquired = true; }
                    if (!acquired) throw new IOException("Recupero occupato da un'altra finestra.");
                    action();
                }
                finally { if (acquired) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Reads the whole file in a loop because Read can return fewer bytes than requested. A
        /// zero-byte read before the buffer is full means the file shrank while being read.
        /// </summary>
        private byte[] ReadRecovery() {
            using (FileStream file = new FileStream(recoveryPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Empty files and files over DiagramIO.MaxFileBytes (4 MiB) are rejected. This also
                // keeps the (int) cast on the next line in range.
                if (file.Length <= 0 || file.Length > DiagramIO.MaxFileBytes) throw new InvalidDataException("Il recupero è vuoto o supera il limite consentito.");
                byte[] value = new byte[(int)file.Length];
                int offset = 0;
                while (offset < value.Length) {
                    int read = file.Read(value, offset, value.Length - offset);
                    if (read == 0) throw new InvalidDataException("Il recupero è incompleto.");
                    offset += read;
                }
                return value;
            }
        }

        /// <summary>
        /// Compares the file on disk with the bytes this window wrote or loaded. The length check
        /// comes first, so the file is read only when the sizes already match.
        /// </summary>
        private bool OwnsCurrentRecovery() {
            return ownedRecovery != null && File.Exists(recoveryPath) &&
                new FileInfo(recoveryPath).Length == ownedRecovery.Length && ReadRecovery().SequenceEqual(ownedRecovery);
        }

        /// <summary>
        /// Deletes the recovery file only while it still matches ownedRecovery. Lock and IO errors
        /// are swallowed, and ownership is dropped in every case.
        /// </summary>
        private void DeleteRecovery() {
            recoveryTimer.Stop();
            try {
                if (ownedRecovery != null) WithRecoveryLock(() => { if (OwnsCurrentRecovery()) File.Delete(recoveryPath); });
            } catch { }
            finally { ownedRecovery = null; }
        }

        private static string SafeName(string name) { return ExportDialog.SafeFileName(name); }
        /// <summary>
        /// A null message shows the default "Pronto".
        /// </summary>
        private void SetStatus(string message) { status.Text = message ?? "Pronto"; }
        private void ShowError(string title, Exception ex) { FlowMessageDialog.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); SetStatus(title + ": " + ex.Message); }

        /// <summary>
        /// Order matters. F8 and Escape are handled first. During a pointer drag, Ctrl
        /// combinations, Delete, F5, F6 and F10 are swallowed so the document cannot change
        /// mid-gesture. Global shortcuts follow. Editing shortcuts apply only when no text box has
        /// focus and the editor is visible, so Ctrl+Z, Ctrl+A and Delete act on text inside fields.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == Keys.F8) { EnterEditor(); SetCanvasFocus(!canvasFocus); return true; }
            if (keyData == Keys.Escape && canvasFocus && !Canvas.IsPointerGestureActive && !Canvas.IsConnecting) { SetCanvasFocus(false); return true; }
            if (keyData == Keys.Escape && Canvas.IsConnecting) { Canvas.CancelConnection(); return true; }
            if (Canvas.IsPointerGestureActive && ((keyData & Keys.Control) != 0 || keyData == Keys.Delete || keyData == Keys.F5 || keyData == Keys.F6 || keyData == Keys.F10)) return true;
            if (keyData == (Keys.S | Keys.Control)) { SaveDocument(false); return true; }
            if (keyData == (Keys.S | Keys.Shift | Keys.Control)) { SaveDocument(true); return true; }
            if (keyData == (Keys.O | Keys.Control)) { OpenDocument(); return true; }
            if (keyData == (Keys.N | Keys.Control)) { NewDocument(); return true; }
            if (keyData == (Keys.Tab | Keys.Control) || keyData == (Keys.Tab | Keys.Shift | Keys.Control)) {
                // Cycles the three tabs. Adding 2 modulo 3 steps back one: Ctrl+Shift+Tab from
                // index 0 goes to 2.
                tabs.SelectedIndex = (tabs.SelectedIndex + ((keyData & Keys.Shift) != 0 ? 2 : 1)) % 3;
                return true; }
            if (keyData == Keys.F6) { EnterEditor(); Verify(true); return true; }
            if (keyData == Keys.F5) { EnterEditor(); StartRun(); return true; }
            if (keyData == Keys.F10) { EnterEditor(); SingleStep(); return true; }
            if (keyData == Keys.F1) { ShowGuide(); return true; }
            bool textEditing = ActiveTextBox(this) != null;
            if (!textEditing && editorBody.Visible) {
                if (Canvas.HandleClipboardShortcut(keyData)) return true;
                if (keyData == (Keys.Z | Keys.Control)) { Undo(); return true; }
                if (keyData == (Keys.Y | Keys.Control) || keyData == (Keys.Z | Keys.Shift | Keys.Control)) { Redo(); return true; }
                if (keyData == (Keys.A | Keys.Control)) { CommitInspector(); Canvas.SelectAllNodes(); Canvas.Focus(); return true; }
                if (keyData == (Keys.D | Keys.Control)) { CommitInspector(); Canvas.DuplicateSelected(); return true; }
                if (keyData == Keys.Delete) { Canvas.DeleteSelection(); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Follows ActiveControl through nested containers down to the focused control, and returns
        /// it only if it is a text box.
        /// </summary>
        private static TextBoxBase ActiveTextBox(ContainerControl parent) {
            Control active = parent.ActiveControl;
            while (active is ContainerControl nested) active = nested.ActiveControl;
            return active as TextBoxBase;
        }

        /// <summary>
        /// Unsubscribes from the static theme event and disposes the timers, tooltips and menu that
        /// the form created itself.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                Ui.ThemeChanged -= OnThemeChanged;
                runTimer.Dispose();
                recoveryTimer.Dispose(); tips.Dispose();
                if (moreMenu != null) moreMenu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
