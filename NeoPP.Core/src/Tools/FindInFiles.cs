using System.IO.Enumeration;
using System.Text.RegularExpressions;
using NeoPP.Core.Text;

namespace NeoPP.Core.Tools;

/// <summary>„Suche in Dateien“: Suchen und Ersetzen über einen Ordnerbaum.</summary>
public static class FindInFiles
{
    /// <summary>
    /// Ein Suchauftrag. <paramref name="Filter"/> sind Platzhalter-Muster mit ';' getrennt ("*.cs;*.txt",
    /// "*.*" = alle); größere Dateien als <paramref name="MaxFileSize"/> Bytes werden übergangen.
    /// </summary>
    public sealed record Options(
        string Query,
        bool IsRegex,
        bool MatchCase,
        bool WholeWord,
        string Filter,
        bool Recursive,
        long MaxFileSize);

    /// <summary>Alle Treffer mit 1-basierter Zeile und Spalte.</summary>
    public static IReadOnlyList<FileHit> Search(string folder, Options options)
    {
        var rx = Pattern(options);
        var hits = new List<FileHit>();
        foreach (var path in Files(folder, options))
        {
            if (Read(path, options) is not { } loaded) continue;
            var text = loaded.Text;
            // Zeilenanfänge wie LspClient.ApplyEdits: CRLF zählt als ein Umbruch.
            var starts = new List<int> { 0 };
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') starts.Add(++i + 1);
                else if (text[i] is '\r' or '\n') starts.Add(i + 1);
            }
            foreach (Match m in rx.Matches(text))
            {
                var line = starts.BinarySearch(m.Index);
                if (line < 0) line = ~line - 1;
                var end = text.IndexOfAny(['\r', '\n'], starts[line]);
                hits.Add(new FileHit(path, line + 1, m.Index - starts[line] + 1, m.Length,
                    text[starts[line]..(end < 0 ? text.Length : end)]));
            }
        }
        return hits;
    }

    /// <summary>
    /// Ersetzt in allen passenden Dateien und schreibt jede geänderte in ihrer Codierung zurück.
    /// Mit Muster gelten $1-Gruppen in <paramref name="replacement"/>, sonst ist es wörtlich.
    /// </summary>
    public static (int Files, int Replacements) Replace(string folder, Options options, string replacement)
    {
        var rx = Pattern(options);
        int files = 0, replacements = 0;
        foreach (var path in Files(folder, options))
        {
            if (Read(path, options) is not { } loaded) continue;
            var n = rx.Count(loaded.Text);
            if (n == 0) continue;
            var text = options.IsRegex ? rx.Replace(loaded.Text, replacement) : rx.Replace(loaded.Text, _ => replacement);
            TextFile.Save(path, text, loaded.Encoding);
            files++;
            replacements += n;
        }
        return (files, replacements);
    }

    // Wie MainWindow.BuildPattern: wörtliche Suche maskiert, ganzes Wort umschließt den ganzen Ausdruck.
    private static Regex Pattern(Options o)
    {
        var rx = o.IsRegex ? o.Query : Regex.Escape(o.Query);
        if (o.WholeWord) rx = $@"\b(?:{rx})\b";
        var opts = RegexOptions.Multiline | RegexOptions.CultureInvariant;
        if (!o.MatchCase) opts |= RegexOptions.IgnoreCase;
        return new Regex(rx, opts, TimeSpan.FromSeconds(3));
    }

    // Die Liste steht fest, bevor geschrieben wird: Save legt kurz eine temporäre Datei daneben an.
    private static List<string> Files(string folder, Options o)
    {
        var patterns = o.Filter.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(FileSystemName.TranslateWin32Expression).ToList();
        return Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = o.Recursive })
            .Where(p => patterns.Any(x => FileSystemName.MatchesWin32Expression(x, Path.GetFileName(p))))
            .ToList();
    }

    // Null für zu große, binäre und nicht lesbare (gesperrte) Dateien.
    private static LoadedText? Read(string path, Options o)
    {
        try
        {
            if (new FileInfo(path).Length > o.MaxFileSize) return null;
            var data = File.ReadAllBytes(path);
            return TextFile.LooksBinary(data.AsSpan(0, Math.Min(data.Length, 8192))) ? null : TextFile.Decode(data);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
