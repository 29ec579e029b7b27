/*
 * Main window whose code-behind only bridges the list control and the window to the view model,
 * which is created with the window and set as DataContext. It copies the list's selection into the
 * view model and reselects a row after removals. It sizes the two name columns and the thumbnail
 * column from view-model properties. The window's placement is applied in OnSourceInitialized,
 * before the window is shown, and read from RestoreBounds in OnClosing. The view model is disposed
 * only after the window has closed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenameFine.App.Services;
using RenameFine.App.ViewModels;

namespace RenameFine.App;

/// <summary>
/// メインのウィンドウです。操作はすべて <see cref="MainViewModel"/> が持ち、
/// ここでは一覧の選択と列の幅、ウィンドウの位置だけを受け持ちます。
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;

        // The view model reports the index to select after removing rows; the handler selects and
        // shows that row.
        _viewModel.RowsRemoved += OnRowsRemoved;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // 一覧にいる時だけ。文字を打っている欄の Delete で行が消えないようにする。
        RowList.InputBindings.Add(new KeyBinding(_viewModel.RemoveRowsCommand, AppConstants.Keys.RemoveRows, ModifierKeys.None));
        // Name widths are recomputed whenever the list resizes, and also when FixedColumnsWidth
        // changes.
        RowList.SizeChanged += (_, _) => UpdateNameColumns();
        // Applied once here so the thumbnail column has the right width before any property change
        // arrives.
        UpdateThumbnailColumn();
    }

    /// <summary>ハンドルができたら、前回の位置と大きさに戻す。</summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // Only a placement the view model actually holds is applied; otherwise the window keeps
        // its default size and position.
        if (_viewModel.WindowPlacement is { } placement)
        {
            Left = placement.Left;
            Top = placement.Top;
            Width = placement.Width;
            Height = placement.Height;
            if (placement.IsMaximized)
            {
                WindowState = WindowState.Maximized;
            }
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        // 最大化していても、元の大きさを覚える。
        var bounds = RestoreBounds;
        // RestoreBounds can be empty, and then no placement is saved.
        if (!bounds.IsEmpty)
        {
            _viewModel.SaveWindowPlacement(new WindowPlacement(
                bounds.Left, bounds.Top, bounds.Width, bounds.Height, WindowState == WindowState.Maximized));
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _viewModel.Dispose();
    }

    private void OnRowSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The collection expression copies the current selection into a new list, so the view
        // model receives a snapshot rather than the live SelectedItems collection.
        _viewModel.SelectedRows = [.. RowList.SelectedItems.Cast<RenameRowViewModel>()];
    }

    private void OnRowsRemoved(int index)
    {
        RowList.SelectedIndex = index;
        // ScrollIntoView keeps the newly selected row visible after the list has shrunk.
        RowList.ScrollIntoView(RowList.SelectedItem);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.FixedColumnsWidth):
                UpdateNameColumns();
                break;
            case nameof(MainViewModel.ShowThumbnails) or nameof(MainViewModel.ThumbnailColumnWidth):
                UpdateThumbnailColumn();
                break;
        }
    }

    /// <summary>固定の列を除いた幅を、2 つの名前の列で分ける。</summary>
    private void UpdateNameColumns()
    {
        // Each name column gets half of the width that the fixed columns leave, but never less
        // than MinNameWidth. For example, a 1000-wide list with 400 of fixed columns gives 300 to
        // each.
        var width = Math.Max(AppConstants.Columns.MinNameWidth, (RowList.ActualWidth - _viewModel.FixedColumnsWidth) / 2);
        SourceNameColumn.Width = width;
        NewNameColumn.Width = width;
    }

    /// <summary>サムネイルを出さない時は、列の幅を 0 にして隠す。</summary>
    private void UpdateThumbnailColumn()
    {
        ThumbnailColumn.Width = _viewModel.ShowThumbnails ? _viewModel.ThumbnailColumnWidth : 0;
    }
}
