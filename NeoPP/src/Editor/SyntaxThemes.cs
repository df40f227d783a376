/*
 * Registers the .xshd highlighting definitions embedded in the assembly with AvalonEdit's shared
 * HighlightingManager. It then recolors the named colors of every registered definition to match
 * the current theme. EnsureLoaded runs once per process, and both Get and ApplyPalette call it
 * first. ApplyPalette matches each color name by substring against a fixed list of categories,
 * brightens dark colors that match no category, and removes every background.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace NeoPP.Editor
{
    /// <summary>
    /// Prime Neo++ syntax highlighting: theme-tinted dialects loaded from the embedded
    /// .xshd resources, plus a palette pass that remaps the built-in highlighters onto
    /// the active theme so languages without a dialect (Markdown, CSS, Go, ...) still
    /// read as one family.
    /// </summary>
    public static class SyntaxThemes
    {
        private static bool _loaded;

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before loading, so a resource that fails to load is not tried again
            // later.
            _loaded = true;

            var assembly = typeof(SyntaxThemes).Assembly;
            foreach (var name in assembly.GetManifestResourceNames()
                .Where(n => n.EndsWith(".xshd", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    using var stream = assembly.GetManifestResourceStream(name);
                    using var reader = XmlReader.Create(stream!);
                    // Each resource is read twice: once into a usable definition, with the manager
                    // resolving references to other definitions, and once as raw XSHD to read its
                    // file extensions, which are then registered under the definition's name.
                    var definition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
                    using var rawStream = assembly.GetManifestResourceStream(name);
                    using var rawReader = XmlReader.Create(rawStream!);
                    var extensions = HighlightingLoader.LoadXshd(rawReader).Extensions.ToArray();
                    HighlightingManager.Instance.RegisterHighlighting(
                        definition.Name, extensions, definition);
                }
                catch
                {
                    // A broken dialect must never take the editor down; it is skipped.
                }
            }
        }

        public static IHighlightingDefinition Get(string name)
        {
            EnsureLoaded();
            // An empty or null name returns null without asking the manager.
            return string.IsNullOrEmpty(name) ? null : HighlightingManager.Instance.GetDefinition(name);
        }

        /// <summary>
        /// Remaps function/keyword/string/comment/number colors in every registered
        /// highlighting definition onto the current theme.
        /// </summary>
        public static void ApplyPalette()
        {
            EnsureLoaded();
            // A new Palette is built on every call, so calling this again after a theme change
            // picks up the new resource colors.
            var palette = new Palette();
            foreach (var definition in HighlightingManager.Instance.HighlightingDefinitions)
            {
                foreach (var color in definition.NamedHighlightingColors)
                {
                    var mapped = Pick(color.Name, palette);
                    if (mapped is { } tint)
                        color.Foreground = new SimpleHighlightingBrush(tint);
                    else if (color.Foreground?.GetColor(null) is { } c && Luminance(c) < 0.45)
                        color.Foreground = new SimpleHighlightingBrush(Lighten(c));
                    // Every background is removed, whether or not the foreground was changed.
                    color.Background = null;
                }
            }
        }

        private static Color? Pick(string name, Palette p)
        {
            // The checks run in order and the first match wins: "TypeKeywords" contains "type", so
            // it gets the Type color before the keyword check is reached.
            var n = name.ToLowerInvariant();
            if (n.Contains("comment") || n.Contains("doc")) return p.Comment;
            if (n.Contains("string") || n.Contains("char") || n.Contains("attributevalue") || n.Contains("value")) return p.String;
            if (n.Contains("number") || n.Contains("digit")) return p.Number;
            if (n.Contains("preprocessor") || n.Contains("directive") || n.Contains("pragma") || n.Contains("region")) return p.Preprocessor;
            if (n.Contains("method") || n.Contains("function") || n.Contains("call")) return p.Function;
            if (n.Contains("type") || n.Contains("class") || n.Contains("interface") || n.Contains("struct") || n.Contains("enum")) return p.Type;
            if (n.Contains("variable") || n.Contains("field") || n.Contains("property") || n.Contains("attributename") || n.Contains("param")) return p.Variable;
            if (n.Contains("keyword") || n.Contains("modifier") || n.Contains("visibility") || n.Contains("operator")
                || n.Contains("tag") || n.Contains("goto") || n.Contains("exception") || n.Contains("check")
                || n.Contains("context") || n.Contains("null") || n.Contains("true") || n.Contains("this")
                || n.Contains("namespace") || n.Contains("loop") || n.Contains("jump") || n.Contains("heading")) return p.Keyword;
            return null;
        }

        private sealed class Palette
        {
            private static Color Res(string key, string fallback)
            {
                // Falls back to the hex string when there is no application, the key is missing,
                // or the resource is not a Color. String and Variable use fixed colors and never
                // read a resource.
                var v = Application.Current?.TryFindResource(key);
                return v is Color c ? c
                    : (Color)ColorConverter.ConvertFromString(fallback);
            }

            public readonly Color Comment = Res("TextMuteColor", "#5E7092");
            public readonly Color String = Color.FromRgb(0xFF, 0xB8, 0x6C);
            public readonly Color Keyword = Res("AccentColor", "#00E5FF");
            public readonly Color Type = Res("Accent2Color", "#7C4DFF");
            public readonly Color Number = Res("Accent3Color", "#FF2BD6");
            public readonly Color Function = Res("SuccessColor", "#2BFFA3");
            public readonly Color Preprocessor = Res("WarningColor", "#FFC24D");
            public readonly Color Variable = Color.FromRgb(0x4D, 0x9C, 0xFF);
            public readonly Color Text = Res("TextColor", "#E6EDF7");
        }

        private static double Luminance(Color c) =>
            (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

        /// <summary>
        /// Moves each channel 55% of the way toward 255: pure blue (0,0,255) becomes (140,140,255),
        /// which raises its luminance from about 0.07 to about 0.58.
        /// </summary>
        private static Color Lighten(Color c) =>
            Color.FromRgb(
                (byte)(c.R + (255 - c.R) * 0.55),
                (byte)(c.G + (255 - c.G) * 0.55),
                (byte)(c.B + (255 - c.B) * 0.55));
    }
}
