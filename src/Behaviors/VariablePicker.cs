using System.Windows;
using System.Windows.Controls;

namespace RenameFine.App.Behaviors;

/// <summary>
/// Inserts the variable picked in a ComboBox into a target TextBox: at the caret
/// once the box has been visited, otherwise at the end of its text.
/// </summary>
public static class VariablePicker
{
    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.RegisterAttached(
            "Target", typeof(TextBox), typeof(VariablePicker),
            new PropertyMetadata(null, OnTargetChanged));

    /// <summary>
    /// Private per-TextBox flag that decides whether the caret or the end of the text is the
    /// insertion point.
    /// </summary>
    private static readonly DependencyProperty TouchedProperty =
        DependencyProperty.RegisterAttached("Touched", typeof(bool), typeof(VariablePicker),
            new PropertyMetadata(false));

    public static TextBox? GetTarget(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (TextBox?)element.GetValue(TargetProperty);
    }

    public static void SetTarget(DependencyObject element, TextBox? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(TargetProperty, value);
    }

    private static void OnTargetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not ComboBox combo) return;

        // Handlers are detached from the old box before attaching to the new one, so a retargeted
        // picker never inserts twice.
        combo.SelectionChanged -= OnSelectionChanged;
        if (e.OldValue is TextBox oldTarget)
        {
            oldTarget.GotKeyboardFocus -= OnTargetFocused;
            oldTarget.DataContextChanged -= OnTargetStepChanged;
        }

        if (e.NewValue is TextBox newTarget)
        {
            newTarget.GotKeyboardFocus += OnTargetFocused;
            newTarget.DataContextChanged += OnTargetStepChanged;
            combo.SelectionChanged += OnSelectionChanged;
        }
    }

    /// <summary>
    /// The box was visited, so its caret is a position the user chose.
    /// </summary>
    private static void OnTargetFocused(object sender, RoutedEventArgs e) =>
        ((DependencyObject)sender).SetValue(TouchedProperty, true);

    /// <summary>
    /// The box now shows a different step; until it is visited again, insertions
    /// go to the end of its text.
    /// </summary>
    private static void OnTargetStepChanged(object sender, DependencyPropertyChangedEventArgs _) =>
        ((DependencyObject)sender).SetValue(TouchedProperty, false);

    private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Empty or non-string selections, including the reset to -1 below, change nothing.
        if (sender is not ComboBox combo || GetTarget(combo) is not { } target ||
            combo.SelectedValue is not string { Length: > 0 } token)
            return;

        var touched = (bool)target.GetValue(TouchedProperty);

        // An untouched box may have a stale caret at 0, so the text is appended. For "a_b" that
        // means start 3 and length 0.
        int start = touched ? target.SelectionStart : target.Text.Length;
        int length = touched ? target.SelectionLength : 0;

        // When touched, the selected text is replaced by the token.
        target.Text = target.Text.Remove(start, length).Insert(start, token);
        // The caret is placed just after the token, so picking again chains variables in order.
        target.CaretIndex = start + token.Length;
        // Focus marks the box as touched, so the next pick inserts at the new caret.
        target.Focus();
        // Clearing the selection lets the same variable be picked again; that change then returns
        // early above.
        combo.SelectedIndex = -1;
    }
}
