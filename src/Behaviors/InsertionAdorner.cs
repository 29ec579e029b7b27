using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RenameFine.App.Behaviors;

/// <summary>
/// Draws a horizontal line at the top or bottom edge of the element it adorns.
/// </summary>
internal sealed class InsertionAdorner : Adorner
{
    /// <summary>The theme's accent text brush.</summary>
    private const string BrushKey = "AccentTextFillColorPrimaryBrush";

    /// <summary>Wide enough to read at the level of the rows it stands between.</summary>
    private const double LineThickness = 2d;

    private static readonly Brush FallbackBrush = Brushes.DodgerBlue;

    public InsertionAdorner(UIElement adornedElement, bool above) : base(adornedElement)
    {
        IsAbove = above;
        // Kept out of hit testing so the line never takes drag events from the rows beneath it.
        IsHitTestVisible = false;
    }

    /// <summary>Whether the line is drawn on the top edge rather than the bottom.</summary>
    public bool IsAbove { get; }

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);

        var bounds = new Rect(AdornedElement.RenderSize);
        // The pen straddles the edge: on a row 24 high with thickness 2, a bottom line covers y 23
        // to 25.
        var y = IsAbove ? bounds.Top : bounds.Bottom;
        drawingContext.DrawLine(CreatePen(), new Point(bounds.Left, y), new Point(bounds.Right, y));
    }

    /// <summary>
    /// Built per render rather than once: the theme repoints this resource when the user
    /// changes it, and a pen keeps the brush it was made with.
    /// </summary>
    private static Pen CreatePen()
    {
        // Falls back when there is no application or the resource is missing or not a brush.
        return new Pen(Application.Current?.TryFindResource(BrushKey) as Brush ?? FallbackBrush,
            LineThickness);
    }
}
