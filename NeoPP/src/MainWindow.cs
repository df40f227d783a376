/*
 * Connects the open editor documents to language-server features and to fallbacks for documents
 * without a server. It builds the problems list from each document's diagnostics and shows hover
 * popups that combine diagnostics under the mouse with server hover text. Completion comes from
 * the server, or else from words gathered across all open documents, and there are
 * go-to-definition, rename and format commands. A function list uses server symbols or
 * per-language regular expressions. The code also keeps a capped log, highlights other occurrences
 * of the selection, offers document comparison and records macro steps while _recording is set and
 * _playing is not.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeoPP.Controls;
using NeoPP.Core.Lsp;
using NeoPP.Core.MultiCursor;
using NeoPP.Core.Tools;
using NeoPP.Dialogs;
using NeoPP.Editor;
using NeoPP.Plugins;
using NeoPP.Services;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using Selection = NeoPP.Core.MultiCursor.Selection;

namespace NeoPP;

public partial class MainWindow : Window, IEditorHost
{
    private void RenderProblems()
    {
        List<ResultItem> items = [];
        SolidColorBrush errBrush = new(Color.FromRgb(255, 77, 109));
        SolidColorBrush warnBrush = new(Color.FromRgb(255, 194, 77));
        SolidColorBrush infoBrush = new(Color.FromRgb(77, 156, 255));

        foreach (EditorDocument doc in _docs.Where(d => d.Diagnostics.Items.Count > 0))
        {
            TextDocument td = doc.Editor.Document;
            items.Add(new ResultItem(doc.FilePath, 0, 0, 0,
                $"{doc.Title}  ({doc.DiagnosticErrors} Fehler, {doc.DiagnosticWarnings} Warnungen)", (Brush)FindResource("Accent")));
            foreach ((int start, int end, DiagnosticSeverity severity, string message) in doc.Diagnostics.Items.OrderBy(i => i.Start))
            {
                // The start is clamped to the text length so a diagnostic reported past the end of
                // a document that has since shrunk still maps to a location inside it.
                TextLocation loc = td.GetLocation(Math.Min(start, td.TextLength));
                string tag = severity switch
                {
                    DiagnosticSeverity.Error => "Fehler  ",
                    DiagnosticSeverity.Warning => "Warnung ",
                    _ => "Hinweis "
                };
                // The length is at least 1, so start 10 and end 10 gives 1, and so does start 10
                // and end 8. The line is right-aligned in 5 characters and the column left-aligned
                // in 4, so the messages line up.
                items.Add(new ResultItem(doc.FilePath, loc.Line, loc.Column, Math.Max(1, end - start),
                    $"    {tag} {loc.Line,5}:{loc.Column,-4} {message}",
                    severity == DiagnosticSeverity.Error ? errBrush
                        : severity == DiagnosticSeverity.Warning ? warnBrush : infoBrush));
            }
        }
        if (items.Count == 0)
            items.Add(new ResultItem(null, 0, 0, 0, "Keine Probleme gemeldet. (Fehler kommen vom Language-Server der jeweiligen Sprache.)", null));
        // The template and source are set on every call, replacing the previous list as a whole.
        ResultList.ItemTemplate = ResultTemplate();
        ResultList.ItemsSource = items;
    }

    // ===================== Log =====================
    private void AppendLog(string line)
    {
        _log.AppendLine($"[{DateTime.Now:HH:mm:ss}] {line}");
        // Once the log passes 200,000 characters, the oldest text is cut so that 150,000 remain;
        // at 200,050 characters the first 50,050 are removed, which can split a line.
        if (_log.Length > 200_000)
            _log.Remove(0, _log.Length - 150_000);
        // Der Text bleibt auch im Hintergrund exakt; gescrollt wird nur, wenn das Log sichtbar ist.
        LogBox.Text = _log.ToString();
        if (LogBox.Visibility == Visibility.Visible)
            LogBox.ScrollToEnd();
    }

    // ===================== Hover-Tooltips + Kontexthilfe =====================
    private void AttachHover(EditorDocument doc)
    {
        TextView view = doc.Editor.TextArea.TextView;
        view.MouseHover += async (_, e) =>
        {
            // Adding the scroll offset turns the mouse position into text-view coordinates;
            // GetPositionFloor returns null when the point is not over text.
            Point pos = e.GetPosition(view) + view.ScrollOffset;
            var tvp = view.GetPositionFloor(pos);
            if (tvp is null) return;
            int offset = doc.Editor.Document.GetOffset(tvp.Value.Location);

            List<string> parts = [];
            // Diagnose unter der Maus
            foreach ((int start, int end, DiagnosticSeverity severity, string message) in doc.Diagnostics.Items)
            {
                // A zero-length diagnostic still covers one character here, and the end is
                // inclusive. For start = 10 and end = 10, offsets 10 and 11 match.
                if (offset >= start && offset <= Math.Max(end, start + 1))
                    parts.Add((severity == DiagnosticSeverity.Error ? "Fehler: " : severity == DiagnosticSeverity.Warning ? "Warnung: " : "Hinweis: ") + message);
            }
            // The server hover is awaited after the diagnostics are collected, so both kinds of
            // entry end up in one popup, diagnostics first.
            if (_lsp.HasServer(doc))
            {
                string? md = await _lsp.HoverAsync(doc, offset);
                if (!string.IsNullOrEmpty(md))
                    parts.Add(CleanMarkdown(md));
            }
            // With nothing to show, the popup is left as it is rather than opened empty.
            if (parts.Count == 0) return;
            HoverText.Text = string.Join("\n\n", parts);
            HoverPopup.IsOpen = true;
        };
        // The popup closes when hovering stops and whenever the visual lines change, for example
        // on scrolling or editing.
        view.MouseHoverStopped += (_, _) => HoverPopup.IsOpen = false;
        view.VisualLinesChanged += (_, _) => HoverPopup.IsOpen = false;
    }

    /// <summary>
    /// Strips code-fence openers together with an optional language tag and the following newline,
    /// then backticks, bold markers and escaped underscores. "```csharp\nint x\n```" loses
    /// "```csharp\n" and the closing fence, and Trim leaves "int x".
    /// </summary>
    private static string CleanMarkdown(string md)
    {
        string t = Regex.Replace(md, @"```[a-zA-Z0-9_+-]*\r?\n?", "");
        return t.Replace("`", "").Replace("**", "").Replace("\\_", "_").Trim();
    }

    // ===================== Live-Autovervollständigung =====================
    private void OnTextEntered(EditorDocument doc, TextCompositionEventArgs e)
    {
        // Only single-character input is considered; multi-character text entry never triggers
        // completion.
        if (e.Text.Length != 1)
            return;
        char ch = e.Text[0];

        if (_lsp.HasServer(doc))
        {
            // A server trigger character opens server completion with that character passed as the
            // trigger.
            if (_lsp.TriggerCharacters(doc).Contains(e.Text))
            {
                _ = _lsp.ShowCompletion(doc, e.Text);
                return;
            }
            // After a letter, completion opens only when the word before the caret, including the
            // typed letter, is exactly three characters long, so a fourth letter does not reopen
            // it. The return keeps word completion away from documents that have a server.
            if (char.IsLetter(ch) && WordBeforeCaret(doc).Length == 3)
                _ = _lsp.ShowCompletion(doc, null);
            return;
        }
        // wortbasierte Vervollständigung für Sprachen ohne Language-Server
        if (_settings.WordCompletion && MultiEdit.IsWordChar(ch) && WordBeforeCaret(doc).Length == 3
            && _wordCompletion is null)
            ShowWordCompletion(doc, true);
    }

    /// <summary>
    /// Walks back from the caret over word characters. With "foo.ba" before the caret it returns
    /// "ba", and directly after a non-word character it returns an empty string.
    /// </summary>
    private static string WordBeforeCaret(EditorDocument doc)
    {
        TextDocument d = doc.Editor.Document;
        int caret = doc.Editor.CaretOffset, s = caret;
        while (s > 0 && MultiEdit.IsWordChar(d.GetCharAt(s - 1)))
            s--;
        return d.GetText(s, caret - s);
    }

    private void ShowCompletion()
    {
        if (_active is null)
            return;
        // The manual command passes automatic as false, so an empty prefix still lists words.
        if (_lsp.HasServer(_active))
            _ = _lsp.ShowCompletion(_active, null);
        else
            ShowWordCompletion(_active, false);
    }

    private void ShowWordCompletion(EditorDocument doc, bool automatic)
    {
        string prefix = WordBeforeCaret(doc);
        if (prefix.Length == 0 && automatic)
            return;
        // Worte aller offenen Dokumente sammeln (sprachunabhängig)
        SortedSet<string> words = new(StringComparer.OrdinalIgnoreCase);
        foreach (EditorDocument d in _docs)
        {
            // Only the first 2,000,000 characters of each document are scanned.
            string content = d.Editor.Document.TextLength > 2_000_000 ? d.Editor.Document.GetText(0, 2_000_000) : d.Editor.Document.Text;
            // Words start with a letter or underscore and are at least three characters long. The
            // exact prefix is skipped with an ordinal comparison, so typing "foo" still offers
            // "Foo".
            foreach (Match m in Regex.Matches(content, @"\b[\p{L}_][\p{L}\p{N}_]{2,}\b"))
            {
                if (m.Value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && m.Value != prefix)
                    words.Add(m.Value);
                // The break leaves only the current document. Each later document can still add at
                // most one word before the same check stops it again.
                if (words.Count > 2000)
                    break;
            }
        }
        if (words.Count == 0)
            return;
        TextArea area = doc.Editor.TextArea;
        CompletionWindow cw = new(area)
        {
            MinWidth = 220,
            CloseWhenCaretAtBeginning = true
        };
        cw.Background = FindResource("Bg1") as Brush;
        cw.Foreground = FindResource("Text") as Brush;
        cw.CompletionList.ListBox.Background = cw.Background;
        cw.CompletionList.ListBox.Foreground = cw.Foreground;
        cw.WindowStyle = WindowStyle.None;
        cw.ResizeMode = ResizeMode.NoResize;
        // The start offset is moved back by the prefix length, so choosing an entry replaces the
        // letters already typed.
        cw.StartOffset = area.Caret.Offset - prefix.Length;
        // Only the alphabetically first 300 words are offered.
        foreach (string w in words.Take(300))
            cw.CompletionList.CompletionData.Add(new WordCompletion(w));
        cw.Closed += (_, _) => _wordCompletion = null;
        _wordCompletion = cw;
        cw.Show();
        // The entry matching the prefix is preselected after the window is shown.
        cw.CompletionList.SelectItem(prefix);
    }

    // ===================== Gehe zu Definition / Umbenennen / Formatieren =====================
    private async void GoToDefinition()
    {
        if (_active is null)
            return;
        if (!_lsp.HasServer(_active))
        {
            Flash("Gehe zu Definition braucht einen Language-Server für " + _active.LanguageInfo.Name, 4);
            return;
        }
        try
        {
            // Only the first returned location is used; failures from the server or from opening
            // the file are reported through Flash.
            IReadOnlyList<LspLocation> defs = await _lsp.DefinitionAsync(_active);
            if (defs.Count == 0)
            {
                Flash("Keine Definition gefunden", 4);
                return;
            }
            LspLocation target = defs[0];
            EditorDocument? doc = OpenFile(LspClient.UriToPath(target.Uri), true);
            if (doc is null)
                return;
            int offset = LspManager.ToOffset(doc.Editor.Document, target.Range.Start);
            doc.Editor.CaretOffset = offset;
            // LSP positions count lines from zero while ScrollToLine counts from one, hence the
            // added 1.
            doc.Editor.ScrollToLine(target.Range.Start.Line + 1);
            doc.Editor.TextArea.Focus();
        }
        catch (Exception ex)
        {
            Flash("Definition: " + ex.Message, 6);
        }
    }

    private async void RenameSymbol()
    {
        if (_active is null || !_lsp.HasServer(_active))
        {
            Flash("Umbenennen braucht einen Language-Server", 4);
            return;
        }
        // The word at the caret fills the dialog's default value. Cancelling, entering only
        // whitespace or leaving the name unchanged ends the rename before the server is asked.
        Selection word = MultiEdit.WordAt(new DocumentBuffer(_active.Editor.Document), _active.Editor.CaretOffset);
        string current = word.IsEmpty ? "" : _active.Editor.Document.GetText(word.Start, word.Length);
        string? name = InputDialog.Show(this, "Umbenennen", "Neuer Name für „" + current + "“ (in allen Dateien des Projekts)", current);
        if (string.IsNullOrWhiteSpace(name) || name == current)
            return;
        try
        {
            IReadOnlyDictionary<string, IReadOnlyList<LspTextEdit>> changes = await _lsp.RenameAsync(_active, name.Trim());
            int files = 0;
            // Each file in the server's change map uses the already open document, matched by path
            // ignoring case, or opens it. Edits go into the editor buffers only; files that cannot
            // be opened are skipped and not counted.
            foreach ((string path, IReadOnlyList<LspTextEdit> edits) in changes)
            {
                EditorDocument? doc = _docs.FirstOrDefault(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase))
                                      ?? OpenFile(path, false);
                if (doc is null)
                    continue;
                LspManager.ApplyEdits(doc, edits);
                files++;
            }
            Flash(files == 0 ? "Nichts umzubenennen" : $"Umbenannt in {files} Datei(en) – noch nicht gespeichert", 4);
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Umbenennen", ex.Message, icon: DialogIcon.Error);
        }
    }

    private async void FormatDocument()
    {
        if (_active is null)
            return;
        try
        {
            // With a server, a false result from FormatAsync shows no message. Without one, only
            // JSON, XML and HTML have built-in formatters, applied to the selection or the whole
            // document.
            if (_lsp.HasServer(_active))
            {
                if (await _lsp.FormatAsync(_active))
                    Flash("Formatiert", 4);
            }
            else if (_active.LanguageInfo.Name == "JSON")
            {
                ApplyToSelectionOrDoc(ConvertTools.JsonFormat);
            }
            else if (_active.LanguageInfo.Name is "XML" or "HTML")
            {
                ApplyToSelectionOrDoc(ConvertTools.XmlFormat);
            }
            else
            {
                Flash("Formatieren braucht einen Language-Server für " + _active.LanguageInfo.Name, 4);
            }
        }
        catch (Exception ex)
        {
            Flash("Formatieren: " + ex.Message, 6);
        }
    }

    private async void ConfigureServers()
    {
        ServerConfigDialog dlg = new(_settings) { Owner = this };
        if (dlg.ShowDialog() != true)
            return;
        // Settings are saved before the servers restart; the restart gets a copy of the document
        // list.
        _settings.Save();
        await _lsp.RestartAllAsync(_docs.ToList());
        UpdateStatus();
    }

    // ===================== Funktionsliste / Symbole =====================
    private void ApplySidePanel()
    {
        bool show = _settings.ShowFunctionList;
        SidePanel.Visibility = SideSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // When shown, the width is at least 200, and a collapsed width below 10 becomes 250: 0
        // gives 250, 180 gives 200, and 320 stays 320.
        SideColumn.Width = show ? new GridLength(Math.Max(200, SideColumn.Width.Value < 10 ? 250 : SideColumn.Width.Value)) : new GridLength(0);
        if (show)
            RefreshFunctions();
    }

    private void ScheduleFunctions(EditorDocument d)
    {
        // Acts only for the active document and while the list is shown, as a debounce before
        // refreshing.
        if (!ReferenceEquals(d, _active) || !_settings.ShowFunctionList)
            return;
        // The Tick handler is attached only once, guarded by the flag; the handler stops the timer
        // so each burst of calls refreshes once.
        if (!_functionTimerHooked)
        {
            _functionTimer.Tick += (_, _) =>
            {
                _functionTimer.Stop();
                RefreshFunctions();
            };
            _functionTimerHooked = true;
        }
        // Stopping and restarting resets the interval, so the refresh runs only after calls pause
        // for a full interval.
        _functionTimer.Stop();
        _functionTimer.Start();
    }

    private void OnRefreshFunctions(object sender, RoutedEventArgs e) => RefreshFunctions();

    private async void RefreshFunctions()
    {
        if (!_settings.ShowFunctionList || FunctionList is null)
            return;
        EditorDocument? doc = _active;
        if (doc is null)
        {
            FunctionList.ItemsSource = null;
            return;
        }
        List<FunctionItem> all = [];
        // Server symbols come first, flattened with their nesting depth. If they yield nothing,
        // the regex scan is used, and FunctionSource names the source that produced the entries.
        if (_lsp.HasServer(doc))
        {
            Walk(await _lsp.SymbolsAsync(doc), 0);
            FunctionSource.Text = all.Count > 0 ? "Quelle: Language-Server" : "";
        }
        if (all.Count == 0)
        {
            all = RegexFunctions(doc);
            FunctionSource.Text = all.Count > 0 ? "Quelle: Muster (ohne Language-Server)" : "Keine Funktionen erkannt";
        }
        // The symbol request is awaited, so the active document may have changed meanwhile; a
        // stale result is dropped instead of replacing the newer list.
        if (!ReferenceEquals(doc, _active))
            return;                                   // inzwischen zu einer anderen Datei gewechselt
        _functions = all;
        ApplyFunctionFilter();

        // Depth-first, parent before children. Once the list passes 3000 entries, each level
        // returns after its current child walk, so the list ends slightly above 3000.
        void Walk(IReadOnlyList<DocumentSymbolEntry> symbols, int depth)
        {
            foreach (DocumentSymbolEntry sym in symbols)
            {
                all.Add(new FunctionItem(sym.Name, LspClient.KindName(sym.Kind),
                    LspManager.ToOffset(doc.Editor.Document, sym.Range.Start), depth));
                Walk(sym.Children, depth + 1);
                if (all.Count > 3000)
                    return;
            }
        }
    }

    /// <summary>Muster-Erkennung, wenn kein Language-Server antwortet.</summary>
    [SuppressMessage("Maintainability", "MA0051", Justification = "UI-Funktionslisten-Erkennung, eine große Datei-Scan-Methode")]
    private static List<FunctionItem> RegexFunctions(EditorDocument doc)
    {
        // Documents over 3,000,000 characters are scanned as empty text and give no entries.
        string text = doc.Editor.Document.TextLength > 3_000_000 ? "" : doc.Editor.Document.Text;
        // The pattern is chosen by the exact language name, and unknown languages return an empty
        // list. Only the Markdown pattern has a "level" group.
        string? pattern = doc.LanguageInfo.Name switch
        {
            "C#" or "Java" or "Kotlin" => @"^[ \t]*(?:(?:public|private|protected|internal|static|async|override|virtual|abstract|sealed|partial|final|synchronized|readonly|extern|unsafe|new)\s+)*(?:class|interface|struct|record(?:\s+struct|\s+class)?|enum)\s+(?<name>\w+)|^[ \t]*(?:(?:public|private|protected|internal|static|async|override|virtual|abstract|sealed|final|extern|unsafe|new)\s+)+[\w<>\[\],.? ]+\s+(?<name>\w+)\s*\(",
            "C" or "C++" => @"^(?!\s*(?:if|for|while|switch|return|else)\b)[\w:*&<> \t]+?\b(?<name>[\w:~]+)\s*\([^;{]*\)\s*(?:const\s*)?\{",
            "Python" => @"^[ \t]*(?:async\s+)?(?:def|class)\s+(?<name>\w+)",
            "JavaScript" or "TypeScript" => @"^[ \t]*(?:export\s+)?(?:default\s+)?(?:async\s+)?(?:function\*?\s+(?<name>\w+)|class\s+(?<name>\w+)|(?:const|let|var)\s+(?<name>\w+)\s*=\s*(?:async\s*)?(?:\([^)]*\)|\w+)\s*=>)",
            "PHP" => @"^[ \t]*(?:(?:public|private|protected|static|abstract|final)\s+)*(?:function|class|interface|trait)\s+(?<name>\w+)",
            "Go" => @"^func\s+(?:\([^)]*\)\s*)?(?<name>\w+)|^type\s+(?<name>\w+)\s+(?:struct|interface)",
            "Rust" => @"^[ \t]*(?:pub(?:\([^)]*\))?\s+)?(?:async\s+)?(?:fn|struct|enum|trait|impl(?:<[^>]*>)?)\s+(?<name>[\w:<>]+)",
            "Bash" => @"^[ \t]*(?:function\s+)?(?<name>[\w-]+)\s*\(\)\s*\{",
            "PowerShell" => @"^[ \t]*function\s+(?<name>[\w-]+)",
            "Lua" => @"^[ \t]*(?:local\s+)?function\s+(?<name>[\w.:]+)",
            "Markdown" => @"^(?<level>#{1,6})\s+(?<name>.+)$",
            "INI / TOML" => @"^\s*\[(?<name>[^\]]+)\]",
            "Batch" => @"^:(?<name>\w+)",                  // Sprungmarke
            "SQL" => @"(?i)^\s*create\s+(?:or\s+replace\s+)?(?:table|view|procedure|function|trigger)\s+(?<name>[\w.\[\]""]+)",
            _ => null
        };
        if (pattern is null)
            return [];
        List<FunctionItem> list = [];
        try
        {
            // Multiline makes ^ match at each line start. If the one-second timeout fires, the
            // entries found so far are still returned.
            foreach (Match m in Regex.Matches(text, pattern, RegexOptions.Multiline, TimeSpan.FromSeconds(1)))
            {
                string name = m.Groups["name"].Value.Trim();
                // Skips empty names and control keywords that the C-like patterns can capture.
                if (name.Length == 0 || name is "if" or "for" or "while" or "switch" or "return" or "new")
                    continue;
                // For Markdown headings "###" gives depth 2; every other language uses depth 0.
                int depth = m.Groups["level"].Success ? m.Groups["level"].Value.Length - 1 : 0;
                list.Add(new FunctionItem(name, "", m.Index, depth));
                if (list.Count > 3000)
                    break;
            }
        }
        catch (RegexMatchTimeoutException)
        {
        }
        return list;
    }

    private void OnFunctionFilter(object sender, TextChangedEventArgs e) => ApplyFunctionFilter();

    private void ApplyFunctionFilter()
    {
        string filter = FunctionFilter.Text.Trim();
        // Case-insensitive substring match; an empty filter shows the full stored list.
        FunctionList.ItemsSource = filter.Length == 0 ? _functions : _functions.Where(f => f.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void OnFunctionPick(object sender, MouseButtonEventArgs e) => JumpToFunction();

    private void OnFunctionKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            JumpToFunction();
            e.Handled = true;
        }
    }

    private void JumpToFunction()
    {
        if (FunctionList.SelectedItem is not FunctionItem fi || _active is null)
            return;
        var editor = _active.Editor;
        // The stored offset is clamped because the document may have shrunk since the list was
        // built.
        editor.CaretOffset = Math.Min(fi.Offset, editor.Document.TextLength);
        editor.ScrollToLine(editor.TextArea.Caret.Line);
        editor.TextArea.Focus();
    }

    // ===================== Smart Highlight =====================
    private void UpdateSmartHighlight()
    {
        EditorDocument? doc = _active;
        if (doc is null)
            return;
        List<(int, int)> list = doc.Highlights.SmartMatches;
        bool hadAny = list.Count > 0;
        list.Clear();
        TextEditor editor = doc.Editor;
        // Searches only for a selection of 1 to 99 characters without whitespace, and only in
        // documents under 5,000,000 characters.
        string? needle = editor.SelectionLength > 0 && editor.SelectionLength < 100 && !editor.SelectedText.Any(char.IsWhiteSpace)
            ? editor.SelectedText : null;
        if (needle is not null && editor.Document.TextLength < 5_000_000)
        {
            string content = editor.Document.Text;
            bool wordLike = needle.All(MultiEdit.IsWordChar);
            // Searching resumes after the whole match, so overlapping occurrences are skipped:
            // "aa" in "aaaa" is found at 0 and 2.
            for (int i = content.IndexOf(needle, StringComparison.Ordinal); i >= 0; i = content.IndexOf(needle, i + needle.Length, StringComparison.Ordinal))
            {
                // The selection itself is not highlighted again.
                if (i == editor.SelectionStart)
                    continue;
                // A needle made only of word characters matches whole words only, so "id" is not
                // marked inside "idx".
                if (wordLike && ((i > 0 && MultiEdit.IsWordChar(content[i - 1])) || (i + needle.Length < content.Length && MultiEdit.IsWordChar(content[i + needle.Length]))))
                    continue;
                list.Add((i, needle.Length));
                if (list.Count > 5000)
                    break;
            }
        }
        // The background layer is redrawn only when there were matches before or there are now,
        // which clears old marks or shows new ones.
        if (hadAny || list.Count > 0)
            editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    // ===================== Dokumente vergleichen =====================
    private void OnCompare(object sender, RoutedEventArgs e)
    {
        if (_active is null)
            return;
        CompareWith(_active);
    }

    private void CompareWith(EditorDocument left)
    {
        // Offers every other open document in a context menu; each entry opens a non-modal compare
        // window.
        List<EditorDocument> targets = _docs.Where(d => !ReferenceEquals(d, left)).ToList();
        if (targets.Count == 0)
        {
            Flash("Zum Vergleichen ein zweites Dokument öffnen", 4);
            return;
        }
        ContextMenu menu = new();
        foreach (EditorDocument right in targets)
        {
            MenuItem mi = new()
            {
                Header = $"„{left.Title}“ mit „{right.Title}“ vergleichen"
            };
            mi.Click += (_, _) => new DocumentCompareWindow(this, left, right) { Owner = this }.Show();
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    // ===================== Makro-Aufzeichnung =====================
    private void ToggleRecording()
    {
        // Stopping reports the number of recorded steps. Starting clears the previous macro and
        // focuses the editor, because RecordKey records only while the text area has keyboard
        // focus.
        if (_recording)
        {
            _recording = false;
            RecordToggle.IsChecked = false;
            Flash($"Makro aufgenommen: {_macro.Count} Schritte – Strg+Umschalt+P spielt ab", 4);
        }
        else
        {
            _macro.Clear();
            _recording = true;
            RecordToggle.IsChecked = true;
            Flash("Makro-Aufnahme läuft … (Strg+Umschalt+R beendet)", 600);
            _active?.Editor.TextArea.Focus();
        }
    }

    private void RecordText(string text)
    {
        if (!_recording || _playing || string.IsNullOrEmpty(text))
            return;
        // Consecutive text merges into the last step when that step holds text, while "\r" and
        // "\n" always start a new step. Typing "ab", Enter, then "c" gives the steps "ab" and
        // "\rc".
        if (_macro.Count > 0 && _macro[^1] is { Text: { } prev } && text != "\r" && text != "\n")
            _macro[^1] = _macro[^1] with { Text = prev + text };
        else
            _macro.Add(new MacroStep(text, Key.None, ModifierKeys.None));
    }

    private void RecordKey(KeyEventArgs e)
    {
        if (!_recording || _playing || _active is null || !_active.Editor.TextArea.IsKeyboardFocusWithin)
            return;
        // Alt combinations report Key.System, and the real key is then in SystemKey. Only keys in
        // RecordableKeys are kept, together with the modifiers held at that moment.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (RecordableKeys.Contains(key))
            _macro.Add(new MacroStep(null, key, Keyboard.Modifiers));
    }

    private void PlayMacro() => PlayMacroTimes(1);

    private void PlayMacroRepeat()
    {
        string? input = InputDialog.Show(this, "Makro mehrfach abspielen", "Wie oft? (0 = bis zum Dokumentende)", "10");
        // Cancelling, text that does not parse, or a negative count does nothing. The prompt
        // presents 0 as meaning playback up to the document end.
        if (input is null || !int.TryParse(input.Trim(), out int times) || times < 0)
            return;
        PlayMacroTimes(times);
    }
}
