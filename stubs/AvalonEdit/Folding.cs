// Stand-in for AvalonEdit's folding (ICSharpCode.AvalonEdit.Folding), written from Neo++'s callers.
using System.Xml;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

/// <summary>A region a strategy found, from StartOffset to EndOffset.</summary>
public sealed class NewFolding(int startOffset, int endOffset)
{
    public int StartOffset => startOffset;
    public int EndOffset => endOffset;
}

/// <summary>A region of the manager; folding it is only kept as state, nothing is hidden.</summary>
public sealed class FoldingSection(int startOffset, int endOffset)
{
    public int StartOffset => startOffset;
    public int EndOffset => endOffset;
    public bool IsFolded { get; set; }
}

/// <summary>The folding regions of a text area.</summary>
public sealed class FoldingManager
{
    private List<FoldingSection> _foldings = [];

    private FoldingManager() { }

    public IEnumerable<FoldingSection> AllFoldings => _foldings;

    public static FoldingManager Install(TextArea textArea) => new();

    public static void Uninstall(FoldingManager manager) => manager._foldings.Clear();

    /// <summary>
    /// Replaces the regions with the new ones (sorted by start); a region at the same place as
    /// before stays folded. firstErrorOffset is not used: regions past a parse error are gone
    /// until the text parses again.
    /// </summary>
    public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
    {
        var folded = _foldings.Where(f => f.IsFolded).Select(f => (f.StartOffset, f.EndOffset)).ToHashSet();
        _foldings = newFoldings
            .Select(n => new FoldingSection(n.StartOffset, n.EndOffset) { IsFolded = folded.Contains((n.StartOffset, n.EndOffset)) })
            .ToList();
    }
}

/// <summary>Folds XML elements that span more than one line, from "&lt;" to the end tag's "&gt;".</summary>
public sealed class XmlFoldingStrategy
{
    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        var foldings = new List<NewFolding>();
        var starts = new Stack<int>();
        var text = document.Text;
        var settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Auto, DtdProcessing = DtdProcessing.Ignore };
        try
        {
            using var reader = XmlReader.Create(new System.IO.StringReader(text), settings);
            var info = (IXmlLineInfo)reader;
            while (reader.Read())
            {
                // The reader's position is that of the name, just after "<" or "</".
                var at = document.GetOffset(new TextLocation(info.LineNumber, info.LinePosition));
                if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) starts.Push(at - 1);
                else if (reader.NodeType == XmlNodeType.EndElement && starts.Count > 0)
                {
                    var start = starts.Pop();
                    var end = text.IndexOf('>', at) + 1;
                    if (end > 0 && document.GetLineByOffset(start).LineNumber < document.GetLineByOffset(end).LineNumber)
                        foldings.Add(new NewFolding(start, end));
                }
            }
        }
        catch (XmlException)
        {
            // Text being typed is often not well-formed; the regions closed before the error count.
        }
        foldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        manager.UpdateFoldings(foldings, -1);
    }
}
