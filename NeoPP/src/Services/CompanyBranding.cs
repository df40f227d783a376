/*
 * Gives a company build its own colours: build-time assembly metadata switches it on, and a theme
 * pack is picked from a local cache or the embedded resource. Initialize must run before
 * LoadTheme, because LoadTheme reads the static Theme that Initialize sets. LoadTheme builds a
 * colour map from the theme's colours and rewrites the Color, Brush and DropShadowEffect resources
 * of a loaded ResourceDictionary. CheckForUpdateAsync downloads a newer pack from the feed and
 * checks it before writing it to the cache. It does not change Theme, so the new pack is only
 * picked up by a later Initialize.
 */
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NeoPP.Core;
using NeoPP.Core.Branding;

namespace NeoPP.Services
{
    /// <summary>
    /// Firmen-Erscheinungsbild.
    /// </summary>
    public static class CompanyBranding
    {
        private const string EmbeddedPack = "NeoCompanyTheme.zip";
        private const string CacheFile = "theme.zip";

        private static readonly HttpClient Http = CreateClient();

        /// <summary>
        /// Read once from AssemblyMetadata; empty when the attribute is missing.
        /// </summary>
        public static string CompanyId { get; } = Metadata("NeoCompanyId");

        public static string Feed { get; } = Metadata("NeoCompanyFeed");

        public static CompanyThemeData? Theme { get; private set; }

        /// <summary>
        /// Both values must be present, and the feed must use https; otherwise every other member
        /// does nothing or returns null.
        /// </summary>
        public static bool IsCompanyBuild => CompanyId.Length > 0 && Feed.StartsWith("https://", StringComparison.Ordinal);

        /// <summary>
        /// Appended to Feed as it stands, with no separator added.
        /// </summary>
        public static string? UpdateUrl => IsCompanyBuild ? Feed + "download/latest.json" : null;

        public static void Initialize()
        {
            if (!IsCompanyBuild)
            {
                return;
            }
            // The higher version wins. OrderByDescending is stable, so on equal versions the
            // cached pack wins over the embedded one. Theme stays null if neither can be read.
            Theme = new CompanyThemeData?[] { ReadCache(), ReadEmbedded() }
                .OfType<CompanyThemeData>()
                .OrderByDescending(t => t.Version)
                .FirstOrDefault();
        }

        /// <summary>Lädt ein Design und färbt es in die Firmenfarben um.</summary>
        public static ResourceDictionary LoadTheme(Uri source)
        {
            var resource = new ResourceDictionary { Source = source };
            if (Theme is not { Colors.Count: > 0 })
            {
                return resource;
            }
            // A second, separate load that is only read: its keys and values choose what gets
            // rewritten in resource.
            var original = new ResourceDictionary { Source = source };
            var oldColors = new Dictionary<string, uint>();
            // Only string keys ending in "Color" supply the old colours for the map.
            foreach (var key in original.Keys.OfType<string>())
            {
                if (!key.EndsWith("Color", StringComparison.Ordinal) || original[key] is not Color color)
                {
                    continue;
                }
                oldColors[key] = ToArgb(color);
            }
            var map = CompanyTheme.BuildMap(oldColors, Theme.Colors);
            var colorKeys = new List<object>();
            // Compares by reference, so a brush shared under several keys is recoloured once and
            // not mapped twice.
            var done = new HashSet<object>(ReferenceEqualityComparer.Instance);
            // Brushes and effects are changed in place. Color is a struct, so Color entries are
            // collected and written back afterwards.
            foreach (var key in original.Keys.Cast<object>().ToList())
            {
                var value = original[key];
                if (value is Color) { colorKeys.Add(key); continue; }
                if (value is not (Brush or DropShadowEffect)) continue;
                Recolor(resource[key], map, done);
            }
            foreach (var key in colorKeys)
            {
                // Every Color value is mapped, whatever its key is called.
                if (resource[key] is Color color) resource[key] = Map(color, map);
            }
            return resource;
        }

        private static void Recolor(
            object? value, IReadOnlyList<(uint From, uint To)> map, HashSet<object> done)
        {
            // Frozen objects can't be changed and are skipped. Anything already in done is skipped
            // too, which also ends recursion through shared drawings.
            if (value is null || value is Freezable { IsFrozen: true } || !done.Add(value)) return;
            switch (value)
            {
                case SolidColorBrush brush:
                    brush.Color = Map(brush.Color, map);
                    break;
                case GradientBrush brush:
                    foreach (var stop in brush.GradientStops)
                        if (!stop.IsFrozen) stop.Color = Map(stop.Color, map);
                    break;
                case DrawingBrush brush:
                    RecolorDrawing(brush.Drawing, map, done);
                    break;
                case DropShadowEffect effect:
                    effect.Color = Map(effect.Color, map);
                    break;
            }
        }

        private static void RecolorDrawing(
            Drawing drawing, IReadOnlyList<(uint From, uint To)> map, HashSet<object> done)
        {
            // Only unfrozen groups are descended into.
            if (drawing is DrawingGroup { IsFrozen: false } group)
                foreach (var child in group.Children) RecolorDrawing(child, map, done);
            if (drawing is not GeometryDrawing geometry) return;
            Recolor(geometry.Brush, map, done);
            Recolor(geometry.Pen?.Brush, map, done);
        }

        /// <summary>
        /// Packs the channels as AARRGGBB, e.g. A=FF, R=12, G=34, B=56 gives 0xFF123456.
        /// </summary>
        private static uint ToArgb(Color c) =>
            (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;

        private static Color Map(Color c, IReadOnlyList<(uint From, uint To)> map)
        {
            // Passes 48 as the third argument to MapColor and then unpacks the result byte by byte
            // in the same AARRGGBB order.
            var argb = CompanyTheme.MapColor(ToArgb(c), map, 48);
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        /// <summary>Prüft den Feed auf ein neueres Theme-Paket und legt es im Cache ab; liefert dessen Version oder null.</summary>
        public static async Task<int?> CheckForUpdateAsync(CancellationToken ct = default)
        {
            if (!IsCompanyBuild) return null;
            try
            {
                var json = await Http.GetStringAsync(Feed + "theme/theme.json", ct);
                var feed = CompanyTheme.ParseFeed(json);
                // Nothing to do unless the feed is newer than the loaded theme; with no theme
                // loaded, any version above 0 counts.
                if (feed is null || feed.Version <= (Theme?.Version ?? 0)) return null;
                var cached = ReadCache();
                // A newer pack already in the cache is reported without downloading again.
                if (cached is not null && cached.Version >= feed.Version) return cached.Version;
                var data = await Http.GetByteArrayAsync(feed.PackUrl, ct);
                // The download must match the size and the SHA-256 given in the feed; the hex is
                // compared case-insensitively.
                if (data.Length != feed.Size
                    || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data))
                        .Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase))
                    return null;
                var check = ReadPack(data);
                // The pack must also parse and carry the version the feed announced.
                if (check is null || check.Version != feed.Version) return null;
                // Writes to the first directory that succeeds. Writing to a .tmp file and then
                // moving it means a partly written theme.zip is never seen. An IO or access error
                // moves on to the next directory.
                foreach (var dir in CacheDirectories())
                    try
                    {
                        Directory.CreateDirectory(dir);
                        var path = Path.Combine(dir, CacheFile);
                        var tmp = path + ".tmp";
                        await File.WriteAllBytesAsync(tmp, data, ct);
                        File.Move(tmp, path, overwrite: true);
                        return feed.Version;
                    }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or IOException or FormatException or System.Text.Json.JsonException
                or InvalidDataException) { }
            // Reached when every cache directory failed, or when one of the listed exceptions was
            // caught.
            return null;
        }

        /// <summary>Cache-Orte in dieser Reihenfolge: Datenordner, dann Local AppData.</summary>
        private static IEnumerable<string> CacheDirectories()
        {
            yield return AppPaths.Root;
            yield return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "GalvoVel", "NeoPP");
        }

        private static CompanyThemeData? ReadCache()
        {
            // Looks in both directories and keeps the highest version whose CompanyId matches this
            // build. An unreadable directory is skipped.
            CompanyThemeData? best = null;
            foreach (var dir in CacheDirectories())
                try
                {
                    var file = Path.Combine(dir, CacheFile);
                    if (!File.Exists(file)) continue;
                    var data = ReadPack(File.ReadAllBytes(file));
                    if (data is null || data.CompanyId != CompanyId) continue;
                    if (best is null || data.Version > best.Version) best = data;
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            return best;
        }

        private static CompanyThemeData? ReadEmbedded()
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(EmbeddedPack);
            // Null when the build carries no embedded pack.
            if (stream is null) return null;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return ReadPack(buffer.ToArray());
        }

        private static CompanyThemeData? ReadPack(byte[] data)
        {
            // Packs over 40 MiB are refused before being opened.
            if (data.Length > 40L * 1024 * 1024) return null;
            try
            {
                using var zip = new System.IO.Compression.ZipArchive(
                    new MemoryStream(data), System.IO.Compression.ZipArchiveMode.Read);
                var entry = zip.GetEntry("theme.json");
                // Only theme.json is read, and only if its uncompressed length is at most 1 MiB.
                if (entry is null || entry.Length > 1024L * 1024) return null;
                using var reader = new StreamReader(entry.Open());
                return CompanyTheme.Parse(reader.ReadToEnd());
            }
            catch (Exception ex) when (ex is InvalidDataException or FormatException
                or System.Text.Json.JsonException or IOException) { return null; }
        }

        private static string Metadata(string key) =>
            typeof(CompanyBranding).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == key)?.Value?.Trim() ?? "";

        private static HttpClient CreateClient()
        {
            // One shared client for all feed requests, with a 30-second timeout.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var version = typeof(CompanyBranding).Assembly.GetName().Version?.ToString(3) ?? "0";
            client.DefaultRequestHeaders.UserAgent.ParseAdd("NeoPP/" + version + " (Firmen-Edition)");
            return client;
        }
    }
}
