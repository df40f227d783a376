namespace NeoPP.Core;

/// <summary>Firmen-Design aus der <c>theme.json</c> eines Theme-Pakets.</summary>
/// <param name="Colors">Firmenfarben als 0xAARRGGBB nach Theme-Schlüssel (z. B. <c>AccentColor</c>).</param>
public sealed record CompanyThemeData(
    string CompanyId,
    string CompanyName,
    int Version,
    IReadOnlyDictionary<string, uint> Colors);

/// <summary>Eintrag im Theme-Feed: neueste Version und wo ihr Paket liegt.</summary>
/// <param name="Sha256">SHA-256 des Pakets als Hex.</param>
public sealed record CompanyThemeFeed(int Version, string PackUrl, long Size, string Sha256);
