using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenameFine.App.Behaviors;

/// <summary>
/// Raises a command when the user chooses from a drop-down, even when that choice
/// leaves the selection unchanged.
/// </summary>
/// <remarks>
/// A chooser regenerates its candidates whenever the set of inputs changes, and an
/// edit usually keeps the name a file picked. Some of those edits, renaming the
/// first file in the folder, say, produce exactly the name already selected: the
/// selection survives, but the pairing the user was shown does not. The choice
/// still needs to be applied, and nothing else reports one that lands where it
/// started.
/// </remarks>
public static class ComboBoxRepick
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(ComboBoxRepick),
            new PropertyMetadata(null, OnCommandChanged));

    /// <summary>What the box selected when the drop-down opened, for telling a renewed choice.</summary>
    private static readonly DependencyProperty SelectedWhenOpenedProperty =
        DependencyProperty.RegisterAttached("SelectedWhenOpened", typeof(object), typeof(ComboBoxRepick));

    public static ICommand? GetCommand(DependencyObject element) =>
        (ICommand?)element.GetValue(CommandProperty);

    public static void SetCommand(DependencyObject element, ICommand? value) =>
        element.SetValue(CommandProperty, value);

    private static void OnCommandChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not ComboBox box) return;

        // Detach first, so replacing one command with another never attaches the handlers twice; a
        // null command only detaches.
        box.PreviewMouseLeftButtonUp -= OnMouseUp;
        box.DropDownOpened -= OnDropDownOpened;
        box.DropDownClosed -= OnDropDownClosed;
        box.RemoveHandler(Keyboard.PreviewKeyDownEvent, (KeyEventHandler)OnKeyDown);

        if (e.NewValue is null) return;

        box.PreviewMouseLeftButtonUp += OnMouseUp;
        box.DropDownOpened += OnDropDownOpened;
        box.DropDownClosed += OnDropDownClosed;
        // Passing true keeps this running even after another handler has marked the key handled.
        box.AddHandler(Keyboard.PreviewKeyDownEvent, (KeyEventHandler)OnKeyDown, true);
    }

    /// <summary>
    /// Previewed so it runs before the item's own handling closes the drop-down, which the open
    /// check relies on.
    /// </summary>
    private static void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        var box = (ComboBox)sender;
        if (!box.IsDropDownOpen) return;
        if (e.OriginalSource is not DependencyObject source) return;

        var container = ItemsControl.ContainerFromElement(box, source) as ComboBoxItem;
        if (container is null) return;

        var clicked = box.ItemContainerGenerator.ItemFromContainer(container);
        // Only a pick of the item already selected is raised here; picking another item changes
        // the selection instead.
        if (clicked is not null && Equals(clicked, box.SelectedItem)) Notify(box, clicked);
    }

    private static void OnDropDownOpened(object sender, EventArgs e) =>
        ((DependencyObject)sender).SetValue(SelectedWhenOpenedProperty, ((ComboBox)sender).SelectedItem);

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        var box = (ComboBox)sender;
        // Enter on the open list closes it and commits the highlighted item, so like the mouse it
        // is read here, before the close clears the record.
        if (e.Key != Key.Enter || !box.IsDropDownOpen) return;

        var opened = box.GetValue(SelectedWhenOpenedProperty);
        // Enter counts only when both the selection and the text still match the opening, so
        // edited text is not taken as the old item.
        if (opened is null || !Equals(box.SelectedItem, opened) ||
            !string.Equals(box.Text, opened.ToString(), StringComparison.Ordinal))
            return;

        // The highlighted item has the keyboard focus; picking another one changes the selection instead.
        var container = e.OriginalSource is DependencyObject source
            ? ItemsControl.ContainerFromElement(box, source) as ComboBoxItem : null;
        if (container is null || !Equals(box.ItemContainerGenerator.ItemFromContainer(container), opened)) return;

        Notify(box, opened);
    }

    /// <summary>
    /// Cleared so a record from an earlier opening cannot make a later Enter count.
    /// </summary>
    private static void OnDropDownClosed(object sender, EventArgs e) =>
        ((DependencyObject)sender).ClearValue(SelectedWhenOpenedProperty);

    private static void Notify(ComboBox comboBox, object item)
    {
        var command = GetCommand(comboBox);
        if (command is not null && command.CanExecute(item)) command.Execute(item);
    }
}
