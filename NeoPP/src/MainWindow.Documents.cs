using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using NeoPP.Core.Text;
using NeoPP.Dialogs;
using NeoPP.Editor;
using NeoPP.Plugins;
using NeoPP.Services;

namespace NeoPP;

public partial class MainWindow : Window, IEditorHost
{
    // ---------------------------------------------------------------- speichern

    private bool Save(EditorDocument doc) => doc.FilePath is null ? SaveAs(doc) : SaveTo(doc, doc.FilePath);

    private bool SaveAs(EditorDocument doc)
    {
        var dlg = new SaveFileDialog
        {
            FileName = doc.FilePath is null ? doc.Title : Path.GetFileName(doc.FilePath),
            InitialDirectory = doc.FilePath is { } p ? Path.GetDirectoryName(p) : _settings.LastFolder,
            Filter = "Alle Dateien (*.*)|*.*"
        };
        return dlg.ShowDialog(this) == true && SaveTo(doc, dlg.FileName);
    }

    /// <summary>Stops at the first document that was not saved (dialog cancelled or error).</summary>
    private void SaveAll()
    {
        foreach (var d in _docs.Where(d => d.IsModified).ToList())
            if (!Save(d)) break;
    }

    private bool SaveTo(EditorDocument doc, string path)
    {
        // ANSI would turn characters outside Windows-1252 into '?' without a word, so the save
        // stops with a warning instead.
        if (!TextFile.CanRepresent(doc.Editor.Document.Text, doc.Encoding))
        {
            MessageDialog.Show(this, "Speichern", $"„{doc.Title}“ enthält Zeichen, die {TextFile.Label(doc.Encoding)} nicht darstellen kann (z. B. Emojis). Bitte UTF-8 verwenden.",
                MessageBoxButton.OK, DialogIcon.Warning);
            return false;
        }
        var (language, oldPath) = (doc.LanguageInfo, doc.FilePath);
        try { doc.SaveTo(path); }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Speichern", ex.Message, icon: DialogIcon.Error);
            return false;
        }
        // SaveTo recognises the language of a plain-text document from its new name. After a new
        // language or path the server closes the old path and opens the new one instead of a didSave.
        if (doc.LanguageInfo != language || doc.FilePath != oldPath) _lsp.LanguageChanged(doc, oldPath);
        else _lsp.Saved(doc);
        PluginEvent(DocumentSaved, doc);
        Flash("Gespeichert: " + doc.FilePath);
        return true;
    }

    // ---------------------------------------------------------------- schließen

    /// <summary>Asks for a modified document: true = saved, false = discarded, null = cancelled or not saved.</summary>
    private bool? AskSave(EditorDocument doc)
    {
        Activate(doc);
        var answer = MessageDialog.Show(this, "Ungespeicherte Änderungen", $"„{doc.Title}“ wurde geändert. Änderungen speichern?",
            MessageBoxButton.YesNoCancel, DialogIcon.Question);
        if (answer == MessageBoxResult.No) return false;
        return answer == MessageBoxResult.Yes && Save(doc) ? true : null;
    }

    private bool CloseDocument(EditorDocument doc, bool forced = false)
    {
        if (!forced && doc.IsModified && AskSave(doc) is null) return false;
        PluginEvent(DocumentClosed, doc);
        _lsp.Detach(doc);
        if (_foldTimers.Remove(doc, out var timer)) timer.Stop();
        doc.PropertyChanged -= OnDocPropertyChanged;
        int index = _docs.IndexOf(doc);
        _docs.Remove(doc);
        if (!ReferenceEquals(doc, _active)) return true;
        _active = null;
        // The neighbour that moved into the closed tab's place, or the new last tab.
        if (_docs.Count > 0) { Activate(_docs[Math.Min(index, _docs.Count - 1)]); return true; }
        EditorHost.Content = null;
        EmptyHint.Visibility = Visibility.Visible;
        UpdateStatus();
        RefreshFunctions();
        return true;
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The Close() at the end of the first pass comes back here and goes through.
        if (_closingDone) return;
        e.Cancel = true;
        if (_closingStarted) return;
        _closingStarted = true;
        // Documents the user chose to discard keep no backup in the session.
        var discarded = new HashSet<EditorDocument>();
        foreach (var d in _docs.Where(d => d.IsModified).ToList())
        {
            bool? answer = AskSave(d);
            if (answer is null) { _closingStarted = false; return; }
            if (answer == false) discarded.Add(d);
        }
        _backupTimer.Stop();
        // Maximized or minimized, RestoreBounds holds the normal placement.
        var r = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        (_settings.WindowLeft, _settings.WindowTop, _settings.WindowWidth, _settings.WindowHeight) = (r.Left, r.Top, r.Width, r.Height);
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        _settings.FindInFilesFilter = FilterBox.Text;
        SaveSession(discarded);
        await _lsp.ShutdownAsync();
        _closingDone = true;
        Close();
    }

    // ---------------------------------------------------------------- Sitzung

    /// <summary>
    /// Writes the open tabs to the settings; unsaved text goes to BackupDir under the document's
    /// BackupId. Backups no tab refers to any more are deleted.
    /// </summary>
    private void SaveSession(IReadOnlySet<EditorDocument>? discarded = null)
    {
        var session = new List<SessionTab>();
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in _docs)
        {
            bool backup = discarded?.Contains(d) != true && (d.IsModified || d.FilePath is null && d.Editor.Document.TextLength > 0);
            // An untitled document without text has nothing to restore.
            if (d.FilePath is null && !backup) continue;
            var tab = new SessionTab
            {
                Path = d.FilePath, Caret = d.Editor.CaretOffset, Scroll = d.Editor.VerticalOffset,
                Language = d.LanguageInfo.Name, Active = ReferenceEquals(d, _active)
            };
            if (backup)
                try
                {
                    d.BackupId ??= Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(BackupDir);
                    File.WriteAllText(Path.Combine(BackupDir, d.BackupId + ".txt"), d.Editor.Document.Text);
                    tab.BackupId = d.BackupId;
                    keep.Add(d.BackupId + ".txt");
                }
                catch (Exception ex) { AppendLog("Sicherung: " + ex.Message); }
            session.Add(tab);
        }
        _settings.Session = session;
        _settings.Save();
        try
        {
            if (Directory.Exists(BackupDir))
                foreach (var f in Directory.EnumerateFiles(BackupDir).Where(f => !keep.Contains(Path.GetFileName(f))).ToList())
                    File.Delete(f);
        }
        catch (Exception ex) { AppendLog("Sicherung: " + ex.Message); }
    }

    private void RestoreSession()
    {
        EditorDocument? active = null;
        foreach (var tab in _settings.Session)
        {
            try
            {
                string? backupFile = tab.BackupId is { } id ? Path.Combine(BackupDir, id + ".txt") : null;
                string? backup = backupFile is not null && File.Exists(backupFile) ? File.ReadAllText(backupFile) : null;
                EditorDocument doc;
                if (tab.Path is { } p && File.Exists(p)) doc = EditorDocument.FromFile(p);
                else if (backup is not null) doc = new EditorDocument();
                else continue;
                // Set as an edit, so the restored text counts as modified until it is saved.
                if (backup is not null) { doc.Editor.Document.Text = backup; doc.BackupId = tab.BackupId; }
                if (tab.Language is { } lang && lang != doc.Language) doc.Language = lang;
                Add(doc, activate: false);
                doc.Editor.CaretOffset = Math.Min(tab.Caret, doc.Editor.Document.TextLength);
                doc.Editor.ScrollToVerticalOffset(tab.Scroll);
                if (tab.Active) active = doc;
            }
            catch (Exception ex) { AppendLog("Sitzung: " + ex.Message); }
        }
        if (active is not null) Activate(active);
    }

    // ---------------------------------------------------------------- Datenträger

    private void CheckDiskChanges()
    {
        // The question deactivates and reactivates the window, which calls this again.
        if (_checkingDisk) return;
        _checkingDisk = true;
        try
        {
            foreach (var d in _docs.ToList())
            {
                try
                {
                    if (d.FileMissing)
                        Flash($"„{d.FilePath}“ gibt es auf dem Datenträger nicht mehr", 6);
                    else if (d.ChangedOnDisk())
                    {
                        var question = $"„{d.FilePath}“ wurde außerhalb von Neo++ geändert.\n\n" +
                            (d.IsModified ? "Neu laden und die Änderungen hier verwerfen?" : "Neu laden?");
                        if (MessageDialog.Show(this, "Datei geändert", question, MessageBoxButton.YesNo, DialogIcon.Question) == MessageBoxResult.Yes)
                            d.Reload();
                        else
                            d.AcknowledgeDiskVersion();
                    }
                }
                catch (Exception ex) { Flash("Neu laden: " + ex.Message, 6); }
            }
        }
        finally { _checkingDisk = false; }
    }

    /// <summary>DATEI › Neu laden: a modified document asks first; a failure is reported, as in CheckDiskChanges.</summary>
    private void ReloadActive()
    {
        var d = _active;
        if (d?.FilePath is null) return;
        try
        {
            if (d.IsModified && MessageDialog.Show(this, "Neu laden", $"„{d.FilePath}“ neu laden und die Änderungen hier verwerfen?",
                    MessageBoxButton.YesNo, DialogIcon.Question) != MessageBoxResult.Yes) return;
            d.Reload();
        }
        catch (Exception ex) { Flash("Neu laden: " + ex.Message, 6); }
    }

    private void OnDropFiles(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        foreach (var f in files) OpenFile(f);
        e.Handled = true;
    }
}
