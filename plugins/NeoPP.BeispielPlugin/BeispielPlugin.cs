using NeoPP.Plugins;

namespace NeoPP.BeispielPlugin;

/// <summary>
/// Vorlage für eigene Plugins: zwei Befehle im Plugin-Menü, eine Eingabeabfrage und ein
/// Dokument-Ereignis. Gebaut landet die DLL als plugins\NeoPP.BeispielPlugin\NeoPP.BeispielPlugin.dll
/// im Datenordner von Neo++.
/// </summary>
public sealed class BeispielPlugin : INeoPlugin
{
    private IEditorHost _host = null!;

    public string Name => "Beispiel-Plugin";
    public string Description => "Zeitstempel einfügen, Zeilen nummerieren, Speichern protokollieren";

    public void Initialize(IEditorHost host)
    {
        _host = host;
        host.AddCommand("Zeitstempel einfügen", InsertTimestamp, "Strg+Alt+T");
        host.AddCommand("Zeilen nummerieren …", NumberLines);
        // Merkt sich jede gespeicherte Datei in seinem eigenen Datenordner.
        host.DocumentSaved += (_, e) =>
            File.AppendAllText(Path.Combine(host.DataFolder, "gespeichert.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {e.Document.FilePath ?? e.Document.Title}{Environment.NewLine}");
    }

    private void InsertTimestamp()
    {
        if (_host.ActiveDocument is not { } doc) return;
        doc.Insert(doc.CaretOffset, DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        _host.ShowStatus("Zeitstempel eingefügt");
    }

    /// <summary>Setzt vor jede Zeile des Dokuments eine Nummer; Abbrechen lässt alles, wie es ist.</summary>
    private void NumberLines()
    {
        if (_host.ActiveDocument is not { } doc) return;
        var format = _host.Prompt("Zeilen nummerieren", "Format ({0} = Nummer):", "{0}. ");
        if (format is null) return;
        var text = doc.Text;
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
            if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n'))) starts.Add(i + 1);
        // Von hinten nach vorn, damit die vorderen Offsets gültig bleiben; alles ein Rückgängig-Schritt.
        doc.BeginUpdate();
        try
        {
            for (var n = starts.Count; n >= 1; n--) doc.Insert(starts[n - 1], string.Format(format, n));
        }
        finally { doc.EndUpdate(); }
        _host.ShowMessage(Name, $"{starts.Count} Zeilen nummeriert.");
    }
}
