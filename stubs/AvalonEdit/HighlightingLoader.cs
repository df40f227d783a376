// Stand-in for AvalonEdit's .xshd loader (ICSharpCode.AvalonEdit.Highlighting.Xshd), written from Neo++'s callers.
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd;

/// <summary>The raw .xshd model: name, file extensions and the named colours.</summary>
public sealed class XshdSyntaxDefinition
{
    public string? Name { get; set; }
    public IList<string> Extensions { get; } = new List<string>();
    internal List<HighlightingColor> Colors { get; } = [];
}

/// <summary>
/// Reads the root's name and extensions (";"-separated) and its Color elements (name,
/// foreground, background). Rule sets are not read: the stand-in colours no text.
/// </summary>
public static class HighlightingLoader
{
    public static XshdSyntaxDefinition LoadXshd(XmlReader reader)
    {
        var root = XElement.Load(reader);
        var definition = new XshdSyntaxDefinition { Name = (string?)root.Attribute("name") };
        foreach (var extension in ((string?)root.Attribute("extensions") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            definition.Extensions.Add(extension);
        foreach (var color in root.Elements().Where(e => e.Name.LocalName == "Color"))
            definition.Colors.Add(new HighlightingColor
            {
                Name = (string?)color.Attribute("name") ?? "",
                Foreground = Brush(color.Attribute("foreground")),
                Background = Brush(color.Attribute("background")),
            });
        return definition;
    }

    public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager resolver)
    {
        var xshd = LoadXshd(reader);
        return new HighlightingDefinition(xshd.Name ?? "", xshd.Colors);
    }

    private static HighlightingBrush? Brush(XAttribute? attribute) =>
        attribute is null ? null : new SimpleHighlightingBrush((Color)ColorConverter.ConvertFromString(attribute.Value));
}
