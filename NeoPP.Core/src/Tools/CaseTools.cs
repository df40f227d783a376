using System.Globalization;
using System.Text.RegularExpressions;

namespace NeoPP.Core.Tools;

/// <summary>Groß-/Kleinschreibung der Auswahl oder des Wortes am Cursor.</summary>
public static class CaseTools
{
    public static string Upper(string text) => text.ToUpper(CultureInfo.CurrentCulture);

    public static string Lower(string text) => text.ToLower(CultureInfo.CurrentCulture);

    /// <summary>Erster Buchstabe jedes Wortes groß, der Rest bleibt; "don't" bleibt ein Wort.</summary>
    public static string Title(string text) =>
        Regex.Replace(text, @"(?<![\p{L}\p{M}\p{N}_'’])\p{L}", m => Upper(m.Value));

    /// <summary>Erster Buchstabe am Textanfang und nach . ! ? mit folgendem Leerraum groß, der Rest bleibt.</summary>
    public static string Sentence(string text) =>
        Regex.Replace(text, @"(^\s*|[.!?]\s+)(\p{L})", m => m.Groups[1].Value + Upper(m.Groups[2].Value));

    public static string Invert(string text) => string.Create(text.Length, text, (span, s) =>
    {
        for (var i = 0; i < s.Length; i++)
            span[i] = char.IsUpper(s[i]) ? char.ToLower(s[i], CultureInfo.CurrentCulture) : char.ToUpper(s[i], CultureInfo.CurrentCulture);
    });
}
