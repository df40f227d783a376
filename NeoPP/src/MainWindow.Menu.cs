/*
 * Builds the main window's menu bar in code from nested MenuItem objects, with the entries created
 * through Cmd and most of them acting on the active document in _active. When no document is open,
 * those entries do nothing. BuildMenu clears the bar first, so calling it again rebuilds the menus
 * instead of adding a second copy. The recent-files, language and plugin menus are kept in fields,
 * and the plugin menu is added empty. BuildRecentMenu fills the recent-files submenu from the
 * settings, so it only has an effect after BuildMenu has assigned _recentMenu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NeoPP.Controls;
using NeoPP.Core.Text;
using NeoPP.Core.Tools;
using NeoPP.Dialogs;
using NeoPP.Services;

namespace NeoPP;

public partial class MainWindow
{
    /// <summary>
    /// Adds the top-level menus in the order they appear on the bar, left to right. The local
    /// helpers below take params object[] so that command items, separators, submenus and plain
    /// MenuItems can be mixed in one call.
    /// </summary>
    private void BuildMenu()
    {
        // Top-level entries get the "TopMenuItem" style, looked up with FindResource, which throws
        // if that key cannot be found. Calling Top with no items, as for SPRACHE and PLUGINS,
        // gives an empty menu that is filled afterwards or left empty.
        MenuItem Top(string header, params object[] items)
        {
            var m = new MenuItem { Header = header, Style = (Style)FindResource("TopMenuItem") };
            foreach (var i in items) m.Items.Add(i);
            return m;
        }
        // Nested submenus use the default MenuItem style and are otherwise built like Top.
        MenuItem Sub(string header, params object[] items)
        {
            var m = new MenuItem { Header = header };
            foreach (var i in items) m.Items.Add(i);
            return m;
        }
        // Each call makes a new Separator, because a WPF element can have only one logical parent
        // and a single instance could not sit in several menus.
        static Separator Sep() { return new Separator(); }

        // Without this, a second call to BuildMenu would append every menu again after the
        // existing ones.
        MainMenu.Items.Clear();

        // The field and the DATEI menu must hold the same instance so that BuildRecentMenu fills
        // the submenu that is actually shown.
        _recentMenu = new MenuItem { Header = "Zuletzt geöffnet" };
        // Each command that needs a document first checks _active for null. The path commands also
        // do nothing when the active document's FilePath is null.
        MainMenu.Items.Add(Top("DATEI",
            Cmd("Neu", () => NewDocument(), "Strg+N"),
            Cmd("Öffnen …", OpenDialog, "Strg+O"),
            _recentMenu,
            Cmd("Neu laden", ReloadActive),
            Sep(),
            Cmd("Speichern", () => { if (_active != null) Save(_active); }, "Strg+S"),
            Cmd("Speichern unter …", () => { if (_active != null) SaveAs(_active); }, "Strg+Alt+S"),
            Cmd("Alle speichern", SaveAll, "Strg+Umschalt+S"),
            Sep(),
            Cmd("Im Explorer zeigen", () => { var p = _active?.FilePath; if (p != null) Shell.Reveal(p); }),
            Cmd("Pfad kopieren", () => { var p = _active?.FilePath; if (p != null) { Clipboard.SetText(p); Flash("Pfad kopiert"); } }),
            Sep(),
            Cmd("Schließen", () => { if (_active != null) CloseDocument(_active); }, "Strg+W"),
            Cmd("Alle schließen", CloseAll, "Strg+Umschalt+W"),
            Sep(),
            Cmd("Beenden", Close, "Alt+F4")));
        // Runs after _recentMenu is assigned, because BuildRecentMenu returns early while that
        // field is null.
        BuildRecentMenu();

        // The editing lambdas read _active on each click, not when the menu is built, so they act
        // on whichever document is active at that moment. The tab conversions likewise read
        // _settings.TabSize at click time; with a tab size of 4, a later change to 2 applies
        // without rebuilding the menu. The disabled MenuItem under "Mehrere Cursor" cannot be
        // clicked and only shows the mouse gestures as a hint.
        MainMenu.Items.Add(Top("BEARBEITEN",
            Cmd("Rückgängig", () => _active?.Editor.Undo(), "Strg+Z"),
            Cmd("Wiederholen", () => _active?.Editor.Redo(), "Strg+Y"),
            Sep(),
            Cmd("Ausschneiden", () => _active?.Editor.Cut(), "Strg+X"),
            Cmd("Kopieren", CopySelection, "Strg+C"),
            Cmd("Einfügen", PasteClipboard, "Strg+V"),
            Cmd("Alles auswählen", () => _active?.Editor.SelectAll(), "Strg+A"),
            Sep(),
            Sub("Mehrere Cursor",
                Cmd("Nächstes Vorkommen hinzufügen", () => _active?.MultiCaret.AddNextOccurrence(), "Strg+Alt+D"),
                Cmd("Alle Vorkommen auswählen", () => _active?.MultiCaret.SelectAllOccurrences(), "Strg+Umschalt+L"),
                Cmd("Cursor darüber hinzufügen", () => _active?.MultiCaret.AddCaretAbove(), "Strg+Alt+↑"),
                Cmd("Cursor darunter hinzufügen", () => _active?.MultiCaret.AddCaretBelow(), "Strg+Alt+↓"),
                Cmd("Cursor an alle markierten Zeilenenden", () => _active?.MultiCaret.CaretsAtLineEnds(), "Umschalt+Alt+I"),
                Sep(),
                new MenuItem { Header = "Strg+Klick: Cursor hinzufügen · Alt+Ziehen: Spaltenauswahl", IsEnabled = false }),
            Sub("Zeilen",
                Cmd("Zeile duplizieren", DuplicateLine, "Strg+D"),
                Cmd("Zeile löschen", DeleteLine, "Strg+L"),
                Cmd("Zeile nach oben", () => MoveLines(-1), "Alt+↑"),
                Cmd("Zeile nach unten", () => MoveLines(1), "Alt+↓"),
                Cmd("Zeilen verbinden", () => ApplyToSelectionOrDoc(t => LineTools.Join(t, " ")), "Strg+J"),
                Sep(),
                Cmd("Aufsteigend sortieren", () => ApplyToSelectionOrDoc(t => LineTools.SortAscending(t))),
                Cmd("Absteigend sortieren", () => ApplyToSelectionOrDoc(t => LineTools.SortDescending(t))),
                Cmd("Numerisch sortieren", () => ApplyToSelectionOrDoc(LineTools.SortNumeric)),
                Cmd("Reihenfolge umkehren", () => ApplyToSelectionOrDoc(LineTools.Reverse)),
                Cmd("Doppelte Zeilen entfernen", () => ApplyToSelectionOrDoc(LineTools.RemoveDuplicates)),
                Cmd("Leere Zeilen entfernen", () => ApplyToSelectionOrDoc(LineTools.RemoveEmptyLines)),
                Sep(),
                Cmd("Leerraum am Zeilenende entfernen", () => ApplyToSelectionOrDoc(LineTools.TrimTrailing)),
                Cmd("Leerraum am Zeilenanfang entfernen", () => ApplyToSelectionOrDoc(LineTools.TrimLeading)),
                Cmd("Tabs → Leerzeichen", () => ApplyToSelectionOrDoc(t => LineTools.TabsToSpaces(t, _settings.TabSize))),
                Cmd("Führende Leerzeichen → Tabs", () => ApplyToSelectionOrDoc(t => LineTools.LeadingSpacesToTabs(t, _settings.TabSize)))),
            Sub("Groß-/Kleinschreibung",
                Cmd("GROSSBUCHSTABEN", () => ApplyToSelectionOrWord(CaseTools.Upper), "Strg+Umschalt+U"),
                Cmd("kleinbuchstaben", () => ApplyToSelectionOrWord(CaseTools.Lower), "Strg+U"),
                Cmd("Erster Buchstabe Groß", () => ApplyToSelectionOrWord(CaseTools.Title)),
                Cmd("Satzanfänge groß", () => ApplyToSelectionOrWord(CaseTools.Sentence)),
                Cmd("uMKEHREN", () => ApplyToSelectionOrWord(CaseTools.Invert))),
            Cmd("Kommentar umschalten", ToggleComment, "Strg+Q"),
            Cmd("Blockkommentar", BlockComment, "Strg+Umschalt+Q"),
            Sep(),
            Cmd("Wortvervollständigung", ShowCompletion, "Strg+Leertaste")));

        // ShowFindPanel(true) opens the panel for replacing and ShowFindPanel(false) opens it for
        // searching only. FindNext's boolean and JumpBookmark's +1/-1 select the direction that
        // matches each label.
        MainMenu.Items.Add(Top("SUCHEN",
            Cmd("Suchen …", () => ShowFindPanel(false), "Strg+F"),
            Cmd("Ersetzen …", () => ShowFindPanel(true), "Strg+H"),
            Cmd("Weitersuchen", () => FindNext(true), "F3"),
            Cmd("Zurücksuchen", () => FindNext(false), "Umschalt+F3"),
            Cmd("In Dateien suchen …", OpenFindInFiles, "Strg+Umschalt+F"),
            Sep(),
            Cmd("Gehe zu Zeile …", GoToLine, "Strg+G"),
            Cmd("Gehe zu passender Klammer", GoToMatchingBrace, "Strg+B"),
            Sep(),
            Cmd("Lesezeichen setzen/entfernen", ToggleBookmark, "Strg+F2"),
            Cmd("Nächstes Lesezeichen", () => JumpBookmark(1), "F2"),
            Cmd("Vorheriges Lesezeichen", () => JumpBookmark(-1), "Umschalt+F2"),
            Cmd("Alle Lesezeichen entfernen", ClearBookmarks),
            Cmd("Zeilen mit Lesezeichen kopieren", CopyBookmarkedLines)));

        // The wrap, whitespace and function-list entries first flip the matching toggle button and
        // then call that button's own handler, so the button and the option stay in step.
        // GetValueOrDefault treats an unset (null) IsChecked as false, so the first click sets it
        // to true. End-of-line display has no toggle here, so it flips the setting directly and
        // reapplies all options.
        MainMenu.Items.Add(Top("ANSICHT",
            Cmd("Zeilenumbruch", () => { WrapToggle.IsChecked = !WrapToggle.IsChecked.GetValueOrDefault(); OnToggleWrap(this, new RoutedEventArgs()); }),
            Cmd("Leerzeichen und Tabs anzeigen", () => { WhitespaceToggle.IsChecked = !WhitespaceToggle.IsChecked.GetValueOrDefault(); OnToggleWhitespace(this, new RoutedEventArgs()); }),
            Cmd("Zeilenenden anzeigen", () => { _settings.ShowEndOfLine = !_settings.ShowEndOfLine; ApplyAllOptions(); }),
            Cmd("Funktionsliste", () => { FunctionsToggle.IsChecked = !FunctionsToggle.IsChecked.GetValueOrDefault(); OnToggleFunctions(this, new RoutedEventArgs()); }),
            Sep(),
            Cmd("Vergrößern", () => Zoom(1), "Strg++"),
            Cmd("Verkleinern", () => Zoom(-1), "Strg+-"),
            Cmd("Zoom zurücksetzen", () => Zoom(0), "Strg+0"),
            Sep(),
            Cmd("Alle falten", () => SetAllFolds(true), "Alt+0"),
            Cmd("Alle aufklappen", () => SetAllFolds(false), "Umschalt+Alt+0"),
            Sep(),
            Cmd("Design: Neon / Dark", () => OnToggleTheme(this, new RoutedEventArgs()))));

        // Each entry passes one fixed FileEncoding or LineEnding value to the active document's
        // setter.
        MainMenu.Items.Add(Top("KODIERUNG",
            Cmd("In UTF-8 umwandeln", () => SetEncoding(FileEncoding.Utf8)),
            Cmd("In UTF-8 mit BOM umwandeln", () => SetEncoding(FileEncoding.Utf8Bom)),
            Cmd("In UTF-16 LE umwandeln", () => SetEncoding(FileEncoding.Utf16LeBom)),
            Cmd("In UTF-16 BE umwandeln", () => SetEncoding(FileEncoding.Utf16BeBom)),
            Cmd("In ANSI (Windows-1252) umwandeln", () => SetEncoding(FileEncoding.Ansi)),
            Sep(),
            Cmd("Zeilenenden: Windows (CR LF)", () => SetLineEnding(LineEnding.CrLf)),
            Cmd("Zeilenenden: Unix (LF)", () => SetLineEnding(LineEnding.Lf)),
            Cmd("Zeilenenden: Mac (CR)", () => SetLineEnding(LineEnding.Cr))));

        // Since C# 5 the foreach variable is a fresh variable on each iteration, so each lambda
        // captures its own language. Clicking an entry therefore calls SetLanguage with that
        // entry's language, not the last one in the loop.
        _languageMenu = Top("SPRACHE");
        foreach (var language in Languages.All)
            _languageMenu.Items.Add(Cmd(language.Name, () => SetLanguage(language)));
        MainMenu.Items.Add(_languageMenu);

        // The conversion and formatting entries pass the tool method itself to
        // ApplyToSelectionOrDoc instead of wrapping it in a lambda, because these methods need no
        // extra arguments.
        MainMenu.Items.Add(Top("WERKZEUGE",
            Sub("Umwandeln",
                Cmd("Base64 kodieren", () => ApplyToSelectionOrDoc(ConvertTools.Base64Encode)),
                Cmd("Base64 dekodieren", () => ApplyToSelectionOrDoc(ConvertTools.Base64Decode)),
                Cmd("URL kodieren", () => ApplyToSelectionOrDoc(ConvertTools.UrlEncode)),
                Cmd("URL dekodieren", () => ApplyToSelectionOrDoc(ConvertTools.UrlDecode)),
                Cmd("HTML-Entities kodieren", () => ApplyToSelectionOrDoc(ConvertTools.HtmlEncode)),
                Cmd("HTML-Entities dekodieren", () => ApplyToSelectionOrDoc(ConvertTools.HtmlDecode)),
                Cmd("Text → Hex", () => ApplyToSelectionOrDoc(ConvertTools.ToHex)),
                Cmd("Hex → Text", () => ApplyToSelectionOrDoc(ConvertTools.FromHex))),
            Sub("JSON / XML",
                Cmd("JSON formatieren", () => ApplyToSelectionOrDoc(ConvertTools.JsonFormat), "Strg+Alt+Umschalt+M"),
                Cmd("JSON komprimieren", () => ApplyToSelectionOrDoc(ConvertTools.JsonMinify)),
                Cmd("XML formatieren", () => ApplyToSelectionOrDoc(ConvertTools.XmlFormat))),
            Cmd("Prüfsummen (MD5, SHA …) …", ShowHashes),
            Cmd("Zwei Dokumente vergleichen …", () => OnCompare(this, new RoutedEventArgs())),
            Sep(),
            Cmd("Makro aufnehmen / stoppen", ToggleRecording, "Strg+Umschalt+R"),
            Cmd("Makro abspielen", PlayMacro, "Strg+Umschalt+P"),
            Cmd("Makro mehrfach abspielen …", PlayMacroRepeat),
            Sep(),
            Cmd("Explorer-Kontextmenü „Mit Neo++ bearbeiten“ …", ToggleShellIntegration)));

        // _docs.ToList() copies the open documents at the moment of the click, so documents opened
        // or closed while the restart awaits do not change the list it works on. ShowCompletion is
        // also listed under BEARBEITEN with the same shortcut text.
        MainMenu.Items.Add(Top("LSP",
            Cmd("Gehe zu Definition", GoToDefinition, "F12"),
            Cmd("Umbenennen …", RenameSymbol, "Strg+Alt+R"),
            Cmd("Dokument formatieren", FormatDocument, "Umschalt+Alt+F"),
            Cmd("Vervollständigung", ShowCompletion, "Strg+Leertaste"),
            Cmd("Probleme anzeigen", ShowProblems),
            Sep(),
            Cmd("Language-Server einrichten …", ConfigureServers),
            Cmd("Server neu starten", async () => await _lsp.RestartAllAsync(_docs.ToList())),
            Cmd("Protokoll anzeigen", () => ShowBottom(TabLog))));

        // Added empty; the field keeps a reference so the menu can be filled later.
        _pluginMenu = Top("PLUGINS");
        MainMenu.Items.Add(_pluginMenu);

        // The update check is awaited inside the click handler and receives this window as its
        // argument.
        MainMenu.Items.Add(Top("?",
            Cmd("Tastenkürzel", ShowShortcuts, "F1"),
            Cmd("Nach Updates suchen", async () => await UpdateService.CheckInteractiveAsync(this)),
            Cmd("Über Neo++", () => AboutDialog.Show(this))));
    }

    /// <summary>
    /// Rebuilds the recent-files submenu from scratch, in the order of _settings.RecentFiles.
    /// </summary>
    private void BuildRecentMenu()
    {
        if (_recentMenu == null) return;
        _recentMenu.Items.Clear();
        // Paths whose file no longer exists are hidden by this filter but stay in the settings
        // list, because Where only reads it. A file that reappears on disk shows up again on the
        // next rebuild.
        foreach (var path in _settings.RecentFiles.Where(File.Exists))
        {
            // WPF reads an underscore in a Header as the access-key marker, so each one is doubled
            // to show it literally. For example, "C:\my_notes.txt" becomes "C:\my__notes.txt" and
            // is displayed unchanged, with no underlined letter. The click handler captures this
            // path, so each entry opens its own file.
            var item = new MenuItem { Header = path.Replace("_", "__") };
            item.Click += (_, _) => OpenFile(path);
            _recentMenu.Items.Add(item);
        }
        // When no listed file exists, including when the list is empty, the submenu is disabled
        // instead of opening an empty list.
        _recentMenu.IsEnabled = _recentMenu.Items.Count > 0;
    }
}
