using System.Windows;
using System.Windows.Input;

namespace RenameFine.App.Behaviors;

/// <summary>
/// Exposes a command to an element that can receive dragged files.
/// </summary>
public static class FileDropTarget
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(FileDropTarget),
            new PropertyMetadata(null, OnCommandChanged));


    public static ICommand? GetCommand(DependencyObject element) =>
        (ICommand?)element.GetValue(CommandProperty);

    public static void SetCommand(DependencyObject element, ICommand? value) =>
        element.SetValue(CommandProperty, value);

    public static readonly DependencyProperty RefusalCommandProperty =
        DependencyProperty.RegisterAttached("RefusalCommand", typeof(ICommand), typeof(FileDropTarget));

    public static ICommand? GetRefusalCommand(DependencyObject element) =>
        (ICommand?)element.GetValue(RefusalCommandProperty);

    public static void SetRefusalCommand(DependencyObject element, ICommand? value) =>
        element.SetValue(RefusalCommandProperty, value);

    private static void OnCommandChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not UIElement target) return;

        target.DragOver -= OnDragOver;
        target.PreviewDragOver -= OnPreviewDragOver;
        target.PreviewDragLeave -= OnDragLeft;
        target.Drop -= OnDropped;

        if (e.NewValue is null) return;

        target.AllowDrop = true;
        target.DragOver += OnDragOver;
        target.PreviewDragOver += OnPreviewDragOver;
        target.PreviewDragLeave += OnDragLeft;
        target.Drop += OnDropped;
    }

    private static void OnDragOver(object sender, DragEventArgs e)
    {
        var paths = PathsOf(e);
        // Not a file drag: effects and handling are left to whoever else takes it.
        if (paths is null) return;

        var command = GetCommand((DependencyObject)sender);
        var allowed = command?.CanExecute(paths) ?? false;
        // Stating the verdict doubles as declining the drop: left unstated, the cursor
        // keeps showing the plain "allowed" cue while OnDropped silently ignores it,
        // and a drop cue that lies is worse than none.
        e.Effects = allowed ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Tunnelling, so the refusal is stated on every move even when a child element handles
    /// DragOver itself; null withdraws it once the drop becomes acceptable.
    /// </summary>
    private static void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        var paths = PathsOf(e);
        if (paths is null) return;

        var target = (DependencyObject)sender;
        var command = GetCommand(target);
        var accepted = command?.CanExecute(paths) ?? false;
        ReportRefusal(target, accepted ? null : paths);
    }

    /// <summary>
    /// Also raised when the pointer crosses between child elements; the next PreviewDragOver
    /// restates any refusal, so only truly leaving clears it for good.
    /// </summary>
    private static void OnDragLeft(object sender, DragEventArgs e)
    {
        if (PathsOf(e) is null) return;
        ReportRefusal((DependencyObject)sender, null);
    }

    private static void OnDropped(object sender, DragEventArgs e)
    {
        var paths = PathsOf(e);
        // An empty path list is neither handled nor passed to the command.
        if (paths is null || paths.Length == 0) return;
        e.Handled = true;

        var target = (DependencyObject)sender;
        // The drop ends the drag, so any standing complaint is withdrawn here.
        ReportRefusal(target, null);

        var command = GetCommand(target);
        if (command is { } runnable && runnable.CanExecute(paths)) runnable.Execute(paths);
    }

    /// <summary>
    /// Names what <paramref name="paths"/> was refused because of, or <c>null</c> when
    /// no complaint stands: nothing was refused, or what is gone from the target is
    /// the user's own act rather than a refusal.
    /// </summary>
    private static void ReportRefusal(DependencyObject target, string[]? paths)
    {
        // Null is passed to CanExecute and Execute to withdraw a complaint, so the refusal command
        // must accept it.
        var refusal = GetRefusalCommand(target);
        if (refusal is { } runnable && runnable.CanExecute(paths)) runnable.Execute(paths);
    }

    private static string[]? PathsOf(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop)
            ? e.Data.GetData(DataFormats.FileDrop) as string[]
            : null;
}
