using System.Globalization;
using System.Text.Json;

namespace NeoPP.Core.Branding;

/// <summary>Liest Firmen-Designs und Feed und färbt Theme-Farben in die Firmenfarben um.</summary>
public static class CompanyTheme
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private sealed record ThemeJson(
        string? CompanyId, string? CompanyName, int? Version, Dictionary<string, string?>? Colors);

    private sealed record FeedJson(int? Version, string? Url, long? Size, string? Sha256);

    /// <summary>
    /// Liest <c>theme.json</c>; <c>null</c> ohne <c>companyId</c> oder <c>version</c>.
    /// Ungültiges JSON wirft JsonException, eine ungültige Farbe FormatException.
    /// </summary>
    public static CompanyThemeData? Parse(string json)
    {
        var theme = JsonSerializer.Deserialize<ThemeJson>(json, Options);
        if (theme is not { CompanyId: { Length: > 0 } id, Version: { } version }) return null;
        var colors = (theme.Colors ?? []).ToDictionary(c => c.Key, c => ParseColor(c.Value));
        return new CompanyThemeData(id, theme.CompanyName ?? "", version, colors);
    }

    /// <summary>Liest den Feed; <c>null</c>, wenn einer der vier Werte fehlt. Ungültiges JSON wirft JsonException.</summary>
    public static CompanyThemeFeed? ParseFeed(string json) =>
        JsonSerializer.Deserialize<FeedJson>(json, Options) is
            { Version: { } version, Url: { Length: > 0 } url, Size: { } size, Sha256: { Length: > 0 } sha }
            ? new CompanyThemeFeed(version, url, size, sha)
            : null;

    /// <summary>Paare (Theme-Farbe, Firmenfarbe) für jeden Schlüssel, der in beiden steht.</summary>
    public static IReadOnlyList<(uint From, uint To)> BuildMap(
        IReadOnlyDictionary<string, uint> themeColors, IReadOnlyDictionary<string, uint> colors) =>
        colors.Where(c => themeColors.ContainsKey(c.Key)).Select(c => (themeColors[c.Key], c.Value)).ToList();

    /// <summary>
    /// Liegt die Farbe in jedem Kanal (R, G, B) höchstens <paramref name="tolerance"/> von einer
    /// Theme-Farbe entfernt, bekommt sie die Firmenfarbe des nächsten Paares und behält ihr Alpha.
    /// Sonst bleibt sie.
    /// </summary>
    public static uint MapColor(uint argb, IReadOnlyList<(uint From, uint To)> map, int tolerance)
    {
        var (result, best) = (argb, -1);
        foreach (var (from, to) in map)
        {
            var distance = new[] { 0, 8, 16 }.Max(s => Math.Abs((int)(argb >> s & 0xFF) - (int)(from >> s & 0xFF)));
            if (distance > tolerance || best >= 0 && distance >= best) continue;
            best = distance;
            result = argb & 0xFF000000 | to & 0xFFFFFF;
        }
        return result;
    }

    /// <summary>"#RRGGBB" (deckend) oder "#AARRGGBB" als 0xAARRGGBB.</summary>
    private static uint ParseColor(string? text)
    {
        if (text is not ({ Length: 7 } or { Length: 9 }) || text[0] != '#')
            throw new FormatException($"Keine Farbe: {text}");
        var argb = uint.Parse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        return text.Length == 7 ? 0xFF000000 | argb : argb;
    }
}
