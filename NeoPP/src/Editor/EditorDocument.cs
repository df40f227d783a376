/*
 * Wraps one AvalonEdit editor as an open document and exposes it both to WPF bindings through
 * PropertyChanged and to plugins through IEditorDocument. Load and SaveTo keep the path, encoding,
 * line ending, undo baseline and last known disk timestamp in step, and ChangedOnDisk,
 * AcknowledgeDiskVersion and FileMissing compare against that stored state. Setting the language
 * reapplies highlighting and rebuilds folding, and UpdateFolding installs or removes the folding
 * manager as the language requires. Derived properties such as Header and IsModified have no
 * backing fields, so every change that affects them must raise their names explicitly.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Folding;

using NeoPP.Core.Text;
using NeoPP.Plugins;

namespace NeoPP.Editor;

/// <summary>
/// Ein offenes Dokument – der Vertrag mit Plugins steht in
/// <see cref="IEditorDocument"/>.
/// </summary>
public sealed class EditorDocument : INotifyPropertyChanged, IEditorDocument
{
    /// <summary>
    /// Shared by all instances and only ever incremented, so untitled numbers start at 1 and are
    /// never reused, even after a document closes.
    /// </summary>
    private static int _untitled;

    private string? _path;
    private FileEncoding _encoding;
    private LineEnding _lineEnding;
    private LanguageInfo _language = Languages.PlainText;
    private bool _isActive;
    private DateTime _lastWriteUtc; // Zeitpunkt des letzten bekannten Datenträgerstands
    /// <summary>
    /// Null while the current language has no folding; UpdateFolding creates it lazily and removes
    /// it again.
    /// </summary>
    private FoldingManager? _folding;
    private int _diagnosticErrors;
    private int _diagnosticWarnings;

    private readonly BraceFoldingStrategy _braces = new();
    private readonly XmlFoldingStrategy _xml = new();

    public EditorDocument()
    {
        // Interlocked keeps the numbers distinct even if documents are created on several threads;
        // the third document created gets 3, shown as "Neu 3".
        UntitledNumber = Interlocked.Increment(ref _untitled);

        Editor = CreateEditor();
        MultiCaret = new MultiCaretController(Editor);
        Highlights = new HighlightRenderer();
        Diagnostics = new DiagnosticRenderer();
        Editor.TextArea.TextView.BackgroundRenderers.Add(Highlights);
        Editor.TextArea.TextView.BackgroundRenderers.Add(Diagnostics);

        // IsOriginalFile flips whenever edits move away from or back to the state last marked as
        // saved, so undoing back to that state clears the modified marker again.
        Editor.Document.UndoStack.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Editor.Document.UndoStack.IsOriginalFile))
            {
                Changed(nameof(IsModified), nameof(Header));
            }
        };
        // Forwards each editor text change, passing this document so one handler can serve many
        // documents.
        Editor.TextChanged += (_, _) => TextChanged?.Invoke(this);
    }

    public TextEditor Editor { get; }
    public MultiCaretController MultiCaret { get; }
    public HighlightRenderer Highlights { get; }
    public DiagnosticRenderer Diagnostics { get; }

    /// <summary>Nummer für noch ungespeicherte Dokumente ("Neu 3").</summary>
    public int UntitledNumber { get; }

    /// <summary>Kennung im Sicherungspaket, solange ungespeichert.</summary>
    public string? BackupId { get; set; }

    public event Action<EditorDocument>? TextChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    #region Zustand

    public string? FilePath
    {
        get => _path;
        // Only Load and SaveTo set the path, and Title, Header and ToolTip are raised here because
        // all three are derived from it.
        private set
        {
            _path = value;
            Changed(nameof(FilePath), nameof(Title), nameof(Header), nameof(ToolTip));
        }
    }

    /// <summary>
    /// A path such as C:\a\b.txt gives "b.txt"; without a path the untitled number is used.
    /// </summary>
    public string Title => _path is not null ? Path.GetFileName(_path) : $"Neu {UntitledNumber}";

    /// <summary>
    /// A modified file shows as "● b.txt", an unmodified one as "b.txt".
    /// </summary>
    public string Header => (IsModified ? "● " : "") + Title;

    public string ToolTip => _path ?? Title;

    public bool IsModified => !Editor.Document.UndoStack.IsOriginalFile;

    public bool IsReadOnly => Editor.IsReadOnly;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            _isActive = value;
            Changed(nameof(IsActive));
        }
    }

    public FileEncoding Encoding
    {
        get => _encoding;
        set
        {
            _encoding = value;
            Changed(nameof(Encoding));
        }
    }

    public LineEnding LineEnding
    {
        get => _lineEnding;
        set
        {
            _lineEnding = value;
            Changed(nameof(LineEnding));
        }
    }

    public LanguageInfo LanguageInfo
    {
        get => _language;
        // The field is assigned first because UpdateFolding reads _language; setting the same
        // value again still redoes highlighting and folding.
        set
        {
            _language = value;
            Editor.SyntaxHighlighting = SyntaxThemes.Get(value.Highlighting);
            UpdateFolding();
            Changed(nameof(LanguageInfo), nameof(Language));
        }
    }

    public int DiagnosticErrors
    {
        get => _diagnosticErrors;
        set
        {
            _diagnosticErrors = value;
            Changed(nameof(DiagnosticErrors));
        }
    }

    public int DiagnosticWarnings
    {
        get => _diagnosticWarnings;
        set
        {
            _diagnosticWarnings = value;
            Changed(nameof(DiagnosticWarnings));
        }
    }

    #endregion

    #region Farben

    /// <summary>
    /// Builds the fixed editor options once per document; colours are applied separately by
    /// ApplyTheme.
    /// </summary>
    private static TextEditor CreateEditor()
    {
        var editor = new TextEditor
        {
            ShowLineNumbers = true,
            FontFamily = new FontFamily("Cascadia Code, Cascadia Mono, Consolas, Courier New"),
            FontSize = 13.5,
            WordWrap = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(6, 2, 0, 0),
        };
        editor.Options.EnableRectangularSelection = true;
        editor.Options.EnableTextDragDrop = true;
        editor.Options.HighlightCurrentLine = true;
        editor.Options.ConvertTabsToSpaces = false;
        editor.Options.IndentationSize = 4;
        editor.Options.CutCopyWholeLine = true;
        editor.Options.AllowScrollBelowDocument = true;
        // Links öffnen sich nur mit Strg + Klick.
        editor.Options.EnableHyperlinks = true;
        editor.Options.RequireControlModifierForHyperlinkClick = true;
        editor.Options.ShowColumnRuler = false;
        editor.TextArea.SelectionCornerRadius = 2;
        return editor;
    }

    /// <summary>Farben aus den Designtokens – aufs Dokument angewandt.</summary>
    public void ApplyTheme()
    {
        // Falls back when the resource is missing or is not a Brush.
        Brush Res(string key, Brush fallback)
            => Application.Current.TryFindResource(key) as Brush ?? fallback;

        TextEditor editor = Editor;
        editor.Background = Res("Bg0", Brushes.Black);
        editor.Foreground = Res("Text", Brushes.White);
        editor.LineNumbersForeground = Res("TextMute", Brushes.Gray);

        // The "as Color?" cast yields null for a missing or non-Color resource, which then falls
        // back to cyan.
        Color accent = Application.Current.TryFindResource("AccentColor") as Color? ?? Colors.Cyan;
        // All accent-based brushes reuse the accent RGB with different alpha out of 255: 80 for
        // the selection fill, 140 for its border, 18 and 40 for the current line.
        editor.TextArea.SelectionBrush = new SolidColorBrush(
            Color.FromArgb(80, accent.R, accent.G, accent.B));
        editor.TextArea.SelectionBorder = new Pen(
            new SolidColorBrush(Color.FromArgb(140, accent.R, accent.G, accent.B)), 1);
        editor.TextArea.SelectionForeground = null; // Text bleibt lesbar
        editor.TextArea.Caret.CaretBrush = new SolidColorBrush(accent);
        editor.TextArea.TextView.CurrentLineBackground = new SolidColorBrush(
            Color.FromArgb(18, accent.R, accent.G, accent.B));
        editor.TextArea.TextView.CurrentLineBorder = new Pen(
            new SolidColorBrush(Color.FromArgb(40, accent.R, accent.G, accent.B)), 1);
        editor.TextArea.TextView.LinkTextForegroundBrush = new SolidColorBrush(accent);

        editor.SyntaxHighlighting = SyntaxThemes.Get(_language.Highlighting);
    }

    #endregion

    #region Datei

    public static EditorDocument FromFile(string path)
    {
        var document = new EditorDocument();
        document.Load(path);
        return document;
    }

    public void Load(string path)
    {
        // The full path is stored, so later comparisons and reloads do not depend on the working
        // directory.
        var full = Path.GetFullPath(path);
        LoadedText loaded = TextFile.Load(full);

        Editor.Document.Text = loaded.Text;
        // Clearing the history stops the user from undoing back to the previous contents, and the
        // mark makes IsModified false for the freshly loaded text.
        Editor.Document.UndoStack.ClearAll();
        Editor.Document.UndoStack.MarkAsOriginalFile();

        Encoding = loaded.Encoding;
        LineEnding = loaded.LineEnding;
        FilePath = full;
        // Baseline for ChangedOnDisk, taken right after reading.
        _lastWriteUtc = File.GetLastWriteTimeUtc(full);

        // The file's read-only attribute makes the editor read-only.
        Editor.IsReadOnly = (File.GetAttributes(full) & FileAttributes.ReadOnly) != 0;
        LanguageInfo = Languages.ForFile(full);
        Editor.ScrollToHome();
        // IsModified, Header and IsReadOnly have no setters of their own, so they are raised here.
        Changed(nameof(IsModified), nameof(Header), nameof(IsReadOnly));
    }

    /// <summary>Datei neu von der Platte laden. Ohne Datei: nichts.</summary>
    public void Reload()
    {
        if (_path is null) { return; }
        // Load replaces the text and scrolls to the top, so caret and scroll position are saved
        // first; a caret at 500 in a reloaded 300-character file ends at 300.
        int caret = Editor.CaretOffset;
        double scroll = Editor.VerticalOffset;
        Load(_path);
        Editor.CaretOffset = Math.Min(caret, Editor.Document.TextLength);
        Editor.ScrollToVerticalOffset(scroll);
    }

    /// <summary>Speichert in die angegebene Datei (auch Speichern unter).</summary>
    public void SaveTo(string path)
    {
        string full = Path.GetFullPath(path);
        TextFile.Save(full, Editor.Document.Text, Encoding);
        Editor.Document.UndoStack.MarkAsOriginalFile();
        // Computed before FilePath is overwritten because it compares the old path with the new
        // one; "Neu 1" saved as a.cs gives true, a.txt saved as b.TXT gives false.
        bool extensionChanged = _path is null
            || !string.Equals(Path.GetExtension(_path), Path.GetExtension(full), StringComparison.OrdinalIgnoreCase);
        FilePath = full;
        // Taking the timestamp after writing keeps the document's own save from being reported as
        // an external change.
        _lastWriteUtc = File.GetLastWriteTimeUtc(full);

        // Sprache neu erkennen, falls sie vorher nicht aus der Datei kam
        if (extensionChanged && _language == Languages.PlainText)
        {
            // A language detected earlier or chosen by the user survives the rename; only plain
            // text is re-detected.
            LanguageInfo = Languages.ForFile(full);
        }
        Changed(nameof(IsModified), nameof(Header));
    }

    /// <summary>
    /// Wurde die Datei <em>nach</em> dem letzten Laden oder Speichern extern
    /// geändert? Fehlende Datei gilt als nicht geändert.
    /// </summary>
    public bool ChangedOnDisk()
    {
        if (_path is null || !File.Exists(_path)) { return false; }
        // With a stored time of 10:00:00.4, a disk time of 10:00:01.2 still counts as unchanged,
        // while 10:00:01.5 counts as changed.
        try
        {
            // Sekunden-Rundungsspanne gegen Dateisystem-Zeitstempelabweichungen
            return File.GetLastWriteTimeUtc(_path) > _lastWriteUtc.AddSeconds(1);
        }
        catch (IOException) { return false; }
    }

    /// <summary>Der neue Datenträgerstand ist bekannt – kein Alarm mehr.</summary>
    public void AcknowledgeDiskVersion()
    {
        // Takes the current disk time as the new baseline, so ChangedOnDisk stays false until the
        // next external write; a missing file leaves the baseline as it was.
        if (_path is not null && File.Exists(_path))
        {
            _lastWriteUtc = File.GetLastWriteTimeUtc(_path);
        }
    }

    /// <summary>Ist die Datei zwischenzeitlich verschwunden (verschoben, gelöscht, Medium weg)?</summary>
    public bool FileMissing => _path is not null && !File.Exists(_path);

    public void ConvertLineEndings(LineEnding target)
    {
        string text = Editor.Document.Text;
        string converted = TextFile.ConvertLineEndings(text, target);
        // The editor text is replaced only when conversion changed something, but LineEnding is
        // recorded either way.
        if (converted != text)
        {
            Editor.Document.Text = converted;
        }
        LineEnding = target;
        Editor.Options.IndentationSize = Editor.Options.IndentationSize; // Layout auffrischen
    }

    #endregion

    #region Faltung

    public FoldingManager? Folding => _folding;

    public void UpdateFolding()
    {
        // The mode is chosen by exact language display name: "HTML" gets XML folding, "Python"
        // none, and any unlisted name, such as a C-like language, gets brace folding.
        Mode mode = _language.Name switch
        {
            "XML" or "HTML" => Mode.Xml,
            "Normaler Text" or "Markdown" or "Batch" or "INI / TOML" or "Python" or "YAML" => Mode.None,
            _ => Mode.Braces,
        };

        if (mode == Mode.None)
        {
            if (_folding is not null)
            {
                // Removes the folding manager from the text area; the next language that needs
                // folding installs a fresh one.
                FoldingManager.Uninstall(_folding);
                _folding = null;
            }
            return;
        }

        // The manager is reused across updates, and each strategy recomputes the folds from the
        // whole document.
        _folding ??= FoldingManager.Install(Editor.TextArea);
        try
        {
            if (mode == Mode.Xml)
            {
                _xml.UpdateFoldings(_folding, Editor.Document);
            }
            else
            {
                _braces.UpdateFoldings(_folding, Editor.Document);
            }
        }
        catch
        {
            // unvollständige/defekte Dokumente sind beim Tippen normal
        }
    }

    private enum Mode { None, Braces, Xml }

    #endregion

    #region Plugin-Vertrag

    string IEditorDocument.Title => Title;

    public string Language
    {
        get => _language.Name;
        // Routed through LanguageInfo so highlighting and folding follow a plugin's change.
        set => LanguageInfo = Languages.ByName(value);
    }

    public string Text
    {
        get => Editor.Document.Text;
        set
        {
            int caret = Editor.CaretOffset;
            // Replaces the whole range, then puts the caret back at its old offset, clamped to the
            // new length.
            Editor.Document.Replace(0, Editor.Document.TextLength, value);
            Editor.CaretOffset = Math.Min(caret, Editor.Document.TextLength);
        }
    }

    public string SelectedText
    {
        get => Editor.SelectedText;
        set => Editor.SelectedText = value;
    }

    public int CaretOffset
    {
        get => Editor.CaretOffset;
        // Out-of-range offsets are clamped: -5 becomes 0, and anything past the end becomes the
        // text length.
        set => Editor.CaretOffset = Math.Clamp(value, 0, Editor.Document.TextLength);
    }

    public int SelectionStart => Editor.SelectionStart;

    public int SelectionLength => Editor.SelectionLength;

    public int CaretLine => Editor.TextArea.Caret.Line;

    public void Select(int start, int length)
    {
        Editor.Select(start, length);
    }

    public void Insert(int offset, string text)
    {
        // An offset past the end appends; in a 10-character document, offset 1000 inserts at 10.
        Editor.Document.Insert(Math.Clamp(offset, 0, Editor.Document.TextLength), text);
    }

    public void BeginUpdate()
    {
        // Must be balanced by EndUpdate; in AvalonEdit, changes between the two calls form a
        // single undo step, and some document events wait until the outermost EndUpdate.
        Editor.Document.BeginUpdate();
    }

    public void EndUpdate()
    {
        Editor.Document.EndUpdate();
    }

    public event Action<EditorDocument>? SaveRequested;

    /// <summary>
    /// Writes nothing itself; it only raises SaveRequested, so whoever handles that event decides
    /// how and where to save.
    /// </summary>
    void IEditorDocument.Save() => SaveRequested?.Invoke(this);
    #endregion

    /// <summary>
    /// Raises one name, which defaults to the calling member's name.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Raises one event per name, in the order given.
    /// </summary>
    private void Changed(params string[] names)
    {
        foreach (string name in names)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
