using System.Text.Json;

namespace NeoPP.Core.Updates;

/// <summary>Angebot eines neueren Standes aus der Update-Liste.</summary>
public sealed record UpdateOffer(
    string Version,
    string Commit,
    string Label,
    string DownloadUrl,
    string Sha256,
    long Size,
    DateTimeOffset? BuiltAt);

/// <summary>
/// Update-Prüfung gegen <c>latest.json</c>. Der Eintrag des Programms steht in
/// <c>programs</c> unter <c>"name": "NeoPP"</c>.
/// </summary>
public static class UpdateCheck
{
    /// <summary>Namensraum-Adresse für die Update-Liste.</summary>
    public const string DefaultUrl = "https://updates.example/download/latest.json";

    /// <summary>NeoPPs eigener Eintrag im Namensraum.</summary>
    public const string ProgramName = "NeoPP";

    /// <summary>
    /// Prüft den Text von <c>latest.json</c> gegen die laufende Version. <c>null</c>,
    /// wenn NeoPP aktuell ist — sonst das Angebot.
    /// Ist die von der Auslieferung gemeldete Version kleiner als die laufende,
    /// kommt <c>null</c>: NIE ein Herabstufen empfehlen.
    /// </summary>
    /// <param name="latestJson">Zu prüfender JSON-Text.</param>
    /// <param name="localInformationalVersion">Verwendete Nummer + Stempel.</param>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion)
    {
        // Invalid JSON throws JsonException from Parse; it is not caught here.
        using var doc = JsonDocument.Parse(latestJson);
        JsonElement? program = FindProgram(doc.RootElement);
        if (program is null)
        {
            return null;
        }

        JsonElement entry = program.Value;
        string version = Str(entry, "version");
        string commit = Str(entry, "commit");
        if (version.Length == 0
            || !entry.TryGetProperty("files", out JsonElement files)
            || !files.TryGetProperty("exe", out JsonElement exe))
        {
            return null;
        }

        // Lowercased here; the check below demands exactly 64 characters.
        string sha256 = Str(exe, "sha256").ToLowerInvariant();
        // Datei-URL: bevorzugt <c>files.exe.archive_url</c>;
        // ohne diesen Schlüssel zählt <c>url</c>.
        string url = Str(exe, "archive_url");
        if (url.Length == 0)
        {
            url = Str(exe, "url");
        }
        // A relative URL or any scheme other than https yields no offer.
        if (sha256.Length != 64 || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        var (localNumber, localStamp) = SplitInformational(localInformationalVersion);
        int diff = CompareVersions(version, localNumber);
        // Same number but different stamps also counts as newer. A prefix match either way counts
        // as the same stamp. Example: local "1.2.0+a4aacb59" against offered commit
        // "a4aacb59.0624f15f5cd3" is not newer. If either stamp is empty, equal numbers are never
        // newer.
        bool newer = diff > 0
            || (diff == 0 && localStamp.Length > 0 && commit.Length > 0
                && !commit.StartsWith(localStamp, StringComparison.OrdinalIgnoreCase)
                && !localStamp.StartsWith(commit, StringComparison.OrdinalIgnoreCase));
        if (!newer)
        {
            return null;
        }

        // A missing or non-integer size becomes 0.
        long size = exe.TryGetProperty("size", out JsonElement sizeProp)
            && sizeProp.TryGetInt64(out long parsedSize) ? parsedSize : 0;
        // A missing or unparsable built_at becomes null.
        DateTimeOffset? builtAt = DateTimeOffset.TryParse(
            Str(entry, "built_at"), out DateTimeOffset b) ? b : null;

        string label = Str(entry, "version_label");
        if (label.Length == 0)
        {
            label = version;
        }
        // Gleiche Anzeigenummer, anderer Stempel: Kurzfassung <c>Versions-Nr (commit)</c>;
        // bei gleicher Quelle zusätzlich der Hinweis auf neue Icons.
        if (diff == 0 && commit.Length >= 7)
        {
            string? offerSource = SourceCommit(commit);
            // Example: offered "a4aacb59.0624f15f5cd3" and local stamp "a4aacb59.1111" share
            // source "a4aacb59". The label becomes "1.2.0 (a4aacb5, neue Icons)", where
            // commit[..7] is the first 7 characters.
            label = offerSource is { Length: >= 7 }
                && string.Equals(offerSource, SourceCommit(localStamp),
                    StringComparison.OrdinalIgnoreCase)
                    ? $"{version} ({commit[..7]}, neue Icons)"
                    : $"{version} ({commit[..7]})";
        }
        return new UpdateOffer(version, commit, label, url, sha256, size, builtAt);
    }

    /// <summary>
    /// Accepts either an array matched by "name" ignoring case, where the first match wins, or an
    /// object keyed by the program name. The key lookup is case-sensitive.
    /// </summary>
    private static JsonElement? FindProgram(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("programs", out JsonElement programs))
        {
            return null;
        }
        if (programs.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in programs.EnumerateArray())
            {
                if (string.Equals(Str(e, "name"), ProgramName, StringComparison.OrdinalIgnoreCase))
                {
                    return e;
                }
            }
        }
        else if (programs.ValueKind == JsonValueKind.Object
            && programs.TryGetProperty(ProgramName, out JsonElement mapped))
        {
            return mapped;
        }
        return null;
    }

    /// <summary>
    /// Kurzsignatur des Quellcodes <em>ohne</em> die Icons im
    /// Quellcode-Stempel (<c>a4aacb59.0624f15f5cd3</c> →
    /// <c>a4aacb59</c>): dieselbe Quelle verlangt nur ein neues Icon, wenn
    /// die Stempel-Seiten sich unterscheiden.
    /// </summary>
    public static string? SourceCommit(string commit)
    {
        // Without a dot the whole stamp is the source part.
        int dot = commit.IndexOf('.');
        return dot < 0 ? commit : commit[..dot];
    }

    /// <summary>Versions-Nummer + Quellcode-Stempel aus der lokalen Info-Version.</summary>
    public static (string Version, string Commit) SplitInformational(string informational)
    {
        // Null counts as empty. Everything after the first '+' is the stamp: "1.4.2+abc" gives
        // ("1.4.2", "abc").
        string text = (informational ?? "").Trim();
        int plus = text.IndexOf('+');
        return plus >= 0
            ? (text[..plus], text[(plus + 1)..])
            : (text, "");
    }

    /// <summary>
    /// Vergleicht zwei Versionsnummern: negativ, wenn <paramref name="a"/> älter ist,
    /// <c>0</c> bei Gleichheit, positiv, wenn <paramref name="a"/> neuer ist.
    /// Eine Version ohne Vorabkennung gilt als neuer als dieselbe mit.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        (int[] left, string leftPre) = Parse(a.Trim());
        (int[] right, string rightPre) = Parse(b.Trim());

        // Missing components count as 0, so "1.2" equals "1.2.0".
        for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            int x = i < left.Length ? left[i] : 0;
            int y = i < right.Length ? right[i] : 0;
            if (x != y)
            {
                return x.CompareTo(y);
            }
        }
        if (leftPre.Length == 0 && rightPre.Length > 0)
        {
            return 1;
        }
        if (leftPre.Length > 0 && rightPre.Length == 0)
        {
            return -1;
        }
        // Pre-release tags compare ordinally by character, so "rc10" sorts before "rc2".
        return string.CompareOrdinal(leftPre, rightPre);
    }

    /// <summary>
    /// Returns "" for a non-object, a missing key or a non-string value.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out JsonElement v)
           && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Splits at the first '-'. Components that are not numbers become 0. Example: "2.0.1-beta"
    /// gives ([2,0,1], "beta").
    /// </summary>
    internal static (int[] Numbers, string Pre) Parse(string v)
    {
        int dash = v.IndexOf('-');
        string pre = dash < 0 ? "" : v[(dash + 1)..];
        string body = dash < 0 ? v : v[..dash];
        int[] nums = body.Split('.')
            .Select(x => int.TryParse(x, out int n) ? n : 0)
            .ToArray();
        return (nums, pre);
    }
}
