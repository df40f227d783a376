// Stand-in for AvalonEdit's highlighting registry (ICSharpCode.AvalonEdit.Highlighting), written from Neo++'s callers.
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Highlighting;

/// <summary>A syntax definition by name with its named colours.</summary>
public interface IHighlightingDefinition
{
    string Name { get; }
    IEnumerable<HighlightingColor> NamedHighlightingColors { get; }
}

/// <summary>A definition as loaded from an .xshd file.</summary>
public sealed class HighlightingDefinition(string name, IEnumerable<HighlightingColor> namedHighlightingColors) : IHighlightingDefinition
{
    public string Name => name;
    public IEnumerable<HighlightingColor> NamedHighlightingColors => namedHighlightingColors;
}

/// <summary>A named colour; no brush means the text's own colour.</summary>
public sealed class HighlightingColor
{
    public string Name { get; init; } = "";
    public HighlightingBrush? Foreground { get; set; }
    public HighlightingBrush? Background { get; set; }
}

public abstract class HighlightingBrush
{
    /// <summary>The colour of the brush; the context may be null.</summary>
    public abstract Color? GetColor(object? context);
}

public sealed class SimpleHighlightingBrush(Color color) : HighlightingBrush
{
    public override Color? GetColor(object? context) => color;
}

/// <summary>The registered definitions. The stand-in brings no built-in ones.</summary>
public sealed class HighlightingManager
{
    private readonly Dictionary<string, IHighlightingDefinition> _byName = [];
    private readonly List<IHighlightingDefinition> _all = [];

    public static HighlightingManager Instance { get; } = new();

    public ReadOnlyCollection<IHighlightingDefinition> HighlightingDefinitions => _all.AsReadOnly();

    public IHighlightingDefinition? GetDefinition(string name) => _byName.GetValueOrDefault(name);

    /// <summary>A definition registered again under its name replaces the old one.</summary>
    public void RegisterHighlighting(string name, string[] extensions, IHighlightingDefinition highlighting)
    {
        if (_byName.TryGetValue(name, out var old)) _all.Remove(old);
        _byName[name] = highlighting;
        _all.Add(highlighting);
    }
}
