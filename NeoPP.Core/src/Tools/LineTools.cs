using System.Globalization;
using System.Text.RegularExpressions;

namespace NeoPP.Core.Tools;

/// <summary>Zeilenwerkzeuge: arbeiten auf dem Text der Auswahl oder des Dokuments.</summary>
public static class LineTools
{
    /// <summary>
    /// Zerlegt an CRLF, LF und CR. <paramref name="newline"/> ist der erste Umbruch des Textes
    /// (CRLF, wenn keiner vorkommt). "a\n" gibt ["a", ""].
    /// </summary>
    public static string[] Split(string text, out string newline)
    {
        var i = text.IndexOfAny(['\r', '\n']);
        newline = i < 0 ? "\r\n" : text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? "\r\n" : text[i].ToString();
        return text.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
    }

    /// <summary>Verbindet die Zeilen mit <paramref name="separator"/>.</summary>
    public static string Join(string text, string separator) => Map(text, l => [string.Join(separator, l)]);

    public static string SortAscending(string text) => Map(text, l => l.Order(StringComparer.CurrentCulture));

    public static string SortDescending(string text) => Map(text, l => l.OrderDescending(StringComparer.CurrentCulture));

    /// <summary>Nach der Zahl am Zeilenanfang ("1,5" wie "1.5"); Zeilen ohne Zahl kommen ans Ende.</summary>
    public static string SortNumeric(string text) => Map(text, l => l.OrderBy(s =>
    {
        var m = Regex.Match(s, @"^\s*[-+]?\d+(?:[.,]\d+)?");
        return m.Success ? double.Parse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture) : double.PositiveInfinity;
    }));

    public static string Reverse(string text) => Map(text, l => l.Reverse());

    /// <summary>Behält das erste Vorkommen jeder Zeile.</summary>
    public static string RemoveDuplicates(string text) => Map(text, l => l.Where(new HashSet<string>(StringComparer.Ordinal).Add));

    /// <summary>Entfernt leere Zeilen und solche nur aus Leerraum.</summary>
    public static string RemoveEmptyLines(string text) => Map(text, l => l.Where(s => !string.IsNullOrWhiteSpace(s)));

    public static string TrimTrailing(string text) => Map(text, l => l.Select(s => s.TrimEnd()));

    public static string TrimLeading(string text) => Map(text, l => l.Select(s => s.TrimStart()));

    /// <summary>Jeder Tab wird bis zur nächsten Tab-Stelle aufgefüllt.</summary>
    public static string TabsToSpaces(string text, int tabSize) => Map(text, l => l.Select(s =>
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (c == '\t') sb.Append(' ', tabSize - (sb.Length % tabSize));
            else sb.Append(c);
        }
        return sb.ToString();
    }));

    /// <summary>Der Einzug (Leerzeichen und Tabs) wird zu Tabs und einem Rest unter einer Tab-Breite aus Leerzeichen.</summary>
    public static string LeadingSpacesToTabs(string text, int tabSize) => Map(text, l => l.Select(s =>
    {
        int n = 0, width = 0;
        for (; n < s.Length && s[n] is ' ' or '\t'; n++)
            width = s[n] == '\t' ? width + tabSize - (width % tabSize) : width + 1;
        return new string('\t', width / tabSize) + new string(' ', width % tabSize) + s[n..];
    }));

    /// <summary>
    /// Wendet <paramref name="f"/> auf die Zeilen an und fügt mit dem Umbruch des Textes wieder zusammen.
    /// Ein Umbruch am Textende bleibt am Ende und wird nicht mitsortiert.
    /// </summary>
    private static string Map(string text, Func<IEnumerable<string>, IEnumerable<string>> f)
    {
        var lines = Split(text, out var nl);
        var final = lines.Length > 1 && lines[^1].Length == 0;
        var result = f(final ? lines[..^1] : lines).ToList();
        return string.Join(nl, result) + (final && result.Count > 0 ? nl : "");
    }
}
