/*
 * Main editor window: it keeps the collection of open documents and tracks which one is active,
 * and it wires each document's editor events to status updates, debounced smart highlighting,
 * folding and function-list scheduling, language-server attachment and plugin notifications. Files
 * reach the window through session restore, command-line paths and OpenFile. OpenFile checks for
 * duplicates, size and binary content before it builds the document and passes it to Add, which
 * does all per-document wiring in one place. The remaining methods are editing commands that act
 * on the active document's AvalonEdit editor. Each command returns early when no document is
 * active.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Rendering;
using NeoPP.Core.Text;
using NeoPP.Core.Tools;
using NeoPP.Dialogs;
using NeoPP.Editor;
using NeoPP.Plugins;
using NeoPP.Services;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NeoPP;

public partial class MainWindow : Window, IEditorHost
{
    // ---------------------------------------------------------------- state

    private List<ResultItem> _fileResults = new();
    private readonly StringBuilder _log = new();
    private List<FunctionItem> _functions = new();
    private readonly DispatcherTimer _functionTimer = new() { Interval = TimeSpan.FromMilliseconds(1200) };
    private readonly List<MacroStep> _macro = new();
    private readonly PluginLoader _plugins = new();
    private readonly List<(Key key, ModifierKeys mods, Action run)> _pluginShortcuts = new();
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly ObservableCollection<EditorDocument> _docs = new();

    /// <summary>
    /// Clears the flash message once: the Tick handler stops the timer, so a message disappears
    /// four seconds after the timer was last started.
    /// </summary>
    private readonly DispatcherTimer _flashTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Keeps firing every 20 seconds for the window's lifetime and saves the session on each tick.
    /// </summary>
    private readonly DispatcherTimer _backupTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Debounce for smart highlighting: caret and selection changes stop and restart it, so
    /// UpdateSmartHighlight runs only once, 250 ms after the last movement.
    /// </summary>
    private readonly DispatcherTimer _smartTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly Dictionary<EditorDocument, DispatcherTimer> _foldTimers = new();

    private static string BackupDir => Path.Combine(AppPaths.Root, "sicherung");

    // ---------------------------------------------------------------- start

    public MainWindow(IReadOnlyList<string> files)
    {
        InitializeComponent();
        TabStrip.ItemsSource = _docs;
        _lsp = new LspManager(_settings);
        // Matches paths case-insensitively, the same comparison OpenFile uses to detect an already
        // open file.
        _lsp.FindDocument = p => _docs.FirstOrDefault(d => string.Equals(d.FilePath, p, StringComparison.OrdinalIgnoreCase));
        _lsp.DiagnosticsChanged += d =>
        {
            if (d == _active) UpdateStatus();
            if (TabProblems.IsChecked == true && BottomPanel.Visibility == Visibility.Visible) RenderProblems();
        };
        // State and log callbacks are posted through Dispatcher.BeginInvoke, so they reach the UI
        // thread no matter which thread raised them.
        _lsp.StateChanged += () => Dispatcher.BeginInvoke(UpdateStatus);
        _lsp.Log += line => Dispatcher.BeginInvoke(() => AppendLog(line));

        SyntaxThemes.ApplyPalette();
        RestoreWindow();
        BuildMenu();

        WrapToggle.IsChecked = _settings.WordWrap;
        WhitespaceToggle.IsChecked = _settings.ShowWhitespace;
        FunctionsToggle.IsChecked = _settings.ShowFunctionList;
        FilterBox.Text = _settings.FindInFilesFilter;
        // Captures the selection as absolute start and end offsets, for example start 10 and
        // length 5 give (10, 15). With no selection, any earlier scope is left unchanged.
        OptSelection.Checked += (_, _) =>
        {
            var doc = _active;
            if (doc is { } && doc.Editor.SelectionLength > 0)
                _selectionScope = (doc.Editor.SelectionStart, doc.Editor.SelectionStart + doc.Editor.SelectionLength);
        };
        OptSelection.Unchecked += (_, _) => _selectionScope = null;
        FolderBox.Text = _settings.LastFolder;

        // The session is restored before the command-line files, so a file present in both is only
        // activated by OpenFile, not opened twice. An empty window still gets one blank document,
        // and the last tab is activated if nothing else was.
        RestoreSession();
        foreach (var f in files) OpenFile(f);
        if (_docs.Count == 0) NewDocument();
        if (_active == null) Activate(_docs[^1]);

        PreviewKeyDown += OnShortcut;
        Drop += OnDropFiles;
        Activated += (_, _) => CheckDiskChanges();
        StateChanged += (_, _) => MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

        _flashTimer.Tick += (_, _) => { _flashTimer.Stop(); FlashText.Text = ""; };
        _backupTimer.Tick += (_, _) => SaveSession();
        _backupTimer.Start();
        _smartTimer.Tick += (_, _) => { _smartTimer.Stop(); UpdateSmartHighlight(); };
        // Update check, plugin loading and side-panel layout wait until the window has loaded.
        Loaded += (_, _) =>
        {
            UpdateService.CheckOnStartup(this);
            LoadPlugins();
            ApplySidePanel();
        };
    }

    // ---------------------------------------------------------------- IEditorHost

    public EditorDocument? ActiveDoc => _active;
    public IReadOnlyList<EditorDocument> Docs => _docs;

    // ---------------------------------------------------------------- documents

    private EditorDocument Add(EditorDocument doc, bool activate = true)
    {
        doc.ApplyTheme();
        ApplyEditorOptions(doc);
        doc.PropertyChanged += OnDocPropertyChanged;
        doc.SaveRequested += d => Save(d);
        var ta = doc.Editor.TextArea;
        // Stop followed by Start restarts the 250 ms debounce interval instead of letting an
        // earlier countdown finish.
        ta.Caret.PositionChanged += (_, _) => { if (doc == _active) { UpdateStatus(); _smartTimer.Stop(); _smartTimer.Start(); } };
        ta.SelectionChanged += (_, _) => { if (doc == _active) { UpdateStatus(); _smartTimer.Stop(); _smartTimer.Start(); } };
        ta.TextEntered += (_, e) => OnTextEntered(doc, e);
        // Every typed string is offered to RecordText, so macro recording sees input before the
        // editor applies it.
        ta.TextEntering += (_, e) => RecordText(e.Text);
        // The Insert key toggles overwrite mode, so the status bar is refreshed to show the new
        // mode.
        ta.KeyUp += (_, e) => { if (e.Key == Key.Insert) UpdateStatus(); };
        doc.TextChanged += d => { if (d == _active) UpdateStatus(); ScheduleFolding(d); ScheduleFunctions(d); };
        doc.MultiCaret.Changed += () => { if (doc == _active) UpdateStatus(); };
        AttachHover(doc);
        _docs.Add(doc);
        if (activate) Activate(doc);
        _lsp.Attach(doc);
        PluginEvent(DocumentOpened, doc);
        return doc;
    }

    public EditorDocument NewDocument(string text = "", string? language = null)
    {
        var doc = new EditorDocument();
        doc.Editor.Document.Text = text;
        // Clearing the undo stack makes the initial text the baseline, so undo cannot remove it.
        doc.Editor.Document.UndoStack.ClearAll();
        if (language != null) doc.LanguageInfo = Languages.ByName(language);
        return Add(doc);
    }

    public EditorDocument? OpenFile(string path, bool activate = true)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // Paths are normalised with GetFullPath first, so relative and absolute forms of the
            // same file find the same open tab.
            var existing = _docs.FirstOrDefault(d => string.Equals(d.FilePath, full, StringComparison.OrdinalIgnoreCase));
            if (existing != null) { if (activate) Activate(existing); return existing; }
            if (!File.Exists(full)) { Flash("Datei nicht gefunden: " + full, 4); return null; }
            var info = new FileInfo(full);
            // The threshold is 200 × 1024 × 1024 = 209,715,200 bytes. The prompt shows whole
            // megabytes by integer division, so a 300.7 MiB file is reported as 300 MB.
            if (info.Length > 200L * 1024 * 1024 &&
                MessageDialog.Show(this, "Große Datei", $"„{info.Name}“ ist {info.Length / 1024 / 1024:N0} MB groß. Trotzdem öffnen?",
                    MessageBoxButton.YesNo, DialogIcon.Warning) != MessageBoxResult.Yes) return null;
            using (var head = File.OpenRead(full))
            {
                // Reads at most the first 8000 bytes, or the whole file if it is smaller. An empty
                // file gives an empty probe.
                var probe = new byte[Math.Min(8000, info.Length)];
                head.ReadExactly(probe);
                if (TextFile.LooksBinary(probe) &&
                    MessageDialog.Show(this, "Binärdatei", $"„{info.Name}“ sieht nach einer Binärdatei aus. Trotzdem als Text öffnen?",
                        MessageBoxButton.YesNo, DialogIcon.Question) != MessageBoxResult.Yes) return null;
            }

            // A lone blank tab counts as a placeholder only if it has no path, no modifications
            // and no text. It is closed after the new document has been added, so the tab list is
            // never empty in between.
            var untitled = _docs.Count == 1 && _docs[0] is { FilePath: null, IsModified: false, Editor.Document.TextLength: 0 } ? _docs[0] : null;

            var doc = EditorDocument.FromFile(full);
            Add(doc, activate);
            if (untitled != null) CloseDocument(untitled, forced: true);
            _settings.AddRecent(full);
            // GetDirectoryName returns null for a root path, and in that case the previous folder
            // is kept.
            _settings.LastFolder = Path.GetDirectoryName(full) ?? _settings.LastFolder;
            BuildRecentMenu();
            return doc;
        }
        catch (Exception ex)
        {
            // Any failure while probing or loading is reported in a dialog, and the method returns
            // null like the other refusal paths.
            MessageDialog.Show(this, "Öffnen", ex.Message, icon: DialogIcon.Error);
            return null;
        }
    }

    public void Activate(EditorDocument doc)
    {
        // Re-activating the current document does nothing, so the focus and plugin events do not
        // fire again.
        if (_active == doc) return;
        if (_active != null) _active.IsActive = false;
        _active = doc;
        doc.IsActive = true;
        EditorHost.Content = doc.Editor;
        EmptyHint.Visibility = Visibility.Collapsed;
        // Focus is deferred at Input priority so that it happens after the editor has been placed
        // into EditorHost.
        Dispatcher.BeginInvoke(new Func<bool>(() => doc.Editor.TextArea.Focus()), DispatcherPriority.Input);
        UpdateStatus();
        RefreshFunctions();
        BringTabIntoView(doc);
        PluginEvent(DocumentActivated, doc);
    }

    private void BringTabIntoView(EditorDocument doc)
    {
        // Posted at Loaded priority because the tab container for a document that was just added
        // may not exist yet.
        Dispatcher.BeginInvoke(() =>
        {
            if (TabStrip.ItemContainerGenerator.ContainerFromItem(doc) is FrameworkElement fe) fe.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    private void OnDocPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender == _active) UpdateStatus();
        // The error badge is a named Border inside the tab's template and is shown only while the
        // document reports at least one diagnostic error.
        if (e.PropertyName == nameof(EditorDocument.DiagnosticErrors) && sender is EditorDocument doc
            && TabStrip.ItemContainerGenerator.ContainerFromItem(doc) is ContentPresenter cp
            && FindChild<Border>(cp, "ErrBadge") is { } badge)
            badge.Visibility = doc.DiagnosticErrors > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------------------------------------------------------- lines

    private void MoveLines(int direction)
    {
        if (_active == null) return;
        var editor = _active.Editor;
        var doc = editor.Document;
        var (first, last) = SelectedLines();
        // && binds tighter than ||, so the move stops at the top when going up and at the bottom
        // when going down.
        if (direction < 0 && first == 1 || direction > 0 && last == doc.LineCount) return;
        var firstLine = doc.GetLineByNumber(first);
        var lastLine = doc.GetLineByNumber(last);
        // The block ends at the last selected line's EndOffset, so it excludes that line's
        // delimiter, which stays in place.
        var block = doc.GetText(firstLine.Offset, lastLine.EndOffset - firstLine.Offset);
        int column = editor.TextArea.Caret.Column, caretLineIndex = editor.TextArea.Caret.Line - first;
        int lineCount = last - first;
        bool hadSelection = editor.SelectionLength > 0;
        doc.BeginUpdate();
        try
        {
            if (direction < 0)
            {
                var prev = doc.GetLineByNumber(first - 1);
                var prevText = doc.GetText(prev.Offset, prev.Length);
                var prevDelim = doc.GetText(prev.EndOffset, prev.DelimiterLength);
                doc.Replace(prev.Offset, lastLine.EndOffset - prev.Offset, block + prevDelim + prevText);
                first--;
            }
            else
            {
                var next = doc.GetLineByNumber(last + 1);
                var nextText = doc.GetText(next.Offset, next.Length);
                var delim = doc.GetText(lastLine.EndOffset, lastLine.DelimiterLength);
                // Down move: the next line's text and the last selected line's delimiter come
                // first, then the block, which shifts it one line lower.
                doc.Replace(firstLine.Offset, next.EndOffset - firstLine.Offset, nextText + delim + block);
                first++;
            }
        }
        finally { doc.EndUpdate(); }
        // The caret keeps its column and its offset within the block, and the selection, if there
        // was one, is rebuilt over the moved lines.
        editor.TextArea.Caret.Location = new TextLocation(first + caretLineIndex, column);
        if (hadSelection)
        {
            var startLine = doc.GetLineByNumber(first);
            // Clamped to LineCount so a block that ends on the last line cannot request a line
            // past the end.
            var endLine = doc.GetLineByNumber(Math.Min(doc.LineCount, first + lineCount));
            editor.Select(startLine.Offset, endLine.EndOffset - startLine.Offset);
        }
    }

    private void ToggleComment()
    {
        if (_active == null) return;
        var info = _active.LanguageInfo;
        // Languages without a line-comment token fall back to block comments on the selection.
        if (info.LineComment == null) { BlockComment(); return; }
        var doc = _active.Editor.Document;
        var (first, last) = SelectedLines();
        var token = info.LineComment;
        var lines = Enumerable.Range(first, last - first + 1).Select(doc.GetLineByNumber).ToList();
        var nonBlank = lines.Where(l => doc.GetText(l).Trim().Length > 0).ToList();
        // Lines are uncommented only if every non-blank line starts with the token after leading
        // whitespace. Otherwise all of them are commented, so mixed selections get commented
        // again.
        bool uncomment = nonBlank.Count > 0 && nonBlank.All(l => doc.GetText(l).TrimStart().StartsWith(token.TrimEnd(), StringComparison.Ordinal));
        // The shallowest indentation of the non-blank lines sets one insertion column. For
        // example, "  a" and "    b" with "//" become "  // a" and "  //   b".
        int indent = nonBlank.Count == 0 ? 0 : nonBlank.Min(l => doc.GetText(l).TakeWhile(c => c == '\t' || c == ' ').Count());
        doc.BeginUpdate();
        try
        {
            foreach (var line in lines.AsEnumerable().Reverse())
            {
                var text = doc.GetText(line);
                // Blank lines are neither commented nor uncommented.
                if (text.Trim().Length == 0) continue;
                if (uncomment)
                {
                    int pos = text.IndexOf(token.TrimEnd(), StringComparison.Ordinal);
                    int len = token.TrimEnd().Length;
                    // Removes the token plus one following space, if there is one, which undoes
                    // the "token + space" insertion below.
                    if (pos + len < text.Length && text[pos + len] == ' ') len++;
                    doc.Remove(line.Offset + pos, len);
                }
                else
                {
                    string insertion = token.EndsWith(' ') ? token : token + " ";
                    doc.Insert(line.Offset + indent, insertion);
                }
            }
        }
        finally { doc.EndUpdate(); }
    }

    private void BlockComment()
    {
        if (_active == null) return;
        var info = _active.LanguageInfo;
        if (info.BlockStart == null || info.BlockEnd == null)
        {
            Flash(info.Name + " hat keine Blockkommentare", 4);
            return;
        }
        var editor = _active.Editor;
        var sel = editor.SelectedText;
        if (sel.StartsWith(info.BlockStart) && sel.EndsWith(info.BlockEnd))
            editor.SelectedText = sel[info.BlockStart.Length..^info.BlockEnd.Length].Trim(' ');
        else
            editor.SelectedText = info.BlockStart + " " + sel + " " + info.BlockEnd;
    }

    private void GoToLine()
    {
        if (_active == null) return;
        var editor = _active.Editor;
        var input = InputDialog.Show(this, "Gehe zu", $"Zeile (1–{editor.Document.LineCount}) – oder „Zeile:Spalte“",
            editor.TextArea.Caret.Line.ToString());
        if (input == null) return;
        // Accepts "line", "line:column" or "line,column". Input whose line part is not a number is
        // ignored.
        var parts = input.Split(':', ',');
        if (!int.TryParse(parts[0].Trim(), out int line)) return;
        int column = parts.Length > 1 && int.TryParse(parts[1].Trim(), out int c) ? c : 1;
        line = Math.Clamp(line, 1, editor.Document.LineCount);
        editor.TextArea.Caret.Location = new TextLocation(line, Math.Max(1, column));
        editor.ScrollToLine(line);
        editor.TextArea.Focus();
    }

    private void GoToMatchingBrace()
    {
        if (_active == null) return;
        var doc = _active.Editor.Document;
        int offset = _active.Editor.CaretOffset;
        // check the char at and before the caret
        foreach (int p in new[] { offset, offset - 1 })
        {
            if (p < 0 || p >= doc.TextLength) continue;
            char c = doc.GetCharAt(p);
            int open = "([{".IndexOf(c);
            int close = ")]}".IndexOf(c);
            if (open < 0 && close < 0) continue;
            // Opening brackets search forward and closing ones backward. The starting bracket
            // itself raises depth to 1, and the match is the bracket that returns it to 0.
            bool forward = open >= 0;
            char target = forward ? ")]}"[open] : "([{"[close];
            int depth = 0;
            for (int i = p; forward ? i < doc.TextLength : i >= 0; i += forward ? 1 : -1)
            {
                char ch = doc.GetCharAt(i);
                if (ch == c) depth++;
                else if (ch == target)
                {
                    depth--;
                    if (depth == 0)
                    {
                        // A forward match puts the caret after the closing bracket. A backward
                        // match puts it on the opening bracket.
                        _active.Editor.CaretOffset = forward ? i + 1 : i;
                        _active.Editor.TextArea.Caret.BringCaretToView();
                        return;
                    }
                }
            }
        }
    }

    private void SetAllFolds(bool folded)
    {
        // Only acts when the document's folding is a FoldingManager.
        if (_active == null || _active.Folding is not FoldingManager fm) return;
        foreach (var f in fm.AllFoldings) f.IsFolded = folded;
    }

    private void ToggleBookmark()
    {
        if (_active == null) return;
        int line = _active.Editor.TextArea.Caret.Line;
        var bm = _active.Highlights.BookmarkLines;
        // Remove returns false when no bookmark exists on the line, and in that case one is added,
        // which makes this a toggle.
        if (!bm.Remove(line)) bm.Add(line);
        // Bookmarks are drawn on the background layer, which has to be redrawn to show the change.
        _active.Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    private void JumpBookmark(int direction)
    {
        if (_active == null || _active.Highlights.BookmarkLines.Count == 0) return;
        var lines = _active.Highlights.BookmarkLines.OrderBy(l => l).ToList();
        int current = _active.Editor.TextArea.Caret.Line;
        // The search wraps around. With bookmarks on 5 and 20 and the caret on 25, going forward
        // lands on 5 and going back lands on 20.
        int target = direction > 0 ? lines.FirstOrDefault(l => l > current, lines[0]) : lines.LastOrDefault(l => l < current, lines[^1]);
        // Bookmarked line numbers can exceed the current line count, so the caret line is clamped.
        _active.Editor.TextArea.Caret.Location = new TextLocation(Math.Min(target, _active.Editor.Document.LineCount), 1);
        _active.Editor.ScrollToLine(target);
    }

    private void ClearBookmarks()
    {
        if (_active == null) return;
        _active.Highlights.BookmarkLines.Clear();
        _active.Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    private void CopyBookmarkedLines()
    {
        if (_active == null || _active.Highlights.BookmarkLines.Count == 0) return;
        var doc = _active.Editor.Document;
        // Bookmarks beyond the last line are skipped, and lines are copied in document order
        // whatever order they were added in.
        var lines = _active.Highlights.BookmarkLines.Where(l => l <= doc.LineCount)
            .OrderBy(l => l).Select(l => doc.GetText(doc.GetLineByNumber(l))).ToList();
        Clipboard.SetText(string.Join(Environment.NewLine, lines));
        Flash($"{lines.Count} Zeilen kopiert", 4);
    }

    private void ShowHashes()
    {
        if (_active == null) return;
        // Hashes the selection if there is one, otherwise the whole document text.
        var text = _active.Editor.SelectionLength > 0 ? _active.Editor.SelectedText : _active.Editor.Document.Text;
        var lines = HashTools.All(text).Select(h => $"{h.Name,-8} {h.Hex}");
        new MessageDialogText("Prüfsummen" + (_active.Editor.SelectionLength > 0 ? " (Auswahl)" : ""),
            string.Join("\n", lines) + "\n\n(UTF-8 des Textes)") { Owner = this }.ShowDialog();
    }

    private void ToggleShellIntegration()
    {
        try
        {
            // Registers or unregisters the Explorer context-menu entry depending on the current
            // state. Any exception is reported in a dialog.
            if (ShellIntegration.IsRegistered)
            {
                ShellIntegration.Unregister();
                Flash("„Mit Neo++ bearbeiten“ aus dem Explorer-Menü entfernt", 4);
            }
            else
            {
                ShellIntegration.Register();
                Flash("„Mit Neo++ bearbeiten“ im Explorer-Rechtsklick eingerichtet (nur für dein Benutzerkonto)", 4);
            }
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Explorer-Menü", ex.Message, icon: DialogIcon.Error);
        }
    }

    private void ShowShortcuts()
    {
        // Static help text. It is not generated from the key handling, so it has to be edited by
        // hand when shortcuts change.
        new MessageDialogText("Tastenkürzel",
            "DATEI      Strg+N neu · Strg+O öffnen · Strg+S speichern · Strg+Umschalt+S alle · Strg+W schließen · Strg+Tab Tab wechseln\n" +
            "BEARBEITEN Strg+D Zeile duplizieren · Strg+L Zeile löschen · Alt+↑/↓ Zeilen verschieben · Strg+Q Kommentar · Strg+J verbinden\n           Strg+U / Strg+Umschalt+U klein/GROSS · Strg+B passende Klammer · Strg+G gehe zu Zeile\n" +
            "CURSOR     Strg+Klick weiterer Cursor · Strg+Alt+↑/↓ Cursor darüber/darunter · Strg+Alt+D nächstes Vorkommen\n           Strg+Umschalt+L alle Vorkommen · Umschalt+Alt+I Cursor an Zeilenenden · Alt+Ziehen Spaltenauswahl · Esc zurück zu einem Cursor\n" +
            "SUCHEN     Strg+F suchen · Strg+H ersetzen · F3/Umschalt+F3 weiter/zurück · Strg+Umschalt+F in Dateien\n" +
            "LESEZ.     Strg+F2 setzen · F2 / Umschalt+F2 springen\n" +
            "LSP        Strg+Leertaste Vervollständigung · F12 Definition · Strg+Alt+R umbenennen · Umschalt+Alt+F formatieren\n" +
            "MAKRO      Strg+Umschalt+R aufnehmen/stoppen · Strg+Umschalt+P abspielen\n" +
            "ANSICHT    Strg+Plus/Minus/0 Zoom · Alt+0 alles falten · Umschalt+Alt+0 alles aufklappen") { Owner = this }.ShowDialog();
    }
}
