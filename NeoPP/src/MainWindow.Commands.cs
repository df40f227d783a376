/*
 * Handles the main window's keyboard shortcuts, the tab strip's mouse gestures, menu and toolbar
 * buttons, the status bar's popup menus and several line-editing commands on the active document.
 * OnShortcut gives plugin shortcuts the first chance, then matches the key against an exact
 * modifier set and passes any key it does not consume to RecordKey. Tab dragging spans three
 * handlers: OnTabDown stores the start point and document, OnTabMouseMove starts the drag past a
 * threshold, and OnTabDrop reorders _docs. The editing commands work on the active AvalonEdit
 * document, and SelectedLines gives DuplicateLine and DeleteLine the line range they act on.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Win32;
using NeoPP.Controls;
using NeoPP.Core.MultiCursor;
using NeoPP.Core.Tools;
using NeoPP.Core.Text;
using NeoPP.Dialogs;
using NeoPP.Editor;
using NeoPP.Plugins;
using NeoPP.Services;

namespace NeoPP;

public partial class MainWindow : Window, IEditorHost
{
    void OnShortcut(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; without this
        // swap, combinations such as Alt+Up or Alt+0 would never match a case.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        // Compares for equality, not containment, so Ctrl+Shift+S cannot also match the plain
        // Ctrl+S case.
        bool Is(ModifierKeys m) => mods == m;
        var consumed = true;
        // Many editing cases test this flag, so those keys fall through to default when focus is
        // elsewhere, for example in a text box of a panel.
        var editorFocused = _active != null && _active.Editor.TextArea.IsKeyboardFocusWithin;

        // Plugin-Shortcuts gewinnen vor den eingebauten.
        if (TryPluginShortcut(key, mods)) { e.Handled = true; return; }

        // Cases are tested in order and the first matching guard wins; stacked labels such as
        // Ctrl+W and Ctrl+F4 share one body.
        switch (key)
        {
            case Key.N when Is(ModifierKeys.Control): NewDocument(); break;
            case Key.O when Is(ModifierKeys.Control): OpenDialog(); break;
            case Key.S when Is(ModifierKeys.Control): if (_active != null) Save(_active); break;
            case Key.S when Is(ModifierKeys.Control | ModifierKeys.Shift): SaveAll(); break;
            case Key.S when Is(ModifierKeys.Control | ModifierKeys.Alt): if (_active != null) SaveAs(_active); break;
            case Key.W when Is(ModifierKeys.Control):
            case Key.F4 when Is(ModifierKeys.Control):
                if (_active != null) CloseDocument(_active);
                break;
            case Key.W when Is(ModifierKeys.Control | ModifierKeys.Shift): CloseAll(); break;
            case Key.Tab when Is(ModifierKeys.Control): CycleTab(1); break;
            case Key.Tab when Is(ModifierKeys.Control | ModifierKeys.Shift): CycleTab(-1); break;
            case Key.PageDown when Is(ModifierKeys.Control): CycleTab(1); break;
            case Key.PageUp when Is(ModifierKeys.Control): CycleTab(-1); break;
            case Key.F when Is(ModifierKeys.Control): ShowFindPanel(false); break;
            case Key.H when Is(ModifierKeys.Control): ShowFindPanel(true); break;
            case Key.F3 when Is(ModifierKeys.None): FindNext(true); break;
            case Key.F3 when Is(ModifierKeys.Shift): FindNext(false); break;
            case Key.G when Is(ModifierKeys.Control): GoToLine(); break;
            // Strg+B springt zur passenden Klammer – nur im Editor.
            case Key.B when (Is(ModifierKeys.Control) && editorFocused):
                GoToMatchingBrace();
                break;
            case Key.F2 when Is(ModifierKeys.Control):
                ToggleBookmark();
                break;
            case Key.F2 when Is(ModifierKeys.None):
                JumpBookmark(1);
                break;
            case Key.F2 when Is(ModifierKeys.Shift):
                JumpBookmark(-1);
                break;
            case Key.F12 when Is(ModifierKeys.None):
                GoToDefinition();
                break;
            case Key.R when Is(ModifierKeys.Control | ModifierKeys.Alt): RenameSymbol(); break;
            case Key.Space when (Is(ModifierKeys.Control) && editorFocused): ShowCompletion(); break;
            case Key.D when (Is(ModifierKeys.Control) && editorFocused): DuplicateLine(); break;
            case Key.D when (Is(ModifierKeys.Control | ModifierKeys.Alt) && editorFocused):
                // _active is non-null here because editorFocused is only true when _active exists.
                _active!.MultiCaret.AddNextOccurrence();
                break;
            case Key.L when (Is(ModifierKeys.Control) && editorFocused): DeleteLine(); break;
            case Key.L when (Is(ModifierKeys.Control | ModifierKeys.Shift) && editorFocused):
                _active!.MultiCaret.SelectAllOccurrences();
                break;
            case Key.J when (Is(ModifierKeys.Control) && editorFocused):
                ApplyToSelectionOrDoc(t => LineTools.Join(t, " "));
                break;
            case Key.Up when (Is(ModifierKeys.Alt) && editorFocused): MoveLines(-1); break;
            case Key.Up when (Is(ModifierKeys.Control | ModifierKeys.Alt) && editorFocused):
                _active!.MultiCaret.AddCaretAbove();
                break;
            case Key.Down when (Is(ModifierKeys.Alt) && editorFocused): MoveLines(1); break;
            case Key.Down when (Is(ModifierKeys.Control | ModifierKeys.Alt) && editorFocused):
                _active!.MultiCaret.AddCaretBelow();
                break;
            case Key.Q when (Is(ModifierKeys.Control) && editorFocused): ToggleComment(); break;
            case Key.Q when (Is(ModifierKeys.Control | ModifierKeys.Shift) && editorFocused): BlockComment(); break;
            case Key.U when (Is(ModifierKeys.Control) && editorFocused):
                ApplyToSelectionOrWord(CaseTools.Lower);
                break;
            case Key.U when (Is(ModifierKeys.Control | ModifierKeys.Shift) && editorFocused):
                ApplyToSelectionOrWord(CaseTools.Upper);
                break;
            case Key.I when (Is(ModifierKeys.Alt | ModifierKeys.Shift) && editorFocused):
                _active!.MultiCaret.CaretsAtLineEnds();
                break;
            // Ctrl+C and Ctrl+V are only taken over while multiple carets are active; otherwise
            // they reach default, stay unhandled and the editor's own copy and paste run.
            case Key.C when (Is(ModifierKeys.Control) && editorFocused && _active!.MultiCaret.Active):
                CopySelection();
                break;
            case Key.V when (Is(ModifierKeys.Control) && editorFocused && _active!.MultiCaret.Active):
                PasteClipboard();
                break;
            case Key.R when Is(ModifierKeys.Control | ModifierKeys.Shift): ToggleRecording(); break;
            case Key.P when Is(ModifierKeys.Control | ModifierKeys.Shift): PlayMacro(); break;
            case Key.OemPlus when Is(ModifierKeys.Control):
            case Key.Add when Is(ModifierKeys.Control):
                Zoom(1);
                break;
            case Key.OemMinus when Is(ModifierKeys.Control):
            case Key.Subtract when Is(ModifierKeys.Control):
                Zoom(-1);
                break;
            case Key.D0 when Is(ModifierKeys.Control):
            case Key.NumPad0 when Is(ModifierKeys.Control):
                Zoom(0);
                break;
            case Key.D0 when Is(ModifierKeys.Alt):
                SetAllFolds(true);
                break;
            case Key.D0 when Is(ModifierKeys.Alt | ModifierKeys.Shift):
                SetAllFolds(false);
                break;
            case Key.F when Is(ModifierKeys.Alt | ModifierKeys.Shift):
                FormatDocument();
                break;
            case Key.F when Is(ModifierKeys.Control | ModifierKeys.Shift): OpenFindInFiles(); break;
            case Key.M when Is(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift):
                ApplyToSelectionOrDoc(ConvertTools.JsonFormat);
                break;
            case Key.F1 when Is(ModifierKeys.None): ShowShortcuts(); break;
            // Escape closes the bottom panel only when no multi-caret session is active; with
            // carets active it falls to default and is left unhandled.
            case Key.Escape when BottomPanel.Visibility == Visibility.Visible &&
                                  _active?.MultiCaret.Active != true:
                CloseBottom();
                break;
            default:
                consumed = false;
                break;
        }
        // Only keys no case consumed go to RecordKey, so keys consumed as shortcuts here do not
        // reach it.
        if (consumed) e.Handled = true;
        else RecordKey(e);
    }
    void OpenDialog()
    {
        // The dialog starts in the active file's folder when it has a path, otherwise in the last
        // folder kept in the settings.
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            InitialDirectory = _active?.FilePath != null
                ? Path.GetDirectoryName(_active.FilePath)
                : _settings.LastFolder,
            Filter = "Alle Dateien (*.*)|*.*|Text (*.txt;*.log;*.md)|*.txt;*.log;*.md|" +
                     "Quelltext|*.cs;*.js;*.ts;*.py;*.java;*.cpp;*.c;*.h;*.go;*.rs;*.php|" +
                     "Daten (*.json;*.xml;*.yml;*.ini)|*.json;*.xml;*.yml;*.yaml;*.ini;*.toml"
        };
        // ShowDialog returns a nullable bool, so both cancel and null end here without opening
        // anything.
        if (dlg.ShowDialog(this) != true) return;
        foreach (var f in dlg.FileNames) OpenFile(f);
    }
    void CloseAll()
    {
        // Iterates over a copy so that _docs may change while documents close; the first
        // CloseDocument returning false stops the loop and leaves the rest open.
        foreach (var d in _docs.ToList())
            if (!CloseDocument(d)) break;
    }

    void CycleTab(int direction)
    {
        // With fewer than two documents there is nothing to switch to.
        if (_active == null || _docs.Count < 2) return;
        // Adding Count keeps the left operand non-negative, because C# % keeps the sign; with 3
        // documents and the first active, direction -1 gives (0 - 1 + 3) % 3 = 2, the last tab.
        var i = (_docs.IndexOf(_active) + direction + _docs.Count) % _docs.Count;
        Activate(_docs[i]);
    }

    void OnTabDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not EditorDocument doc) return;
        Activate(doc);
        // The position relative to the window is the reference point for the drag threshold in
        // OnTabMouseMove.
        _tabDragStart = e.GetPosition(this);
        _tabDragDoc = doc;
        // kein Handled – sonst geht das Loslassen nicht mehr ans Tab
    }

    void OnTabMouseMove(object sender, MouseEventArgs e)
    {
        if (_tabDragDoc == null || e.LeftButton != MouseButtonState.Pressed) return;
        // Only horizontal movement counts, and under 12 units the press stays a plain click.
        if (Math.Abs(e.GetPosition(this).X - _tabDragStart.X) < 12) return;

        var doc = _tabDragDoc;
        // Cleared before the drag starts so further mouse moves during the drag do not start
        // another one.
        _tabDragDoc = null;
        DragDrop.DoDragDrop((DependencyObject)sender,
            new DataObject(typeof(EditorDocument), doc), DragDropEffects.Move);
    }

    void OnTabDrop(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetData(typeof(EditorDocument)) is not EditorDocument src) return;
        if (sender is not FrameworkElement el || el.DataContext is not EditorDocument target) return;
        if (ReferenceEquals(target, src)) return;
        // The source takes the target's index and the others shift; with [A, B, C], dropping A on
        // C calls Move(0, 2) and gives [B, C, A].
        _docs.Move(_docs.IndexOf(src), _docs.IndexOf(target));
        e.Handled = true;
    }

    void OnTabUp(object sender, MouseButtonEventArgs e)
    {
        // Any button release ends a pending drag, even when the sender is not a tab.
        _tabDragDoc = null;
        if (sender is not FrameworkElement el || el.DataContext is not EditorDocument doc) return;
        // Middle click closes and right click opens the tab menu; left click needs nothing more
        // because OnTabDown already activated the tab.
        if (e.ChangedButton == MouseButton.Middle) CloseDocument(doc);
        else if (e.ChangedButton == MouseButton.Right) ShowTabMenu(doc);
    }

    void ShowTabMenu(EditorDocument d)
    {
        var menu = new ContextMenu();
        // Local helper that adds one menu item running the given action on click, optionally
        // disabled.
        void Item(string header, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Item("Schließen", () => CloseDocument(d));
        Item("Alle anderen schließen", () =>
        {
            // Works on a copy of _docs because documents are closed while it loops; d itself is
            // skipped.
            foreach (var other in _docs.ToList()) if (other != d) CloseDocument(other, false);
        });
        Item("Alle rechts schließen", () =>
        {
            // index is taken once; d stays open and no document left of it is closed, so documents
            // to its right keep positions above index while the loop runs.
            var index = _docs.IndexOf(d);
            foreach (var other in _docs.ToList()) if (_docs.IndexOf(other) > index) CloseDocument(other, false);
        });
        menu.Items.Add(new Separator());
        Item("Speichern", () => Save(d));
        Item("Umbenennen / Speichern unter …", () => SaveAs(d));
        // Disabled for documents without a file path, as is the Explorer entry below.
        Item("Pfad kopieren", () => Clipboard.SetText(d.FilePath ?? d.Title), d.FilePath != null);
        Item("Im Explorer zeigen", () => Shell.Reveal(d.FilePath!), d.FilePath != null);
        Item("Mit diesem Dokument vergleichen …", () => CompareWith(d));
        // Opened directly without a PlacementTarget, so WPF places the menu at the mouse position.
        menu.IsOpen = true;
    }

    void OnTabClose(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.DataContext is EditorDocument doc)
            CloseDocument(doc);
        // Marks the routed event handled whether or not the sender carried a document, so it stops
        // bubbling to parent elements.
        e.Handled = true;
    }

    void OnTabWheel(object sender, MouseWheelEventArgs e)
    {
        // A positive Delta, wheel up, lowers the offset and scrolls the tabs left; a Delta of 120
        // moves 120 units.
        TabScroll.ScrollToHorizontalOffset(TabScroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    // Menü- und Werkzeugleisten-Handler
    void OnNew(object sender, RoutedEventArgs e) => NewDocument();
    void OnOpen(object sender, RoutedEventArgs e) => OpenDialog();
    void OnSave(object sender, RoutedEventArgs e) { if (_active != null) Save(_active); }
    void OnSaveAll(object sender, RoutedEventArgs e) => SaveAll();
    void OnUndo(object sender, RoutedEventArgs e) => _active?.Editor.Undo();
    void OnRedo(object sender, RoutedEventArgs e) => _active?.Editor.Redo();
    void OnFind(object sender, RoutedEventArgs e) => ShowFindPanel(false);
    void OnReplace(object sender, RoutedEventArgs e) => ShowFindPanel(true);
    void OnFindInFiles(object sender, RoutedEventArgs e) => OpenFindInFiles();
    void OnRecordMacro(object sender, RoutedEventArgs e) => ToggleRecording();
    void OnPlayMacro(object sender, RoutedEventArgs e) => PlayMacro();

    /// <summary>
    /// The toggle handlers copy the checkbox state into the settings and then reapply the options
    /// to the editors.
    /// </summary>
    void OnToggleWrap(object sender, RoutedEventArgs e)
    { _settings.WordWrap = WrapToggle.IsChecked == true; ApplyAllOptions(); }
    void OnToggleWhitespace(object sender, RoutedEventArgs e)
    { _settings.ShowWhitespace = WhitespaceToggle.IsChecked == true; ApplyAllOptions(); }
    void OnToggleFunctions(object sender, RoutedEventArgs e)
    { _settings.ShowFunctionList = FunctionsToggle.IsChecked == true; _settings.Save(); ApplySidePanel(); }
    void OnToggleTheme(object sender, RoutedEventArgs e)
    {
        // Switches between two themes: when the current theme is dark the setting becomes "Neon",
        // otherwise "Dark"; it is saved, then loaded and applied.
        _settings.Theme = App.IsDark ? "Neon" : "Dark";
        _settings.Save();
        App.LoadTheme(_settings.Theme);
        ApplyTheme();
    }
    void OnAbout(object sender, RoutedEventArgs e) => AboutDialog.Show(this);

    // ----------------------------------------------------------------
    // Statusleiste: Klick im Popup-Menü
    // ----------------------------------------------------------------
    void PopupMenu(FrameworkElement target, IEnumerable<(string, Action, bool)> items)
    {
        // Opens above its target, which suits controls in the status bar at the bottom of the
        // window.
        var menu = new ContextMenu
        {
            PlacementTarget = target,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top
        };
        // Each tuple is header, click action and whether the entry shows a check mark for the
        // current choice.
        foreach (var (header, action, check) in items)
        {
            var mi = new MenuItem { Header = header, IsChecked = check };
            mi.Click += (_, _) => action();
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    void OnLanguageMenu(object sender, RoutedEventArgs e)
    {
        if (_active == null) return;
        // One entry per known language; the active document's language is the checked one, and
        // each lambda captures its own language.
        PopupMenu(StatusLanguage,
            Languages.All.Select(l => (l.Name, (Action)(() => SetLanguage(l)), l == _active.LanguageInfo)));
    }

    void OnEncodingMenu(object sender, RoutedEventArgs e)
    {
        if (_active == null) return;
        // Lists every FileEncoding value with its label and checks the active document's encoding.
        PopupMenu(StatusEncoding,
            Enum.GetValues<FileEncoding>().Select(enc =>
                (TextFile.Label(enc), (Action)(() => SetEncoding(enc)), enc == _active.Encoding)));
    }

    void OnEolMenu(object sender, RoutedEventArgs e)
    {
        if (_active == null) return;
        // Same pattern for line endings: every LineEnding value, the current one checked.
        PopupMenu(StatusEol,
            Enum.GetValues<LineEnding>().Select(le =>
                (TextFile.Label(le), (Action)(() => SetLineEnding(le)), le == _active.LineEnding)));
    }

    void OnIndentMenu(object sender, RoutedEventArgs e)
    {
        // Unlike the other status menus this needs no active document, since it changes global
        // settings only.
        var items = new List<(string, Action, bool)>
        {
            ("Mit Leerzeichen einrücken", () => { _settings.UseSpaces = true; ApplyAllOptions(); }, _settings.UseSpaces),
            ("Mit Tabs einrücken", () => { _settings.UseSpaces = false; ApplyAllOptions(); }, !_settings.UseSpaces)
        };
        // Each lambda captures its own size, because a foreach variable is fresh on every
        // iteration.
        foreach (var size in new[] { 2, 3, 4, 8 })
            items.Add(($"Breite {size}", () => { _settings.TabSize = size; ApplyAllOptions(); }, _settings.TabSize == size));
        PopupMenu(StatusIndent, items);
    }

    // "LSP" unten rechts: fehlt der Server -> fragen, sonst ins Log schauen
    void OnLspStatus(object sender, RoutedEventArgs e)
    {
        if (_active == null) return;
        // The second result of StateOf is not needed here and is discarded.
        var state = _lsp.StateOf(_active, out _);
        // A missing or failed server leads to a question offering setup; any other state opens the
        // log tab instead.
        if (state is LspState.NotInstalled or LspState.Failed)
        {
            if (MessageDialog.Show(this, "Language-Server",
                    _lsp.ErrorOf(_active.LanguageInfo) + "\n\nJetzt einrichten?",
                    MessageBoxButton.YesNo, DialogIcon.Info) == MessageBoxResult.Yes)
                ConfigureServers();
        }
        else ShowBottom(TabLog);
    }

    void OnShowProblems(object sender, RoutedEventArgs e) => ShowProblems();

    void SetLanguage(LanguageInfo lang)
    {
        if (_active == null) return;
        // The language is stored first so that the server notification, the function list and the
        // status bar all see the new value.
        _active.LanguageInfo = lang;
        _lsp.LanguageChanged(_active);
        RefreshFunctions();
        UpdateStatus();
    }

    void SetEncoding(FileEncoding enc)
    {
        if (_active == null) return;
        // Checked before anything changes, so the document never holds an encoding that cannot
        // store its current text.
        if (!TextFile.CanRepresent(_active.Editor.Document.Text, enc))
        {
            MessageDialog.Show(this, "Kodierung",
                "Der Text enthält Zeichen, die " + TextFile.Label(enc) +
                " nicht darstellen kann (z. B. Emojis). Bitte UTF-8 verwenden.",
                MessageBoxButton.OK, DialogIcon.Warning);
            return;
        }
        // Der Speicher wandelt die Dateien beim Schreiben um
        _active.Encoding = enc;
        // Changing the encoding edits no text, so discarding the undo stack's original-file marker
        // keeps the document counted as changed, even after undo, until it is saved.
        _active.Editor.Document.UndoStack.DiscardOriginalFileMarker();
        Flash("Kodierung: " + TextFile.Label(enc) + " – beim Speichern umgewandelt");
        UpdateStatus();
    }

    void SetLineEnding(LineEnding le)
    {
        if (_active == null) return;
        _active.ConvertLineEndings(le);
        Flash("Zeilenenden: " + TextFile.Label(le));
        UpdateStatus();
    }

    // ----------------------------------------------------------------
    // Bearbeiten: Kopieren/Einfügen mit Mehrfachauswahl
    // ----------------------------------------------------------------
    void CopySelection()
    {
        if (_active == null) return;
        // A null result means multiple carets have nothing to offer, and the editor's normal copy
        // runs instead.
        var texts = _active.MultiCaret.CopyText();
        if (texts != null) Clipboard.SetText(texts);
        else _active.Editor.Copy();
    }

    void PasteClipboard()
    {
        if (_active == null || !Clipboard.ContainsText()) return;
        // When the multi-caret paste returns false, the editor's normal paste handles the
        // clipboard text.
        if (!_active.MultiCaret.Paste(Clipboard.GetText()))
            _active.Editor.Paste();
    }

    // Transformation auf die Auswahl -- ohne Auswahl auf das ganze Dokument
    void ApplyToSelectionOrDoc(Func<string, string> transform)
    {
        if (_active == null) return;
        var editor = _active.Editor;
        try
        {
            // With a selection only that range is replaced and then reselected at the result's
            // length; turning 5 selected characters into 8 selects 8 from the same start, so
            // repeated transforms hit the same text.
            if (editor.SelectionLength > 0)
            {
                var start = editor.SelectionStart;
                var sel = editor.SelectedText;
                var res = transform(sel);
                editor.Document.Replace(start, editor.SelectionLength, res);
                editor.Select(start, res.Length);
            }
            else
            {
                var res = transform(editor.Document.Text);
                // Assigns only when the result differs, so an unchanged transform makes no edit.
                if (res != editor.Document.Text)
                    _active.Text = res;
            }
        }
        catch (Exception ex)
        {
            // Any exception thrown by the transform, in either branch, is shown as a message
            // instead of leaving the command.
            Flash("Nicht möglich: " + ex.Message, 6);
        }
    }

    // Transformation auf die Auswahl -- ohne Auswahl auf das Wort am Cursor
    void ApplyToSelectionOrWord(Func<string, string> transform)
    {
        if (_active == null) return;
        var editor = _active.Editor;
        if (editor.SelectionLength == 0)
        {
            // Without a selection the word at the caret is looked up; if there is none the command
            // does nothing.
            var word = MultiEdit.WordAt(new DocumentBuffer(editor.Document), editor.CaretOffset);
            if (word.IsEmpty) return;
            editor.Select(word.Start, word.Length);
        }
        // The word is now selected, so the selection branch of ApplyToSelectionOrDoc transforms
        // it.
        ApplyToSelectionOrDoc(transform);
    }

    // Zeilenbereich der Auswahl (bzw. die aktuelle Zeile)
    (int first, int last) SelectedLines()
    {
        var editor = _active!.Editor;
        var doc = editor.Document;
        // Without a selection the range is just the caret's line.
        if (editor.SelectionLength == 0)
            return (editor.TextArea.Caret.Line, editor.TextArea.Caret.Line);
        int first = doc.GetLineByOffset(editor.SelectionStart).LineNumber;
        var lastLine = doc.GetLineByOffset(editor.SelectionStart + editor.SelectionLength);
        int last = lastLine.LineNumber;
        if (lastLine.Offset == editor.SelectionStart + editor.SelectionLength && last > first)
            last--; // Ende direkt auf Zeilenanfang -> Zeile nicht mitnehmen
        return (first, last);
    }

    void DuplicateLine()
    {
        if (_active == null) return;
        var editor = _active.Editor;
        var doc = editor.Document;

        // A selection inside one line is duplicated in place: "abc" at offset 10 is inserted at 13
        // and the copy, 13 to 16, becomes the selection.
        if (editor.SelectionLength > 0 && !editor.SelectedText.Contains('\n'))
        {
            // Teiltext im Text verdoppeln
            var start = editor.SelectionStart;
            var sel = editor.SelectedText;
            doc.Insert(start + sel.Length, sel);
            editor.Select(start + sel.Length, sel.Length);
            return;
        }

        var (first, last) = SelectedLines();
        var firstLine = doc.GetLineByNumber(first);
        var lastLine = doc.GetLineByNumber(last);
        // The block runs from the first line's start to the last line's end, without the last
        // line's delimiter.
        var block = doc.GetText(firstLine.Offset, lastLine.EndOffset - firstLine.Offset);
        // Zeilenende nach unten einfügen (Delimiter der letzten Zeile)
        var newline = lastLine.DelimiterLength > 0
            ? doc.GetText(lastLine.EndOffset, lastLine.DelimiterLength)
            : Environment.NewLine;
        // Inserting the delimiter and then the block at the end of the last line puts the copy
        // below; the last line's own delimiter is reused, or Environment.NewLine when it has none
        // at the end of the document.
        doc.Insert(lastLine.EndOffset, newline + block);
    }

    void DeleteLine()
    {
        if (_active == null) return;
        var doc = _active.Editor.Document;
        var (first, last) = SelectedLines();
        var firstLine = doc.GetLineByNumber(first);
        var lastLine = doc.GetLineByNumber(last);
        int from = firstLine.Offset;
        // The range includes the last line's delimiter so that no empty line is left behind.
        int to = lastLine.EndOffset + lastLine.DelimiterLength;
        // Letzte Zeile erwischt? Dann nimmt man den Zeilenumbruch der Zeile davor.
        if (lastLine.DelimiterLength == 0)
        {
            var prev = firstLine.PreviousLine;
            if (prev != null) from = prev.EndOffset;
        }
        doc.Remove(from, to - from);
    }

}
