using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NeoPP.Core.Tools;

/// <summary>Umwandlungen für das Menü „Umwandeln“ und „JSON / XML“; Fehler werfen mit ihrer Meldung.</summary>
public static class ConvertTools
{
    public static string Base64Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    public static string Base64Decode(string text) => Encoding.UTF8.GetString(Convert.FromBase64String(text));

    /// <summary>UTF-8-Bytes als Hex ohne Trenner, z. B. "Hi" → "4869".</summary>
    public static string ToHex(string text) => Convert.ToHexString(Encoding.UTF8.GetBytes(text));

    /// <summary>Leerraum zwischen den Ziffern wird übergangen.</summary>
    public static string FromHex(string text) => Encoding.UTF8.GetString(Convert.FromHexString(Regex.Replace(text, @"\s+", "")));

    /// <summary>Prozent-Kodierung wie in einer URL-Komponente (Leerzeichen → %20).</summary>
    public static string UrlEncode(string text) => Uri.EscapeDataString(text);

    /// <summary>Versteht %xx und '+' als Leerzeichen.</summary>
    public static string UrlDecode(string text) => WebUtility.UrlDecode(text);

    public static string HtmlEncode(string text) => WebUtility.HtmlEncode(text);

    public static string HtmlDecode(string text) => WebUtility.HtmlDecode(text);

    public static string JsonFormat(string text) => WriteJson(text, true);

    public static string JsonMinify(string text) => WriteJson(text, false);

    /// <summary>Eingerückt mit zwei Leerzeichen; eine XML-Deklaration bleibt erhalten.</summary>
    public static string XmlFormat(string text)
    {
        var doc = XDocument.Parse(text);
        return (doc.Declaration is { } d ? d + Environment.NewLine : "") + doc;
    }

    // JsonDocument behält doppelte Schlüssel und die Schreibweise der Zahlen; Umlaute bleiben lesbar.
    private static string WriteJson(string text, bool indented)
    {
        using var doc = JsonDocument.Parse(text);
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = indented, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            doc.RootElement.WriteTo(w);
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
