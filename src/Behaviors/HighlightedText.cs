/*
 * Turns a list of name segments into the runs of a TextBlock, with changed segments set bold in a
 * chosen brush. Setting either attached property rebuilds every run through one handler, so the
 * two can be set in any order.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RenameFine.Core.Naming;

namespace RenameFine.App.Behaviors;

public static class HighlightedText
{
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.RegisterAttached("Segments", typeof(IReadOnlyList<NameSegment>),
            typeof(HighlightedText), new PropertyMetadata(null, OnChanged));

    /// <summary>
    /// The foreground of the changed segments, which are also set in bold. Left unset,
    /// no segment is emphasised.
    /// </summary>
    public static readonly DependencyProperty ChangedBrushProperty =
        DependencyProperty.RegisterAttached("ChangedBrush", typeof(Brush), typeof(HighlightedText),
            new PropertyMetadata(null, OnChanged));

    public static IReadOnlyList<NameSegment>? GetSegments(DependencyObject element) =>
        (IReadOnlyList<NameSegment>?)element.GetValue(SegmentsProperty);

    public static void SetSegments(DependencyObject element, IReadOnlyList<NameSegment>? value) =>
        element.SetValue(SegmentsProperty, value);

    public static Brush? GetChangedBrush(DependencyObject element) =>
        (Brush?)element.GetValue(ChangedBrushProperty);

    public static void SetChangedBrush(DependencyObject element, Brush? value) =>
        element.SetValue(ChangedBrushProperty, value);

    private static void OnChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // Other elements may carry these properties, but nothing is ever drawn into them.
        if (element is not TextBlock textBlock) return;

        // Clearing comes before reading, so a null segment list leaves the block empty rather than
        // still showing the previous name.
        textBlock.Inlines.Clear();
        var segments = GetSegments(textBlock);
        if (segments is null) return;

        // The brush is read once for all segments, and a later change to it triggers a fresh
        // rebuild.
        var changedBrush = GetChangedBrush(textBlock);

        foreach (var segment in segments)
        {
            var run = new Run(segment.Text);
            // Both conditions are needed. Given segments "IMG_" unchanged and "0001" changed but
            // no brush, both runs render plain.
            if (segment.IsChanged && changedBrush is not null)
            {
                run.Foreground = changedBrush;
                run.FontWeight = FontWeights.Bold;
            }
            textBlock.Inlines.Add(run);
        }
    }
}
