/*
 * Connects plugins to the main window and replays recorded key macros. LoadPlugins has the loader
 * create one PluginScope per plugin, then BuildPluginMenu turns each plugin's commands into menu
 * items, and every plugin action runs through RunPlugin, which shows exceptions in an error
 * dialog. The four document events are raised through PluginEvent so that one failing subscriber
 * is logged without stopping the others. The explicit IEditorHost members forward plugin requests
 * to the window's own document, dialog and status methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Editing;
using Microsoft.Win32;
using NeoPP.Dialogs;
using NeoPP.Editor;
using NeoPP.Plugins;
using NeoPP.Services;

namespace NeoPP;

/// <summary>Das Hauptfenster von Neo++: Menüband, Editor-Register, Statusleiste.</summary>
public partial class MainWindow : Window, IEditorHost
{
    // ---------- Plugins -------------------------------------------------------------

    /// <summary>Feuert nach OpenFile, wenn ein Dokument geöffnet wurde.</summary>
    public event EventHandler<DocumentEventArgs>? DocumentOpened;
    /// <summary>Feuert nach einem erfolgreichen Speichern.</summary>
    public event EventHandler<DocumentEventArgs>? DocumentSaved;
    /// <summary>Feuert, wenn ein anderes Tab angezeigt wird.</summary>
    public event EventHandler<DocumentEventArgs>? DocumentActivated;
    /// <summary>Feuert unmittelbar vor dem Schließen eines Tabs.</summary>
    public event EventHandler<DocumentEventArgs>? DocumentClosed;

    private void PluginEvent(EventHandler<DocumentEventArgs>? handler, EditorDocument doc)
    {
        // Null means nobody subscribed, so there is nothing to raise.
        if (handler is null) return;
        // Calling each delegate from the invocation list separately, instead of raising the
        // multicast delegate once, lets an exception from one subscriber be logged while the
        // remaining subscribers still run.
        foreach (var d in handler.GetInvocationList().Cast<EventHandler<DocumentEventArgs>>())
            try { d(this, new DocumentEventArgs(doc)); }
            catch (Exception ex) { AppendLog("Plugin-Fehler: " + ex.Message); }
    }

    /// <summary>Erkennt Plugins, legt einen Host je Plugin an, erzeugt die Menüband-Gruppe.</summary>
    private void LoadPlugins()
    {
        // The factory binds each plugin to its own PluginScope on this window; the menu is built
        // afterwards so it shows the loaded set, including plugins that reported errors.
        _plugins.LoadAll(p => new PluginScope(this, p));
        BuildPluginMenu();
        // Load errors are only summarized here, with 8 passed to Flash instead of the 4 used for
        // ordinary status messages; details appear in the plugin manager.
        if (_plugins.Errors.Count > 0)
            Flash("Nicht alle Plugins konnten geladen werden – siehe Plugins → Verwaltung", 8);
    }

    /// <summary>Baut die Plugin-Gruppe des Menübands neu auf (auch nachdem sie im Setup geändert wurden).</summary>
    private void BuildPluginMenu()
    {
        // Without the menu control there is nothing to rebuild.
        if (_pluginMenu is null) return;
        // Clearing first means repeated calls replace the entries instead of duplicating them.
        _pluginMenu.Items.Clear();
        foreach (var p in _plugins.Plugins)
        {
            var group = new MenuItem { Header = p.Plugin.Name, ToolTip = p.Plugin.Description };
            // The shortcut text is only displayed through InputGestureText; pressing the keys is
            // handled separately by TryPluginShortcut.
            foreach (var (title, action, shortcut) in p.Commands)
            {
                var mi = new MenuItem { Header = title, InputGestureText = shortcut ?? "" };
                mi.Click += (_, _) => RunPlugin(action);
                group.Items.Add(mi);
            }
            // A plugin with an error still gets its group, with a disabled entry that shows the
            // message.
            if (p.Error is not null)
                group.Items.Add(new MenuItem { Header = "Fehler: " + p.Error, IsEnabled = false });
            _pluginMenu.Items.Add(group);
        }
        // The separator is added only when plugin groups exist, so an empty menu does not start
        // with one.
        if (_plugins.Plugins.Count > 0) _pluginMenu.Items.Add(new Separator());
        var info = new MenuItem { Header = "Plugin-Verwaltung …" };
        info.Click += (_, _) => ShowPluginInfo();
        _pluginMenu.Items.Add(info);
        var folder = new MenuItem { Header = "Plugin-Ordner öffnen" };
        // The folder is created first so that the shell is given an existing path.
        folder.Click += (_, _) => { Directory.CreateDirectory(PluginLoader.Folder); Shell.OpenFolder(PluginLoader.Folder); };
        _pluginMenu.Items.Add(folder);
    }

    /// <summary>
    /// Exceptions from a plugin action end up in an error dialog instead of propagating into the
    /// click or key handler.
    /// </summary>
    private void RunPlugin(Action action)
    {
        try { action(); }
        catch (Exception ex) { MessageDialog.Show(this, "Plugin", ex.Message, MessageBoxButton.OK, DialogIcon.Error); }
    }

    /// <summary>
    /// Modifiers must match exactly, so Ctrl+Shift+X does not trigger an entry registered for
    /// Ctrl+X. The first match wins, and true tells the caller that the key was consumed.
    /// </summary>
    private bool TryPluginShortcut(Key key, ModifierKeys mods)
    {
        foreach (var (k, m, a) in _pluginShortcuts)
            if (k == key && m == mods) { RunPlugin(a); return true; }
        return false;
    }

    /// <summary>Zeigt die geladenen Plugins und alle Ablage-Orte.</summary>
    private void ShowPluginInfo()
    {
        var lines = new List<string>
        {
            "Ordner: " + PluginLoader.Folder, "",
            "Ein Plugin ist eine .NET-8-Bibliothek, die NeoPP.Plugins referenziert und INeoPlugin umsetzt.",
            "Ablage: plugins\\<Name>\\<Name>.dll – Vorlage im Quelltext unter plugins/NeoPP.BeispielPlugin.", "",
        };
        if (_plugins.Plugins.Count == 0) lines.Add("Keine Plugins geladen.");
        // Each plugin gets two lines: name, description and any error, then its path and command
        // count indented below.
        foreach (var p in _plugins.Plugins)
            lines.Add($"• {p.Plugin.Name} – {p.Plugin.Description}{(p.Error is null ? "" : "  [Fehler: " + p.Error + "]")}\n   {p.Path}  ·  {p.Commands.Count} Befehle");
        foreach (var e in _plugins.Errors) lines.Add("✖ " + e);
        new MessageDialogText("Plugins", string.Join("\n", lines)) { Owner = this }.ShowDialog();
    }

    // ---------- IEditorHost --------------------------------------------------------

    string IEditorHost.Version => UpdateService.DisplayVersion;
    IEditorDocument? IEditorHost.ActiveDocument => _active;
    /// <summary>
    /// A new list is built on every access, so plugins receive a snapshot, not a live view of the
    /// open tabs.
    /// </summary>
    IReadOnlyList<IEditorDocument> IEditorHost.Documents => _docs.Cast<IEditorDocument>().ToList();
    /// <remarks>Menüeinträge eines Plugins stehen in dessen eigener Gruppe; diese Methode genügt der Schnittstelle.</remarks>
    void IEditorHost.AddCommand(string title, Action action, string? shortcut) { }
    IEditorDocument IEditorHost.NewDocument(string text, string language) => NewDocument(text, language);
    IEditorDocument? IEditorHost.Open(string path) => OpenFile(path);
    void IEditorHost.ShowStatus(string message) => Flash(message, 4);
    void IEditorHost.ShowMessage(string title, string message) => MessageDialog.Show(this, title, message);
    string? IEditorHost.Prompt(string title, string label, string defaultValue) => InputDialog.Show(this, title, label, defaultValue);
    string IEditorHost.DataFolder => PluginLoader.Folder;

    // Tasten-Makro: nach PlayMacroTimes(0) wird bis zum Dokumentende bzw. ohne Fortschritt geprüft.
    private void PlayMacroTimes(int times)
    {
        // Playback needs both an active editor and at least one recorded step.
        if (_active is null || _macro.Count == 0) { Flash("Kein Makro aufgenommen (Strg+Umschalt+R)", 4); return; }
        if (_recording) ToggleRecording();
        var area = _active.Editor.TextArea;
        var doc = _active.Editor.Document;
        _playing = true;
        // All replayed edits happen inside one document update; the finally block calls EndUpdate
        // and clears _playing even if a step throws.
        doc.BeginUpdate();
        try
        {
            int n = 0;
            // A positive times runs exactly that many passes, e.g. 3 gives three passes; 0 repeats
            // until a stop condition, capped at 100000 passes.
            while (times == 0 ? n < 100000 : n < times)
            {
                // The caret offset before the pass is used below to detect a pass that made no
                // progress.
                int before = area.Caret.Offset;
                foreach (var step in _macro)
                {
                    // Steps with text are typed as input; all other steps are replayed as key
                    // commands.
                    if (step.Text is { } t) area.PerformTextInput(t);
                    else Execute(area, step.Key, step.Modifiers);
                }
                n++;
                // In repeat mode, a macro such as "Down, Home, type x" stops once the caret
                // reaches the end of the text, or when a pass leaves the caret where it started,
                // e.g. Down on the last line, instead of running up to the cap.
                if (times == 0 && (area.Caret.Offset >= doc.TextLength || area.Caret.Offset == before)) break;
            }
            // n counts completed passes, including the one that triggered the stop.
            Flash($"Makro {n}× abgespielt", 4);
        }
        finally { doc.EndUpdate(); _playing = false; }
    }

    /// <summary>Führt einen protokollierten Befehl am Editierfeld aus.</summary>
    private static void Execute(TextArea area, Key key, ModifierKeys mods)
    {
        // Only Ctrl and Shift are taken into account; other modifiers are ignored.
        bool ctrl = mods.HasFlag(ModifierKeys.Control), shift = mods.HasFlag(ModifierKeys.Shift);
        // For example, Ctrl+Shift+Left becomes SelectLeftByWord and Shift+Tab becomes TabBackward;
        // Enter ignores modifiers, and unlisted keys yield null and are skipped.
        var cmd = key switch
        {
            Key.Left => ctrl ? (shift ? EditingCommands.SelectLeftByWord : EditingCommands.MoveLeftByWord)
                              : (shift ? EditingCommands.SelectLeftByCharacter : EditingCommands.MoveLeftByCharacter),
            Key.Right => ctrl ? (shift ? EditingCommands.SelectRightByWord : EditingCommands.MoveRightByWord)
                              : (shift ? EditingCommands.SelectRightByCharacter : EditingCommands.MoveRightByCharacter),
            Key.Up => shift ? EditingCommands.SelectUpByLine : EditingCommands.MoveUpByLine,
            Key.Down => shift ? EditingCommands.SelectDownByLine : EditingCommands.MoveDownByLine,
            Key.Home => ctrl ? (shift ? EditingCommands.SelectToDocumentStart : EditingCommands.MoveToDocumentStart)
                              : (shift ? EditingCommands.SelectToLineStart : EditingCommands.MoveToLineStart),
            Key.End => ctrl ? (shift ? EditingCommands.SelectToDocumentEnd : EditingCommands.MoveToDocumentEnd)
                              : (shift ? EditingCommands.SelectToLineEnd : EditingCommands.MoveToLineEnd),
            Key.PageUp => shift ? EditingCommands.SelectUpByPage : EditingCommands.MoveUpByPage,
            Key.PageDown => shift ? EditingCommands.SelectDownByPage : EditingCommands.MoveDownByPage,
            Key.Back => ctrl ? EditingCommands.DeletePreviousWord : EditingCommands.Backspace,
            Key.Delete => ctrl ? EditingCommands.DeleteNextWord : EditingCommands.Delete,
            Key.Enter => EditingCommands.EnterParagraphBreak,
            Key.Tab => shift ? EditingCommands.TabBackward : EditingCommands.TabForward,
            _ => null,
        };
        // A command runs only if the text area reports via CanExecute that it can handle it.
        if (cmd?.CanExecute(null, area) == true) cmd.Execute(null, area);
    }
}
