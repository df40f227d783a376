/*
 * Pins down how CompanyTheme reads a theme JSON and a feed entry, and how its color mapping pairs
 * and recolors ARGB values. Parse returns null for well-formed JSON that lacks a usable company id
 * or version, and throws for broken JSON or unreadable colors. BuildMap yields (from, to) pairs,
 * and MapColor then looks up a color in those pairs within a per-channel tolerance.
 */
using System.Text.Json;
using NeoPP.Core.Branding;

namespace NeoPP.Core.Tests;

public class CompanyThemeTests
{
    [Fact]
    public void Parse_ReadsThemeWithBothColorForms()
    {
        // A six-digit color gains an opaque alpha, so #FF0066 reads as 0xFFFF0066, while eight
        // digits are taken as ARGB in that order.
        var theme = CompanyTheme.Parse("""
            { "companyId": "acme", "companyName": "Acme GmbH", "version": 3,
              "colors": { "AccentColor": "#FF0066", "ShadowColor": "#80102030" } }
            """);

        Assert.NotNull(theme);
        Assert.Equal(("acme", "Acme GmbH", 3), (theme.CompanyId, theme.CompanyName, theme.Version));
        Assert.Equal(0xFFFF0066u, theme.Colors["AccentColor"]);
        Assert.Equal(0x80102030u, theme.Colors["ShadowColor"]);
    }

    /// <summary>
    /// A missing company id, an empty company id, a missing version and a JSON null each mean "no
    /// theme" rather than an error.
    /// </summary>
    [Theory]
    [InlineData("""{ "companyName": "Acme", "version": 3, "colors": {} }""")]
    [InlineData("""{ "companyId": "", "version": 3 }""")]
    [InlineData("""{ "companyId": "acme", "colors": {} }""")]
    [InlineData("null")]
    public void Parse_NotATheme_ReturnsNull(string json) => Assert.Null(CompanyTheme.Parse(json));

    /// <summary>
    /// Five hex digits, a missing '#', or non-hex digits each make the color unreadable.
    /// </summary>
    [Theory]
    [InlineData("#FF006")]
    [InlineData("FF0066")]
    [InlineData("#GG0066")]
    public void Parse_BadColor_ThrowsFormatException(string color) =>
        Assert.Throws<FormatException>(() => CompanyTheme.Parse(
            $$"""{ "companyId": "acme", "version": 1, "colors": { "AccentColor": "{{color}}" } }"""));

    /// <summary>
    /// A value of the wrong type, such as a string version, throws just as broken syntax does
    /// instead of giving null.
    /// </summary>
    [Theory]
    [InlineData("kein json")]
    [InlineData("""{ "companyId": "acme", "version": "drei" }""")]
    public void Parse_InvalidJson_ThrowsJsonException(string json) =>
        Assert.ThrowsAny<JsonException>(() => CompanyTheme.Parse(json));

    [Fact]
    public void ParseFeed_ReadsEntry()
    {
        var feed = CompanyTheme.ParseFeed("""
            { "version": 4, "url": "https://example.com/theme.zip", "size": 1234, "sha256": "AB12" }
            """);

        Assert.Equal(new CompanyThemeFeed(4, "https://example.com/theme.zip", 1234, "AB12"), feed);
    }

    /// <summary>
    /// Each case drops one of version, url, size and sha256, and any one missing gives null.
    /// </summary>
    [Theory]
    [InlineData("""{ "url": "https://x/t.zip", "size": 1, "sha256": "ab" }""")]
    [InlineData("""{ "version": 4, "size": 1, "sha256": "ab" }""")]
    [InlineData("""{ "version": 4, "url": "https://x/t.zip", "sha256": "ab" }""")]
    [InlineData("""{ "version": 4, "url": "https://x/t.zip", "size": 1 }""")]
    public void ParseFeed_MissingValue_ReturnsNull(string json) => Assert.Null(CompanyTheme.ParseFeed(json));

    [Fact]
    public void ParseFeed_InvalidJson_ThrowsJsonException() =>
        Assert.ThrowsAny<JsonException>(() => CompanyTheme.ParseFeed("{ \"version\": 4,"));

    [Fact]
    public void BuildMap_PairsColorsByKey()
    {
        var theme = new Dictionary<string, uint> { ["AccentColor"] = 0xFF0000FF, ["TextColor"] = 0xFF000000 };
        var company = new Dictionary<string, uint> { ["AccentColor"] = 0xFFFF0066, ["OtherColor"] = 0xFF00FF00 };

        // Only keys found in both maps form a pair, ordered as (theme color, company color);
        // TextColor and OtherColor have no partner and drop out.
        Assert.Equal([(0xFF0000FFu, 0xFFFF0066u)], CompanyTheme.BuildMap(theme, company));
    }

    /// <summary>
    /// Tolerance 48 is checked per channel against each pair's From, ignoring alpha. 0xFF403030
    /// differs from 0x102030 by 48 in red and 16 in green and still maps, while red 0x41 is 49 off,
    /// so the color stays. In every case the input's alpha survives, even where To carries alpha
    /// 00.
    /// </summary>
    [Theory]
    [InlineData(0x40102030u, 0x40AABBCCu)] // Alpha bleibt
    [InlineData(0xFF403030u, 0xFFAABBCCu)] // ein Kanal genau 48 daneben
    [InlineData(0xFF413030u, 0xFF413030u)] // 49 daneben: bleibt
    [InlineData(0x80F0F0E0u, 0x80112233u)] // nächstes von zwei Paaren
    public void MapColor_MapsWithinToleranceKeepingAlpha(uint argb, uint expected)
    {
        (uint From, uint To)[] map = [(0xFF102030, 0xFFAABBCC), (0xFFD0D0D0, 0xFF445566), (0xFFF0F0F0, 0x00112233)];

        // 0x80F0F0E0 is within tolerance of both 0xD0D0D0 and 0xF0F0F0. The closer second pair
        // wins, giving 0x80112233.
        Assert.Equal(expected, CompanyTheme.MapColor(argb, map, 48));
    }
}
