using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using RenameFine.App.ViewModels;

namespace RenameFine.App.Behaviors;

/// <summary>
/// Drag-and-drop reordering for a <see cref="ListView"/>. It drags the item's
/// view model, so it works for any list of view models, and hands the move to
/// the attached command as a <see cref="ReorderRequest"/>.
/// </summary>
public static class ListDragReorder
{
    /// <summary>
    /// Attaching a non-null command wires the drag handlers onto a ListView; setting it back to
    /// null unwires them. The command receives a ReorderRequest and decides whether the move is
    /// allowed.
    /// </summary>
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached(
            "Command", typeof(ICommand), typeof(ListDragReorder),
            new PropertyMetadata(null, OnCommandChanged));

    /// <summary>
    /// Movement under the system drag distance on both axes is treated as a click, so clicking a
    /// row never starts a drag.
    /// </summary>
    private static readonly double DragThreshold = SystemParameters.MinimumHorizontalDragDistance;
    /// <summary>
    /// A private data format, so drops from other sources or from other controls' drags are
    /// ignored.
    /// </summary>
    private static readonly string ReorderFormat = typeof(ListDragReorder).FullName!;

    // Auto-scroll while dragging near the top/bottom edge, so a destination below
    // the fold stays reachable. Speed is constant: enough that crossing the band
    // moves the drag usefully, not so much that it lurches.
    private const double AutoScrollEdge = 36;
    /// <summary>
    /// At 16 units every 50 ms the list scrolls about 320 units per second while the pointer stays
    /// in a band.
    /// </summary>
    private const double AutoScrollStep = 16;
    private static readonly TimeSpan AutoScrollInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Drag state is static and shared by every attached list; this relies on only one drag being
    /// in progress at a time.
    /// </summary>
    private static Point _pressedAt;
    private static object? _draggedItem;
    private static InsertionAdorner? _indicator;
    private static AdornerLayer? _indicatorLayer;
    private static DispatcherTimer? _scrollTimer;
    private static ScrollViewer? _scrollTarget;
    private static double _scrollDirection;

    public static ICommand? GetCommand(DependencyObject element) => (ICommand?)element.GetValue(CommandProperty);

    public static void SetCommand(DependencyObject element, ICommand? value) => element.SetValue(CommandProperty, value);

    private static void OnCommandChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not ListView list) return;

        // Handlers are removed before being added so that setting the command again never
        // subscribes them twice.
        list.PreviewMouseLeftButtonDown -= OnPressed;
        list.PreviewMouseLeftButtonUp -= OnReleased;
        list.PreviewMouseMove -= OnMoved;
        list.DragOver -= OnDragOver;
        list.DragLeave -= OnDragLeave;
        list.Drop -= OnDropped;

        if (e.NewValue is null) return;

        list.AllowDrop = true;
        list.PreviewMouseLeftButtonDown += OnPressed;
        list.PreviewMouseLeftButtonUp += OnReleased;
        list.PreviewMouseMove += OnMoved;
        list.DragOver += OnDragOver;
        list.DragLeave += OnDragLeave;
        list.Drop += OnDropped;
    }

    private static void OnPressed(object sender, MouseButtonEventArgs e)
    {
        _pressedAt = e.GetPosition(null);
        // The item is captured only when the command can currently execute, so a disabled reorder
        // never starts a drag.
        _draggedItem = GetCommand((DependencyObject)sender)?.CanExecute(null) == true
            ? ItemUnder(e.OriginalSource as DependencyObject)?.DataContext
            : null;
    }

    private static void OnReleased(object sender, MouseButtonEventArgs e) => _draggedItem = null;

    private static void OnMoved(object sender, MouseEventArgs e)
    {
        // The press may not have been on a row; then _draggedItem is null and moving does nothing.
        if (_draggedItem is null || e.LeftButton != MouseButtonState.Pressed) return;

        var moved = e.GetPosition(null) - _pressedAt;
        if (Math.Abs(moved.X) < DragThreshold && Math.Abs(moved.Y) < DragThreshold) return;

        try
        {
            // DoDragDrop blocks until the drag ends, so the cleanup in finally runs once the drop,
            // cancel or leave is over.
            DragDrop.DoDragDrop((ListView)sender, new DataObject(ReorderFormat, _draggedItem), DragDropEffects.Move);
        }
        finally
        {
            StopAutoScroll();
            HideIndicator();
            _draggedItem = null;
        }
    }

    private static void OnDragOver(object sender, DragEventArgs e)
    {
        if (DraggedItemOf(e) is null) return;

        UpdateAutoScroll((ListView)sender, e);

        e.Effects = DragDropEffects.Move;
        e.Handled = true;

        var (row, above) = RowUnder(e);
        if (row is null)
        {
            HideIndicator();
            return;
        }

        ShowIndicator(row, above);
    }

    private static void OnDragLeave(object sender, DragEventArgs e)
    {
        StopAutoScroll();
        HideIndicator();
    }

    private static void OnDropped(object sender, DragEventArgs e)
    {
        StopAutoScroll();
        HideIndicator();

        var list = (ListView)sender;
        // Reordering needs an IList ItemsSource to look up indices; any other source ignores the
        // drop.
        if (DraggedItemOf(e) is not { } dragged || list.ItemsSource is not System.Collections.IList items) return;

        // The source index is read before the command runs, because the move will change the
        // positions.
        var from = items.IndexOf(dragged);
        var to = InsertPosition(list, items, e);
        _draggedItem = null;

        // A negative from means the dragged item is no longer in the list, so the drop is ignored.
        if (from < 0 || to < 0) return;

        var command = GetCommand(list);
        var request = new ReorderRequest(from, to);
        // The request is checked with CanExecute again, so the command can reject a particular
        // move.
        if (command?.CanExecute(request) == true) command.Execute(request);
    }

    /// <summary>
    /// The dragged item's view model, when this drag is one of ours (it carries
    /// the private format).
    /// </summary>
    private static object? DraggedItemOf(DragEventArgs e) =>
        e.Data.GetDataPresent(ReorderFormat) ? e.Data.GetData(ReorderFormat) : null;

    /// <summary>
    /// Scrolls the list towards whichever edge the pointer is near, at a constant
    /// rate, and cancels when it leaves the bands or the list has nothing to scroll.
    /// </summary>
    private static void UpdateAutoScroll(ListView list, DragEventArgs e)
    {
        if (ScrollViewerOf(list) is not { } viewer)
        {
            StopAutoScroll();
            return;
        }

        var y = e.GetPosition(list).Y;
        // Direction is -1 within 36 units of the top, +1 within 36 of the bottom, otherwise 0; in
        // a list shorter than 72 units the top band wins where they overlap.
        var direction = y < AutoScrollEdge
            ? -1
            : y > list.ActualHeight - AutoScrollEdge ? 1 : 0;

        if (direction == 0)
        {
            StopAutoScroll();
            return;
        }

        _scrollTarget = viewer;
        _scrollDirection = direction;

        // A running timer just picks up the new target and direction, so repeated DragOver events
        // never start extra timers.
        if (_scrollTimer is not null) return;

        _scrollTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = AutoScrollInterval };
        _scrollTimer.Tick += OnAutoScrollTick;
        _scrollTimer.Start();
    }

    private static void OnAutoScrollTick(object? sender, EventArgs e)
    {
        if (_scrollTarget is null)
        {
            StopAutoScroll();
            return;
        }

        // ScrollViewer clamps the offset, so scrolling past either end is harmless.
        _scrollTarget.ScrollToVerticalOffset(_scrollTarget.VerticalOffset + _scrollDirection * AutoScrollStep);
    }

    private static void StopAutoScroll()
    {
        if (_scrollTimer is not null)
        {
            _scrollTimer.Stop();
            _scrollTimer.Tick -= OnAutoScrollTick;
        }

        _scrollTimer = null;
        _scrollTarget = null;
        _scrollDirection = 0;
    }

    private static ScrollViewer? ScrollViewerOf(DependencyObject root)
    {
        if (root is ScrollViewer viewer) return viewer;

        // Depth-first search returns the first ScrollViewer found, which in a ListView template is
        // the one that scrolls the rows.
        for (int count = VisualTreeHelper.GetChildrenCount(root), i = 0; i < count; i++)
            if (ScrollViewerOf(VisualTreeHelper.GetChild(root, i)) is { } found) return found;

        return null;
    }

    /// <summary>
    /// Where the pointer asks to insert: a row's own index when the pointer is in
    /// its upper half, one past it otherwise. Past the last row — or in an empty
    /// list — it falls back to the start or the end.
    /// </summary>
    private static int InsertPosition(ListView list, System.Collections.IList items, DragEventArgs e)
    {
        var (row, above) = RowUnder(e);

        if (row?.DataContext is { } item)
        {
            var index = items.IndexOf(item);
            // The destination is an index in the list before the move. Dropping on the lower half
            // of row 3 gives 4.
            if (index >= 0) return above ? index : index + 1;
        }

        // No row under the pointer (empty area below the rows): before the first
        // item if it is in the upper half of the list, otherwise at the end. Without
        // this an empty list could never receive its first item.
        return e.GetPosition(list).Y < list.ActualHeight / 2 ? 0 : items.Count;
    }

    /// <summary>
    /// The item container under the pointer, and whether the pointer is in its
    /// upper half.
    /// </summary>
    private static (ListViewItem? Row, bool Above) RowUnder(DragEventArgs e)
    {
        if (ItemUnder(e.OriginalSource as DependencyObject) is not { } row) return (null, false);

        return (row, e.GetPosition(row).Y < row.ActualHeight / 2);
    }

    private static void ShowIndicator(ListViewItem row, bool above)
    {
        // DragOver fires continuously; the adorner is rebuilt only when the row or half changes,
        // which avoids flicker.
        if (_indicator is not null && ReferenceEquals(_indicator.AdornedElement, row) && _indicator.IsAbove == above)
            return;

        HideIndicator();

        _indicatorLayer = AdornerLayer.GetAdornerLayer(row);
        // Without an adorner layer no marker is shown, but the drop still works.
        if (_indicatorLayer is null) return;

        _indicator = new InsertionAdorner(row, above);
        _indicatorLayer.Add(_indicator);
    }

    private static void HideIndicator()
    {
        if (_indicator is not null) _indicatorLayer?.Remove(_indicator);

        _indicator = null;
        _indicatorLayer = null;
    }

    /// <summary>
    /// The list row containing the given element, found by walking up the visual
    /// (or, for non-visuals, the logical) tree.
    /// </summary>
    private static ListViewItem? ItemUnder(DependencyObject? source)
    {
        while (source is not null and not ListViewItem)
            source = source is Visual or Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);

        return source as ListViewItem;
    }
}
