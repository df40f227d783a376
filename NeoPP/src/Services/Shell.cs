namespace NeoPP.Services;

/// <summary>
/// Schlanke Shell-Helfer: im Explorer anzeigen, im Standardprogramm öffnen.
/// </summary>
public static class Shell
{
    /// <summary>Öffnet eine Datei mit dem Standardprogramm des Systems.</summary>
    public static void Open(string path)
    {
        try
        {
            // UseShellExecute = true lets Windows pick the program from the file association.
            // Start may return null, and any process handle is disposed at once because nothing
            // waits on it.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch { /* ohne Standardprogramm lässt sich die Datei nicht öffnen */ }
    }

    /// <summary>Zeigt die Datei im Explorer an (markiert sie).</summary>
    public static void Reveal(string path)
    {
        try
        {
            // The path is quoted so spaces survive. /select opens the parent folder with the file
            // marked.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true })?.Dispose();
        }
        catch { }
    }

    /// <summary>Öffnet den Ordner im Explorer.</summary>
    public static void OpenFolder(string folder)
    {
        // A missing folder returns without starting Explorer.
        if (!Directory.Exists(folder)) { return; }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", $"\"{folder}\"") { UseShellExecute = true })?.Dispose();
        }
        catch { }
    }
}
