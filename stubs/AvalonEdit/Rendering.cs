// Stand-in for AvalonEdit's text view and renderers (ICSharpCode.AvalonEdit.Rendering), written from Neo++'s callers.
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer { Background, Selection, Caret }

public enum VisualYPosition { LineTop, LineBottom }

/// <summary>Draws behind the text on its layer.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>A laid-out line: the document lines it shows, its top and its height.</summary>
public sealed class VisualLine(DocumentLine firstDocumentLine, DocumentLine lastDocumentLine, double visualTop, double height)
{
    public DocumentLine FirstDocumentLine => firstDocumentLine;
    public DocumentLine LastDocumentLine => lastDocumentLine;
    public double VisualTop => visualTop;
    public double Height => height;
}

/// <summary>
/// The view of the text. The stand-in lays nothing out: it has no visual lines and no positions,
/// never scrolls or hovers, and keeps its renderers and brushes without drawing them.
/// </summary>
public sealed class TextView : FrameworkElement
{
    internal TextView(TextDocument document) => Document = document;

    public TextDocument Document { get; }
    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();
    public Brush? CurrentLineBackground { get; set; }
    public Pen? CurrentLineBorder { get; set; }
    public Brush? LinkTextForegroundBrush { get; set; }
    public Vector ScrollOffset => default;
    public double HorizontalOffset => 0;
    public bool VisualLinesValid => false;
    public IReadOnlyList<VisualLine> VisualLines => [];

#pragma warning disable CS0067 // nothing is laid out, so these never fire
    public event MouseEventHandler? MouseHover;
    public event MouseEventHandler? MouseHoverStopped;
    public event EventHandler? VisualLinesChanged;
#pragma warning restore CS0067

    public void InvalidateLayer(KnownLayer knownLayer) => InvalidateVisual();
    public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode) => default;
    public TextViewPosition? GetPositionFloor(Point visualPosition) => null;
}

/// <summary>Outlines text segments on the visual lines; with none laid out there is no outline.</summary>
public sealed class BackgroundGeometryBuilder
{
    public bool AlignToWholePixels { get; set; }
    public double CornerRadius { get; set; }
    public void AddSegment(TextView textView, ISegment segment) { }
    public Geometry? CreateGeometry() => null;
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment) => [];
}
