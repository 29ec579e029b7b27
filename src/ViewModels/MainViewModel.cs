/*
 * Holds the main window's state and drives loading, step editing, live preview, renaming, undo and
 * redo. Items are read from a LoadSource into two lists, one for files and one for folders.
 * TargetKind picks which list the engine plans on, and the plan is synced into Rows by
 * UpdatePreview. Execution, undo and redo run in the background through RenameExecutor while
 * IsBusy is set. Their journals move between two stacks, and FollowMoves carries the lists and the
 * source to the moved paths. A nesting counter from SuspendPreview holds back preview rebuilds
 * during multi-step changes. A cancellable background pass can read photo taken times before the
 * lists are sorted.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenameFine.App.Services;
using RenameFine.Core.Engine;
using RenameFine.Core.Model;
using RenameFine.Core.Naming;
using RenameFine.Core.Steps;

namespace RenameFine.App.ViewModels;

/// <summary>
/// 画面全体の状態と操作を持つ ViewModel。
/// ドラッグ＆ドロップ・編集・プレビュー・実行・元に戻す・やり直すを、
/// 実行系と同じ回路に通して組み立てる。
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly RenameEngine _engine = new();
    private readonly RenameExecutor _executor = new();
    private readonly PresetStore _presetStore = new();
    private readonly FolderMemoryStore _folderMemory = new();
    private readonly SettingsStore _settingsStore = new();
    /// <summary>
    /// Replaced as a whole through `with` or ApplySettingsAsync and saved after each change; the
    /// constructor loads it first because the thumbnail size comes from it.
    /// </summary>
    private RenameSettings _settings;
    private ThumbnailLoader _thumbnails;

    private readonly List<RenameItem> _files = [];
    private readonly List<RenameItem> _directories = [];
    private readonly Stack<ExecutionHistory> _undoStack = [];
    private readonly Stack<ExecutionHistory> _redoStack = [];
    /// <summary>
    /// Read through the Source property so that the clear-list command's enabled state is refreshed
    /// on each assignment.
    /// </summary>
    private LoadSource? _source;
    /// <summary>
    /// Non-null only while a taken-time read is running; the instance also identifies which run is
    /// current, so a stale run can tell it was replaced.
    /// </summary>
    private CancellationTokenSource? _takenTimeReading;
    private int _takenTimesRead;
    private int _takenTimesToRead;
    /// <summary>
    /// The exact reading-progress text last shown, used to tell whether StatusMessage still shows
    /// progress or has been overwritten by another message.
    /// </summary>
    private string? _shownReadingStatus;
    /// <summary>
    /// Cache for DropRefusalOf: the last dragged path array and the refusal computed for it.
    /// </summary>
    private string[]? _checkedDropPaths;
    private string? _checkedDropRefusal;
    /// <summary>
    /// Count of open SuspendPreview scopes; UpdatePreview does nothing while it is above zero, so
    /// nested scopes work.
    /// </summary>
    private int _previewSuspensions;

    /// <summary>
    /// Subscribes to both collections before any step or row exists, so every later addition passes
    /// through OnStepsChanged and OnRowsChanged.
    /// </summary>
    public MainViewModel()
    {
        _settings = _settingsStore.Load();
        _thumbnails = new(_settings.ThumbnailPixelSize);
        Steps.CollectionChanged += OnStepsChanged;
        Rows.CollectionChanged += OnRowsChanged;
        RefreshPresetNames();
    }

    public void Dispose()
    {
        // Cancels any taken-time read before the thumbnail loader is disposed.
        StopReadingTakenTimes();
        _thumbnails.Dispose();
    }

    /// <summary>
    /// 予期しない失敗を画面に知らせる。
    /// </summary>
    public void ReportUnexpectedError(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Only the exception message reaches the status line; the caller does any logging.
        StatusMessage = $"問題が起きたので中断しました: {exception.Message}";
    }

    public ObservableCollection<RenameRowViewModel> Rows { get; } = [];

    public bool IsListEmpty => Rows.Count == 0;

    public ObservableCollection<StepViewModel> Steps { get; } = [];

    public ObservableCollection<string> PresetNames { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveStepCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveStepUpCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveStepDownCommand))]
    public partial StepViewModel? SelectedStep { get; set; }

    /// <summary>一覧で選ばれている行（列から外す対象）。コードビハインドが選択のたびに知らせる。</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveRowsCommand))]
    public partial IReadOnlyList<RenameRowViewModel> SelectedRows { get; set; } = [];

    /// <summary>
    /// Kept in step with the plan by UpdatePreview, and forced to false by ShowResult so a finished
    /// plan can't be run twice.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExecuteCommand))]
    public partial bool CanExecutePlan { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    public partial bool IsBusy { get; set; }

    public bool IsIdle => !IsBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UndoCommand))]
    public partial bool CanUndo { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RedoCommand))]
    public partial bool CanRedo { get; set; }

    /// <summary>実行の成否を見せている間は true。並べ替えと行の削除はこの間止める。</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReorderRowsCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveRowsCommand))]
    public partial bool ShowingExecutionResult { get; set; }

    [ObservableProperty]
    public partial string FolderPath { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShownStatus))]
    public partial string StatusMessage { get; set; } =
        "フォルダを開くか、ファイルやフォルダをドラッグ＆ドロップしてください。";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShownStatus))]
    public partial string? DropRefusal { get; set; }

    /// <summary>
    /// A drop refusal, while set, hides the normal status; setting DropRefusal back to null shows
    /// StatusMessage again.
    /// </summary>
    public string ShownStatus => DropRefusal ?? StatusMessage;

    [ObservableProperty]
    public partial StepKind NewStepKind { get; set; }

    /// <summary>
    /// 名前を変える対象。<see cref="RenameTargetKind.Directories"/> なら
    /// ファイルは一覧にも出さない。
    /// </summary>
    [ObservableProperty]
    public partial RenameTargetKind TargetKind { get; set; } = RenameTargetKind.Files;

    /// <summary>一覧に並んでいる順。列のヘッダーを押したり、下の欄で選んだりして変える。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortColumnHeader))]
    [NotifyPropertyChangedFor(nameof(CanSortDescending))]
    public partial RowSortKey SortKey { get; set; }

    [ObservableProperty]
    public partial bool SortDescending { get; set; }

    [ObservableProperty]
    public partial string? SelectedPresetName { get; set; }

    /// <summary>
    /// Changing the target swaps which list the plan is built from, so the preview is rebuilt.
    /// </summary>
    partial void OnTargetKindChanged(RenameTargetKind value) => UpdatePreview();

    partial void OnSortKeyChanged(RowSortKey value) => ApplySort();

    partial void OnSortDescendingChanged(bool value) => ApplySort();

    /// <summary>
    /// The generated setter raises this only when the value really changes, so picking the same
    /// name again does not reload; ReloadPreset covers that case.
    /// </summary>
    partial void OnSelectedPresetNameChanged(string? value)
    {
        if (value is not null)
        {
            LoadPreset(value);
        }
    }

    public IReadOnlyList<EnumOption<StepKind>> StepKindOptions => StepFactory.Kinds;

    public IReadOnlyList<EnumOption<RowSortKey>> SortKeyOptions => ChoiceOptions.SortKeys;

    /// <summary>手で並び替えているときは、降順かどうか決める相手がいない。</summary>
    public bool CanSortDescending => SortKey != RowSortKey.Manual;

    // ---- ウィンドウの位置と大きさ ----

    public WindowPlacement? WindowPlacement => _settings.Window;

    public void SaveWindowPlacement(WindowPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);

        _settings = _settings with { Window = placement };
        SaveSettings();
    }

    /// <summary>サムネイルの枠の一辺。</summary>
    public double ThumbnailFrameSize => _settings.ThumbnailPixelSize;

    /// <summary>枠の一辺に余白の 12 を足したもの。</summary>
    public double ThumbnailColumnWidth => _settings.ThumbnailPixelSize + AppConstants.Columns.ThumbnailPadding;

    public bool ShowThumbnails => _settings.ShowThumbnails;

    private ThumbnailLoader? RowThumbnails => ShowThumbnails ? _thumbnails : null;

    public static double SortColumnWidth => AppConstants.Columns.SortWidth;

    public static double StatusColumnWidth => AppConstants.Columns.StatusWidth;

    /// <summary>
    /// A thumbnail size of 64 gives 76 + 124 + 104 + 28 = 332. Without thumbnails the width is
    /// 256.
    /// </summary>
    public double FixedColumnsWidth =>
        (ShowThumbnails ? ThumbnailColumnWidth : 0) + SortColumnWidth + StatusColumnWidth + AppConstants.Columns.ScrollBarAllowance;

    public string SortColumnHeader =>
        ChoiceOptions.LabelOf(ChoiceOptions.SortKeys, DisplayedSortKey);

    /// <summary>欄に出す値の種類。撮影日時をまだ読んでいる間は更新日時を出す。</summary>
    private RowSortKey DisplayedSortKey =>
        SortKey == RowSortKey.Taken && _takenTimeReading is not null ? RowSortKey.LastWrite :
        SortKey is RowSortKey.Taken or RowSortKey.Creation or RowSortKey.Size or RowSortKey.Extension ? SortKey :
        RowSortKey.LastWrite;
    /// <summary>プリセット一覧で選んだ項目を読み込む。</summary>
    [RelayCommand]
    private void ReloadPreset(string? name)
    {
        if (name is not null)
        {
            LoadPreset(name);
        }
    }

    private void LoadPreset(string name)
    {
        // Reads every preset from the store and takes the first whose name matches, ignoring case;
        // an unknown name changes nothing.
        var preset = _presetStore.LoadAll()
            .FirstOrDefault(preset => string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase));
        if (preset is null)
        {
            return;
        }

        ReplaceSteps(preset.Steps);
        // Copies the stored spelling of the name into the name box, so saving or deleting next
        // acts on this preset.
        PresetName = preset.Name;
        StatusMessage = $"プリセット「{preset.Name}」を読み込みました。";
    }

    /// <summary>下の欄で選んだ項目。同じ項目を選び直したときは、メニューの印を付け直す。</summary>
    [RelayCommand]
    private void SelectSortKey(RowSortKey key)
    {
        // Setting SortKey to its current value would raise nothing, so the property change is
        // raised by hand to let bound menu checks re-read the value.
        if (SortKey == key)
        {
            RefreshMenuChecks(nameof(SortKey));
            return;
        }

        SortKey = key;
    }

    [RelayCommand]
    private void SelectTargetKind(RenameTargetKind kind)
    {
        if (TargetKind == kind)
        {
            RefreshMenuChecks(nameof(TargetKind));
            return;
        }

        TargetKind = kind;
    }

    private void RefreshMenuChecks(string propertyName)
    {
        OnPropertyChanged(propertyName);
    }

    public async Task LoadPathsAsync(IReadOnlyList<string> paths)
    {
        // A non-null refusal is shown in place of loading; null means the paths may be opened.
        var refusal = LoadSource.RefusalOf(paths);
        if (refusal is not null)
        {
            StatusMessage = refusal;
            return;
        }

        await OpenAsync(LoadSource.FromPaths(paths));
    }

    /// <summary>
    /// 落とせるものが入っていなければ受け取らない。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLoadDroppedPaths))]
    private async Task LoadDroppedPathsAsync(string[]? paths)
    {
        if (paths is { Length: > 0 })
        {
            await LoadPathsAsync(paths);
        }
    }

    private bool CanLoadDroppedPaths(string[]? paths)
    {
        // Evaluated again each time the command is queried; DropRefusalOf keeps repeated queries
        // for the same paths cheap.
        return paths is { Length: > 0 } && DropRefusalOf(paths) is null;
    }

    [RelayCommand]
    private void ShowDropRefusal(string[]? paths)
    {
        DropRefusal = paths is null ? null : DropRefusalOf(paths);
    }

    /// <summary>同じ項目なら前の答えを使い回す。ドラッグ中はマウスが動くたびに呼ばれる。</summary>
    private string? DropRefusalOf(string[] paths)
    {
        // The busy check comes before the cache, so a cached null can't allow a drop during a load
        // or rename.
        if (IsBusy)
        {
            return "読み込みや名前の変更が終わるまでお待ちください。";
        }

        // Items are compared in order, by ordinal; only a different set of paths reruns
        // LoadSource.RefusalOf. The array reference itself is kept for the next comparison.
        if (_checkedDropPaths is null || !_checkedDropPaths.SequenceEqual(paths, StringComparer.Ordinal))
        {
            _checkedDropPaths = paths;
            _checkedDropRefusal = LoadSource.RefusalOf(paths);
        }

        return _checkedDropRefusal;
    }

    [RelayCommand(CanExecute = nameof(CanClearList))]
    private void ClearList()
    {
        // The taken-time read is stopped first, so it can't re-sort or refresh the preview after
        // the lists are emptied.
        StopReadingTakenTimes();
        _files.Clear();
        _directories.Clear();
        Source = null;
        FolderPath = string.Empty;
        UpdatePreview();
    }

    private bool CanClearList()
    {
        // Stays true after a load that produced no rows, so an empty folder can still be cleared.
        return Rows.Count > 0 || _source is not null;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveRows))]
    private void RemoveRows()
    {
        // Items are matched by reference, so only the selected objects are removed, never other
        // items that compare equal.
        var removed = new HashSet<RenameItem>(
            SelectedRows.Select(row => row.Entry.Item),
            ReferenceEqualityComparer.Instance);
        // Found before removing, so the row at the same position can be selected afterwards.
        var firstIndex = Targets.FindIndex(removed.Contains);
        if (firstIndex < 0)
        {
            return;
        }

        // Targets returns the live list, so this removes from _files or _directories directly.
        Targets.RemoveAll(removed.Contains);

        if (_files.Count == 0 && _directories.Count == 0)
        {
            ClearList();
            return;
        }

        // The source becomes exactly the remaining paths of both kinds, so a later reload does not
        // bring the removed items back.
        Source = new PathsSource([.. _files.Concat(_directories).Select(item => item.SourcePath)]);

        UpdatePreview();

        if (Rows.Count > 0)
        {
            // Example: with five rows, removing rows 3 and 4 leaves three rows, and Math.Min(3, 2)
            // asks the view to select row 2.
            RowsRemoved?.Invoke(Math.Min(firstIndex, Rows.Count - 1));
        }
    }

    /// <summary>捨てたあと同じ位置の行を選ぶのは前面が受け持つ（モデルは行を扱わない）。</summary>
    public event Action<int>? RowsRemoved;

    private bool CanRemoveRows() => SelectedRows.Count > 0 && !ShowingExecutionResult;

    [RelayCommand]
    private void OpenReadMe()
    {
        // TryOpen returns a reason on failure and null on success; only a failure changes the
        // status.
        var reason = WebPage.TryOpen("https://software.example/RenameFine_ReadMe.html");
        if (reason is not null)
        {
            StatusMessage = $"ReadMe を開けませんでした: {reason}";
        }
    }

    [RelayCommand]
    private void OpenAbout()
    {
        new AboutWindow { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        var viewModel = new SettingsViewModel(_settings);
        var window = new SettingsWindow
        {
            DataContext = viewModel,
            Owner = System.Windows.Application.Current?.MainWindow,
        };

        // Any result other than true, including closing the window, leaves the settings untouched.
        if (window.ShowDialog() != true)
        {
            return;
        }

        await ApplySettingsAsync(viewModel.ToSettings());
    }

    /// <summary>
    /// 絵を出す広さが変わったら入れ物ごと作り直す。
    /// </summary>
    private async Task ApplySettingsAsync(RenameSettings settings)
    {
        // Both differences are taken before _settings is replaced, because the comparison needs
        // the old values.
        var thumbnailSizeChanged = settings.ThumbnailPixelSize != _settings.ThumbnailPixelSize;
        var thumbnailsChanged = settings.ShowThumbnails != _settings.ShowThumbnails;

        _settings = settings;
        SaveSettings();

        if (thumbnailSizeChanged)
        {
            // The old loader is disposed before the new one takes its place, and rows made later
            // get the new one through RowThumbnails.
            _thumbnails.Dispose();
            _thumbnails = new ThumbnailLoader(settings.ThumbnailPixelSize);
            OnPropertyChanged(nameof(ThumbnailFrameSize));
            OnPropertyChanged(nameof(ThumbnailColumnWidth));
        }

        if (thumbnailsChanged)
        {
            OnPropertyChanged(nameof(ShowThumbnails));
        }

        if (thumbnailSizeChanged || thumbnailsChanged)
        {
            // Clearing the rows makes the counts differ in SyncRows, which then builds new rows
            // that use the new loader and the new visibility instead of reusing the old ones.
            Rows.Clear();
            OnPropertyChanged(nameof(FixedColumnsWidth));
        }

        // Reloads even when only the item limit or other settings changed, so MaxItems takes
        // effect at once.
        await WhileBusyAsync(ReloadAsync);
    }

    private void SaveSettings()
    {
        try
        {
            // Only file-system failures are caught and logged; any other exception still reaches
            // the caller.
            _settingsStore.Save(_settings);
        }
        catch (Exception exception) when (FileSystemFailure.Is(exception))
        {
            // 置き場がなくても、実行は止めない。
            ErrorLog.Write(exception);
        }
    }

    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() == true)
        {
            await OpenAsync(new FolderSource(dialog.FolderName));
        }
    }

    private Task OpenAsync(LoadSource source)
    {
        // A new source asks for remembered steps, unlike ReloadAsync, which keeps the current
        // steps.
        return WhileBusyAsync(async () =>
        {
            StopReadingTakenTimes();
            StatusMessage = "読み込んでいます…";
            await LoadAsync(source, restoreRememberedSteps: true);
        });
    }

    /// <summary>
    /// 重い処理を流す前に <see cref="IsBusy"/> を倒しておく人を一つにする。
    /// 倒し忘れると、ボタンがずっと薄くなったままになる
    /// </summary>
    private async Task WhileBusyAsync(Func<Task> work)
    {
        // IsBusy also makes DropRefusalOf refuse drops while the work runs.
        IsBusy = true;
        try
        {
            await work();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecutePlan))]
    private async Task ExecuteAsync()
    {
        // The plan is built again from the current lists and steps rather than taken from the
        // rows, so it matches what the executor gets.
        var plan = BuildPlan();
        if (!plan.CanExecute)
        {
            return;
        }

        await WhileBusyAsync(async () =>
        {
            // Taken before DisableAllSteps clears the checks, so undo can restore them.
            var checks = StepChecks();
            var result = await RenameInBackgroundAsync(
                progress => _executor.Execute(plan, progress),
                "名前を変えています… {0:N0} / {1:N0} 件");

            // A run that moved nothing leaves both stacks alone; any real run empties the redo
            // stack, because its entries no longer follow from the current names.
            if (!result.Journal.IsEmpty)
            {
                _undoStack.Push(new ExecutionHistory(result.Journal, checks));
                _redoStack.Clear();
                RefreshHistoryState();
            }

            // Runs before any re-read, so cached thumbnails and taken times of the moved paths are
            // dropped and the lists already point at the new names.
            FollowMoves(result.Journal, reversed: false);
            // Runs on both success and partial failure, so a partially run plan can't be started
            // again by accident.
            DisableAllSteps();

            if (!result.IsComplete)
            {
                await ShowFailureAsync(result, result.Journal.MovedCount, "{0} 件を変更したところで止まりました。{1}");
            }
            else
            {
                // Refreshes the item lists without rebuilding the rows, so ShowResult can show
                // this run's outcome instead of a fresh preview.
                await ReadSourceAsync();
                ShowResult(plan.Entries);
                StatusMessage = $"{result.Journal.MovedCount} 件を変更しました。続けるにはステップのチェックを入れ直してください。";
            }

            // 外す前のチェックを覚えておく。外したまま覚えると、開き直したとき全部外れている。
            RememberSteps([.. checks.Select(check => check.IsEnabled)]);
        });
    }

    /// <summary>
    /// 名前の変更を裏で流し、その間はプレビューの更新を止める。
    /// </summary>
    private async Task<RenameExecutionResult> RenameInBackgroundAsync(
        Func<IProgress<RenameProgress>, RenameExecutionResult> rename, string progressFormat)
    {
        // 実行が終わったあとでも、受け取り役が届けようとしている値が残っていて
        // 「無事終わりました」の上に「◯◯ 件を変更しました。」を重ねて出すことがあった。
        var finished = false;
        var progress = new Progress<RenameProgress>(report =>
        {
            if (!finished)
            {
                StatusMessage = string.Format(progressFormat, report.Done, report.Total);
            }
        });

        using var suspension = SuspendPreview();
        var result = await Task.Run(() => rename(progress));
        // Set on the caller's context once the work returns; report callbacks queued earlier that
        // are still pending then see it and are dropped. The suspension ends when the method
        // returns, after this line.
        finished = true;
        return result;
    }

    private void ShowResult(IReadOnlyList<RenamePlanEntry> entries)
    {
        Rows.Clear();
        foreach (var entry in entries)
        {
            // The third argument passes the new path, so the row can show where the item ended up.
            Rows.Add(new(entry, RowThumbnails, entry.NewPath)
            {
                IsApplied = entry.Status == RenameItemStatus.Success,
                SortValue = FormatSortValue(entry.Item),
            });
        }

        OnPropertyChanged(nameof(SortColumnHeader));
        CanExecutePlan = false;
        // Stays true until the next UpdatePreview, because SyncRows resets it; until then
        // reordering and row removal are disabled.
        ShowingExecutionResult = true;
    }

    /// <summary>
    /// 読み直してから、止まったところを案内する。
    /// </summary>
    private async Task ShowFailureAsync(
        RenameExecutionResult result, int movedCount, string messageFormat)
    {
        await ReloadAsync();
        // Example: with three moved and the error "X", the format gives "3 件を…止まりました。X"; with none
        // moved only the error is shown, or an empty line if there is none.
        StatusMessage = movedCount == 0
            ? result.Error ?? string.Empty
            : string.Format(messageFormat, movedCount, result.Error);
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoAsync()
    {
        if (_undoStack.Count == 0)
        {
            return;
        }

        // Popped inside the busy scope; MoveHistory pushes whatever part was not undone back onto
        // the undo stack.
        await WhileBusyAsync(async () =>
        {
            var history = _undoStack.Pop();

            var result = await RenameInBackgroundAsync(
                progress => _executor.Undo(history.Journal, progress),
                "元に戻しています… {0:N0} / {1:N0} 件");

            // The journal is split at the applied count. Example: a ten-move journal that stops
            // after four leaves four moves for redo and six still waiting to be undone.
            var (done, pending) = history.Journal.Split(result.AppliedCount, reversed: true);
            MoveHistory(history, done, pending, _undoStack, _redoStack);
            RefreshHistoryState();
            FollowMoves(done, reversed: true);
            if (!result.IsComplete)
            {
                await ShowFailureAsync(result, done.MovedCount, "{0} 件を元に戻したところで止まりました。{1}");
            }
            else
            {
                // Checks are restored only on full success, and only for steps still in the list,
                // so the steps that made the undone rename can run again.
                RestoreSteps(history.StepChecks);

                // 実際にある名前で読み直す。
                await ReloadAsync();
                StatusMessage = $"{done.MovedCount} 件を元に戻しました。";
            }
        });
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private async Task RedoAsync()
    {
        if (_redoStack.Count == 0)
        {
            return;
        }

        await WhileBusyAsync(async () =>
        {
            var history = _redoStack.Pop();

            // Mirrors UndoAsync, with the roles of the stacks swapped and steps disabled
            // afterwards, as after ExecuteAsync.
            var result = await RenameInBackgroundAsync(
                progress => _executor.Redo(history.Journal, progress),
                "やり直しています… {0:N0} / {1:N0} 件");

            var (done, pending) = history.Journal.Split(result.AppliedCount, reversed: false);
            MoveHistory(history, done, pending, _redoStack, _undoStack);
            RefreshHistoryState();
            FollowMoves(done, reversed: false);
            DisableAllSteps();

            if (!result.IsComplete)
            {
                await ShowFailureAsync(result, done.MovedCount, "{0} 件を変更したところで止まりました。{1}");
            }
            else
            {
                await ReadSourceAsync();
                // Rows are built from the journal rather than from a plan, because the steps are
                // now unchecked and a new plan would show no changes.
                ShowResult(RedoneEntries(history.Journal));
                StatusMessage = $"{done.MovedCount} 件をやり直しました。";
            }
        });
    }

    /// <summary>
    /// 名前の変更で動いた先へ、一覧と読み込み元を付いて行かせる。
    /// </summary>
    private void FollowMoves(RenameJournal journal, bool reversed)
    {
        // A map from old path to new path; with reversed set, the journal's moves are taken in the
        // undo direction.
        var moves = journal.Moves(reversed);

        // 動いた先の名前に前のサムネイルや撮影日時が残らないよう忘れさせる。
        var followed = new MovedPaths(moves);
        _thumbnails.Forget(followed);
        PhotoDate.Forget(followed);
        foreach (var row in Rows)
        {
            row.ForgetThumbnail(followed);
        }

        // The non-short-circuit `|` lets both lists update even when the first one already moved
        // something; `&&` then requires a source to relocate.
        if (MovePaths(_files, moves) | MovePaths(_directories, moves) && _source is not null)
        {
            // Keeps the source pointing at the same items under their new names, so a reload finds
            // them.
            Source = _source.Relocated(moves);
        }
        else if (moves.Count > 0)
        {
            // 一覧にない項目が動いたときは、動いた先を読み込み元にする。
            // Reached when neither list held a moved item. The moved-to paths become the source so
            // a reload finds them.
            Source = new PathsSource([.. moves.Values]);

            using (SuspendPreview())
            {
                // The first journal entry decides the kind. The suspension keeps the TargetKind
                // hook from rebuilding the preview halfway through, before the caller reloads.
                TargetKind = journal.Entries[0].IsDirectory
                    ? RenameTargetKind.Directories
                    : RenameTargetKind.Files;
            }
        }
    }

    /// <summary>
    /// Replaces matching items in place through WithPath and keeps their order; returns whether any
    /// item matched.
    /// </summary>
    private static bool MovePaths(List<RenameItem> items, IReadOnlyDictionary<string, string> moves)
    {
        var moved = false;
        for (var index = 0; index < items.Count; index++)
        {
            if (moves.TryGetValue(items[index].SourcePath, out var newPath))
            {
                items[index] = items[index].WithPath(newPath);
                moved = true;
            }
        }

        return moved;
    }

    /// <summary>
    /// One stack entry: the journal of moves to undo or redo, plus the step checks captured before
    /// the run.
    /// </summary>
    private sealed record ExecutionHistory(RenameJournal Journal, IReadOnlyList<StepCheck> StepChecks);

    /// <summary>
    /// Holds the step object itself, so a restore applies only to steps still in the list.
    /// </summary>
    private sealed record StepCheck(StepViewModel Step, bool IsEnabled);

    private IReadOnlyList<StepCheck> StepChecks()
    {
        return [.. Steps.Select(step => new StepCheck(step, step.IsEnabled))];
    }

    private void RestoreSteps(IReadOnlyList<StepCheck> checks)
    {
        using (SuspendPreview())
        {
            foreach (var check in checks)
            {
                // Steps removed since the run are skipped.
                if (Steps.Contains(check.Step))
                {
                    check.Step.IsEnabled = check.IsEnabled;
                }
            }
        }
    }

    /// <summary>
    /// やり直しで動いた項目は成功、動かなかった項目は飛ばしたものとして並べる。
    /// </summary>
    private List<RenamePlanEntry> RedoneEntries(RenameJournal journal)
    {
        // Trace maps each source path to its final path; an item counts as moved only when a
        // mapping exists and the path differs, compared by ordinal.
        var traced = journal.Trace();
        var entries = new List<RenamePlanEntry>();
        foreach (var item in Targets)
        {
            var moved = traced.TryGetValue(item.SourcePath, out var newPath)
                && !string.Equals(newPath, item.SourcePath, StringComparison.Ordinal);
            // Built over the current target list, so items the journal never touched appear as
            // skipped; no error text is attached.
            entries.Add(new(
                moved ? item.WithPath(newPath!) : item,
                item.SourceName,
                item.SourcePath,
                moved ? RenameItemStatus.Success : RenameItemStatus.Skipped,
                null));
        }

        return entries;
    }

    /// <summary>済んだ分は逆のスタックへ入れ、残った分は元のスタックに戻す。</summary>
    private static void MoveHistory(ExecutionHistory history, RenameJournal done, RenameJournal pending,
        Stack<ExecutionHistory> source, Stack<ExecutionHistory> destination)
    {
        // An empty part is never pushed, so neither stack holds an entry with nothing to do.
        if (!pending.IsEmpty)
        {
            source.Push(history with { Journal = pending });
        }

        if (!done.IsEmpty)
        {
            destination.Push(history with { Journal = done });
        }
    }

    [RelayCommand(CanExecute = nameof(CanReorderRows))]
    private void ReorderRows(ReorderRequest request)
    {
        var targets = Targets;
        // ToIndex is an insertion slot in the list before removal, so Count itself is allowed and
        // means the end.
        if (request.FromIndex < 0 || request.FromIndex >= targets.Count
            || request.ToIndex < 0 || request.ToIndex > targets.Count)
        {
            return;
        }

        // Removal shifts later slots down by one. Example: from 1 to 4 in five items inserts at 3,
        // while from 3 to 3 or from 3 to 4 both give 3, which means no move.
        var toIndex = request.FromIndex < request.ToIndex ? request.ToIndex - 1 : request.ToIndex;
        if (toIndex == request.FromIndex)
        {
            return;
        }

        var item = targets[request.FromIndex];
        targets.RemoveAt(request.FromIndex);
        targets.Insert(toIndex, item);

        // Switching to manual order still runs the sort hook if the key changed, but its preview
        // refresh is held back, so only the single UpdatePreview below runs.
        using (SuspendPreview())
        {
            SortKey = RowSortKey.Manual;
        }

        UpdatePreview();
    }

    private bool CanReorderRows => !ShowingExecutionResult;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SavePresetCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeletePresetCommand))]
    public partial string PresetName { get; set; } = string.Empty;

    [RelayCommand(CanExecute = nameof(HasPresetName))]
    private void SavePreset()
    {
        var name = PresetName;
        // Save and delete both check the name with the store's rule before touching storage.
        var problem = PresetStore.ValidateName(name);
        if (problem is not null)
        {
            StatusMessage = $"プリセットの名前が使えません: {problem}";
            return;
        }

        try
        {
            _presetStore.Save(new(name, [.. Steps.Select(step => step.Step)]));
        }
        catch (Exception exception) when (FileSystemFailure.Is(exception))
        {
            // The list is re-read even on failure, because a partial write may have changed what
            // the store holds.
            RefreshPresetNames();

            StatusMessage = $"プリセット「{name}」を保存できませんでした。{FileSystemFailure.DescribeWrite(exception)}";
            return;
        }

        RefreshPresetNames();

        StatusMessage = $"プリセット「{name}」を保存しました。";
    }

    [RelayCommand(CanExecute = nameof(HasPresetName))]
    private void DeletePreset()
    {
        var name = PresetName;
        var problem = PresetStore.ValidateName(name);
        if (problem is not null)
        {
            StatusMessage = $"プリセットの名前が使えません: {problem}";
            return;
        }

        bool existed;
        try
        {
            // The store reports whether the preset existed; a missing one is reported by name
            // rather than treated as an error.
            existed = _presetStore.Delete(name);
        }
        catch (Exception exception) when (FileSystemFailure.Is(exception))
        {
            RefreshPresetNames();
            StatusMessage = $"プリセット「{name}」を削除できませんでした。{FileSystemFailure.DescribeWrite(exception)}";
            return;
        }

        RefreshPresetNames();
        StatusMessage = existed ? $"プリセット「{name}」を削除しました。" : $"プリセット「{name}」はありません。";
    }

    private bool HasPresetName => PresetName.Length > 0;

    private void RefreshPresetNames()
    {
        // Rebuilt from the store each time, so the list shows what is actually saved.
        PresetNames.Clear();
        foreach (var preset in _presetStore.LoadAll())
        {
            PresetNames.Add(preset.Name);
        }
    }

    /// <summary>開いているフォルダにステップを覚えておく。フォルダがないときは何もしない。</summary>
    private void RememberSteps(IReadOnlyList<bool> enabled)
    {
        // Nothing is saved without a folder path or without steps. The enabled list must line up
        // with Steps by index, as it does in ExecuteAsync, where it is taken from the same list.
        if (FolderPath.Length == 0 || Steps.Count == 0)
        {
            return;
        }

        try
        {
            _folderMemory.Save(FolderPath, [.. Steps.Select(step => step.Step)], enabled);
        }
        catch (Exception exception) when (FileSystemFailure.Is(exception))
        {
            // 置き場が使えなくても、読み込みと一覧は出す。ステップを組んでもらえないだけ。
            ErrorLog.Write(exception);
        }
    }

    /// <summary>
    /// ステップが空のときだけ、フォルダに覚えておいたステップを出す。
    /// </summary>
    private void RestoreRememberedSteps()
    {
        // Remembered steps fill only an empty list, so steps already built are never overwritten
        // by a load.
        if (FolderPath.Length == 0 || Steps.Count > 0)
        {
            return;
        }

        var steps = _folderMemory.Load(FolderPath);
        if (steps is null)
        {
            return;
        }

        ReplaceSteps(steps);
    }

    private void ReplaceSteps(IReadOnlyList<RenameStep> steps)
    {
        // Each add or removal still hooks or unhooks step handlers in OnStepsChanged; only the
        // preview rebuild waits until the single UpdatePreview below.
        using (SuspendPreview())
        {
            ClearSteps();
            foreach (var step in steps)
            {
                Steps.Add(StepFactory.Wrap(step));
            }
        }

        SelectedStep = Steps.Count > 0 ? Steps[0] : null;
        UpdatePreview();
    }

    private void ClearSteps()
    {
        // Removing one at a time raises Remove events that list the old items, so OnStepsChanged
        // can unhook them; Clear raises a Reset without old items.
        while (Steps.Count > 0)
        {
            Steps.RemoveAt(Steps.Count - 1);
        }
    }

    [RelayCommand]
    private void AddStep()
    {
        var step = StepFactory.Create(NewStepKind);
        // Adding raises the collection event, which hooks the step and rebuilds the preview.
        Steps.Add(step);
        SelectedStep = step;
    }

    [RelayCommand(CanExecute = nameof(HasSelectedStep))]
    private void RemoveStep()
    {
        var step = SelectedStep;
        if (step is null)
        {
            return;
        }

        var index = Steps.IndexOf(step);
        Steps.Remove(step);
        // Selects the step now at the removed position, or the new last one. Example: removing
        // index 2 of three selects index 1.
        SelectedStep = Steps.Count == 0 ? null : Steps[Math.Min(index, Steps.Count - 1)];
    }

    [RelayCommand(CanExecute = nameof(HasSelectedStep))]
    private void MoveStepUp() => MoveStep(-1);

    [RelayCommand(CanExecute = nameof(HasSelectedStep))]
    private void MoveStepDown() => MoveStep(1);

    private bool HasSelectedStep => SelectedStep is not null;

    private void MoveStep(int offset)
    {
        var step = SelectedStep;
        if (step is null)
        {
            return;
        }

        var index = Steps.IndexOf(step);
        var to = index + offset;
        // A move past either end, or of a step no longer in the list, is ignored.
        if (index < 0 || to < 0 || to >= Steps.Count)
        {
            return;
        }

        // A Move event lists the step as both old and new item, so OnStepsChanged unhooks and
        // rehooks it and it keeps exactly one handler.
        Steps.Move(index, to);
        // Set again so the selection and its command states follow the moved step.
        SelectedStep = step;
    }

    private async Task LoadAsync(LoadSource source, bool restoreRememberedSteps)
    {
        ShowLoaded(await ReadItemsAsync(source), restoreRememberedSteps);
    }

    private void ShowLoaded(LoadResult? result, bool restoreRememberedSteps)
    {
        // A null result means ReadItemsAsync already reported the failure, so the previous rows
        // and status stay.
        if (result is null)
        {
            return;
        }

        if (restoreRememberedSteps)
        {
            using (SuspendPreview())
            {
                // The target kind and remembered steps change under one suspension, so the preview
                // is built once below.
                TargetKind = TargetKindForNewList();
                RestoreRememberedSteps();
            }
        }

        UpdatePreview();

        // Written after UpdatePreview so this notice replaces the plan summary that UpdatePreview
        // just set.
        if (result.Truncated)
        {
            StatusMessage = $"{result.Items.Count} 件を読み込みました"
                + $" (ファイル・フォルダそれぞれ上限 {_settings.MaxItems} 件を超えた分は読んでいません)。";
        }
    }

    private RenameTargetKind TargetKindForNewList()
    {
        // Folders are picked only when the new list has folders and no files at all.
        return _files.Count == 0 && _directories.Count > 0 ? RenameTargetKind.Directories : RenameTargetKind.Files;
    }

    /// <returns>読み込めなかったときは null。</returns>
    private async Task<LoadResult?> ReadItemsAsync(LoadSource source)
    {
        // Read on the calling thread before the background task starts, so the task does not touch
        // _settings.
        var maxItems = _settings.MaxItems;
        LoadResult result;
        try
        {
            result = await Task.Run(() => source.Read(maxItems));
        }
        catch (Exception exception) when (FileSystemFailure.Is(exception))
        {
            // Only file-system failures become a status message; other exceptions propagate to the
            // caller.
            ReportLoadFailure(exception);
            return null;
        }

        return TakeItems(source, result);
    }

    private void ReportLoadFailure(Exception exception)
    {
        StatusMessage = $"読み込めませんでした。{FileSystemFailure.DescribeRead(exception)}";
    }

    private LoadResult TakeItems(LoadSource source, LoadResult result)
    {
        // 直前に見ていた順と突き合わせるため、捨てる前に取っておく。
        var previousFiles = _files.ToList();
        var previousDirectories = _directories.ToList();

        _files.Clear();
        _directories.Clear();
        foreach (var item in result.Items)
        {
            (item.IsDirectory ? _directories : _files).Add(item);
        }

        if (SortKey == RowSortKey.Manual)
        {
            RenameItemSorter.ArrangeLike(_files, previousFiles);
            RenameItemSorter.ArrangeLike(_directories, previousDirectories);
        }
        else
        {
            // May start a taken-time read instead of sorting at once; the lists are then sorted
            // when the read finishes.
            SortItems();
        }

        // Source and folder path change only after a read succeeds, so a failed read keeps the old
        // source.
        Source = source;
        FolderPath = result.FolderPath ?? string.Empty;
        return result;
    }

    private async Task ReloadAsync()
    {
        if (_source is not null)
        {
            await LoadAsync(_source, restoreRememberedSteps: false);
        }
    }

    /// <summary>
    /// 一覧を出し直さずに、読み込み元だけ読み直す。
    /// </summary>
    private async Task ReadSourceAsync()
    {
        if (_source is not null)
        {
            // The returned result is dropped; the lists, source and folder path are still updated
            // by TakeItems, and the rows are left as they are.
            await ReadItemsAsync(_source);
        }
    }

    private string FormatSortValue(RenameItem item)
    {
        return DisplayedSortKey switch
        {
            RowSortKey.Taken => ValueFormatter.DateTime(item.TakenOrLastWriteTime),
            RowSortKey.Creation => ValueFormatter.DateTime(item.CreationTime),
            RowSortKey.Size => ValueFormatter.Size(item.Size),
            RowSortKey.Extension => NameParts.Split(item.SourceName, item.IsDirectory).Extension,
            _ => ValueFormatter.DateTime(item.LastWriteTime),
        };
    }

    /// <summary>
    /// 撮影日時順は、読み終えてから並べる。
    /// </summary>
    private void SortItems()
    {
        // When a read starts, sorting waits for ReadTakenTimesAsync; when every taken time is
        // already known, the lists are sorted right away below.
        if (SortKey == RowSortKey.Taken && StartReadingTakenTimes())
        {
            return;
        }

        StopReadingTakenTimes();
        SortNow();
    }

    private void SortNow()
    {
        RenameItemSorter.Sort(_files, SortKey, SortDescending);
        RenameItemSorter.Sort(_directories, SortKey, SortDescending);
    }

    private bool StartReadingTakenTimes()
    {
        // Only files are read; folders are sorted with whatever they already hold.
        var unread = _files.Where(item => !item.IsTakenTimeKnown).ToList();
        if (unread.Count == 0)
        {
            return false;
        }

        // Any earlier run is cancelled first, so at most one run is current.
        StopReadingTakenTimes();

        var reading = new CancellationTokenSource();
        _takenTimeReading = reading;
        _takenTimesRead = 0;
        _takenTimesToRead = unread.Count;

#pragma warning disable CS4014 // 画面操作へは Progress が戻すので待たない
        // Not awaited; the task checks on its own whether it is still the current run before it
        // touches the lists.
        ReadTakenTimesAsync(unread, reading);
#pragma warning restore CS4014
        return true;
    }

    private void StopReadingTakenTimes()
    {
        // The instance is only cancelled here; the running task disposes it in its finally block.
        _takenTimeReading?.Cancel();
        _takenTimeReading = null;
    }

    private async Task ReadTakenTimesAsync(List<RenameItem> items, CancellationTokenSource reading)
    {
        IProgress<int> progress = new Progress<int>(done =>
        {
            // Reports from a cancelled or replaced run are ignored. The status is overwritten only
            // while it still shows reading progress, so other messages are left in place.
            if (ReferenceEquals(_takenTimeReading, reading))
            {
                _takenTimesRead = done;
                if (StatusMessage == _shownReadingStatus)
                {
                    ShowReadingStatus();
                }
            }
        });

        var read = 0;
        try
        {
            await Task.Run(() => Parallel.ForEach(
                items,
                new ParallelOptions { MaxDegreeOfParallelism = AppConstants.Loading.TakenTimeReaders, CancellationToken = reading.Token },
                item =>
                {
                    // The value is read and discarded; reading it is the purpose of this step.
                    _ = item.TakenTime;
                    // The counter is shared across parallel workers, so it is incremented
                    // atomically; progress is reported once per fixed number of items.
                    var done = Interlocked.Increment(ref read);
                    if (done % AppConstants.Loading.TakenTimeProgressStep == 0)
                    {
                        progress.Report(done);
                    }
                }), reading.Token);
        }
        catch (OperationCanceledException)
        {
            // 止めた人が片づけているので、いまの並び順や画面には手を出さない。
            return;
        }
        catch (AggregateException exception)
        {
            // A failure in a worker is logged, and the sort below still runs with whatever was
            // read.
            ErrorLog.Write(exception);
        }
        finally
        {
            reading.Dispose();
        }

        // Another run or a stop replaced this one while it ran, so the result is not applied.
        if (!ReferenceEquals(_takenTimeReading, reading))
        {
            return;
        }

        _takenTimeReading = null;
        try
        {
            // The lists are sorted even while results are shown; only the rows and status wait for
            // the next preview.
            SortNow();

            // 結果を見せている間は、古い結果は置いたままにしておくことにした。
            if (ShowingExecutionResult)
            {
                return;
            }

            // UpdatePreview overwrites the status, so a message other than reading progress is
            // kept and put back afterwards.
            var message = StatusMessage == _shownReadingStatus ? null : StatusMessage;
            UpdatePreview();
            if (message is not null)
            {
                StatusMessage = message;
            }
        }
        catch (Exception exception)
        {
            // 待つ人がいないので、ここで記録して画面に知らせる。
            ErrorLog.Write(exception);
            // The task has no awaiter, so an exception here would otherwise go unobserved.
            ReportUnexpectedError(exception);
        }
    }

    private void ShowReadingStatus()
    {
        // Kept in a field so ReadTakenTimesAsync can compare StatusMessage against the exact text.
        _shownReadingStatus = $"撮影日時を読んでいます… {_takenTimesRead:N0} / {_takenTimesToRead:N0} 件"
            + " (読み終わると並べ替えます)";
        StatusMessage = _shownReadingStatus;
    }

    private void ApplySort()
    {
        // Sorting may only start a taken-time read; the preview is rebuilt either way and then
        // shows reading progress.
        SortItems();
        UpdatePreview();
    }

    /// <summary>
    /// Returns the live list, not a copy; removal and reordering change it in place.
    /// </summary>
    private List<RenameItem> Targets =>
        TargetKind == RenameTargetKind.Directories ? _directories : _files;

    private RenamePlan BuildPlan()
    {
        return _engine.Build(Targets, [.. Steps.Select(step => step.Step)]);
    }

    /// <summary>実行したステップのチェックを外して、続けて二度かからないようにする。</summary>
    private void DisableAllSteps()
    {
        using (SuspendPreview())
        {
            foreach (var step in Steps)
            {
                step.IsEnabled = false;
            }
        }
    }

    private PreviewSuspension SuspendPreview()
    {
        // Each call must be matched by disposing the returned object, or previews stay off for
        // good.
        _previewSuspensions++;
        return new(this);
    }

    private void UpdatePreview()
    {
        if (_previewSuspensions > 0)
        {
            return;
        }

        var plan = BuildPlan();
        SyncRows(plan);
        // Execution stays disabled while taken times are being read, because the order, and so
        // numbering, can still change.
        CanExecutePlan = plan.CanExecute && _takenTimeReading is null;

        if (_takenTimeReading is null)
        {
            StatusMessage = Describe(plan);
        }
        else
        {
            // 撮影日時を読んでいる間は、読み込みの進み具合を出す
            ShowReadingStatus();
        }
    }

    /// <summary>
    /// 件数が同じなら行ごと作り直さず、今ある行を読み替える。
    /// </summary>
    private void SyncRows(RenamePlan plan)
    {
        // Any preview rebuild ends the result display and clears the applied marks below.
        ShowingExecutionResult = false;
        OnPropertyChanged(nameof(SortColumnHeader));
        // Rows are rebuilt only when the count changes; otherwise existing rows are reused, which
        // keeps the selection and the loaded thumbnails.
        if (Rows.Count != plan.Entries.Count)
        {
            Rows.Clear();
            foreach (var entry in plan.Entries)
            {
                Rows.Add(new(entry, RowThumbnails) { SortValue = FormatSortValue(entry.Item) });
            }

            return;
        }

        // 一件だけ動いたときは、行も動かしてから読み替える。
        FollowReorder(plan);

        for (var index = 0; index < plan.Entries.Count; index++)
        {
            var row = Rows[index];

            // 実行結果の印を残さない。
            row.IsApplied = false;

            // Assigning a new entry updates a reused row to the item now at that position.
            row.Entry = plan.Entries[index];
            row.SortValue = FormatSortValue(plan.Entries[index].Item);
        }
    }

    /// <summary>
    /// 一件だけ前後へ動いたときは、その行だけ動かす。
    /// </summary>
    private void FollowReorder(RenamePlan plan)
    {
        // Compares by reference, so rows follow the same item objects the plan holds.
        static bool IsSameItem(RenameRowViewModel row, RenamePlan plan, int entryIndex) =>
            ReferenceEquals(row.Entry.Item, plan.Entries[entryIndex].Item);

        // Checks that rows from..to, taken at index plus offset, hold the plan's items at those
        // indexes, meaning that span moved by one place.
        static bool IsShifted(RenameRowViewModel[] rows, RenamePlan plan, int from, int to, int offset)
        {
            for (var index = from; index <= to; index++)
            {
                if (!IsSameItem(rows[index + offset], plan, index))
                {
                    return false;
                }
            }

            return true;
        }

        var rows = Rows.ToArray();
        var count = plan.Entries.Count;

        var firstDiff = 0;
        while (firstDiff < count && IsSameItem(rows[firstDiff], plan, firstDiff))
        {
            firstDiff++;
        }

        if (firstDiff == count)
        {
            return;
        }

        var lastDiff = count - 1;
        while (lastDiff > firstDiff && IsSameItem(rows[lastDiff], plan, lastDiff))
        {
            lastDiff--;
        }

        // Example: rows A,B,C,D and plan B,C,A,D give firstDiff 0 and lastDiff 2; A moved down, B
        // and C moved up by one, so row 0 is moved to 2.
        if (IsSameItem(rows[firstDiff], plan, lastDiff) && IsShifted(rows, plan, firstDiff, lastDiff - 1, offset: 1))
        {
            Rows.Move(firstDiff, lastDiff);
        }
        else if (IsSameItem(rows[lastDiff], plan, firstDiff) && IsShifted(rows, plan, firstDiff + 1, lastDiff, offset: -1))
        {
            Rows.Move(lastDiff, firstDiff);
        }
    }

    private string Describe(RenamePlan plan)
    {
        // With no entries, the message depends on whether a folder is open and on which kind is
        // targeted.
        if (plan.Entries.Count == 0)
        {
            if (FolderPath.Length == 0)
            {
                return "フォルダを開くか、ファイルやフォルダをドラッグ＆ドロップしてください。";
            }

            return TargetKind == RenameTargetKind.Directories
                ? "このフォルダにフォルダはありません。"
                : "このフォルダにファイルはありません。";
        }

        // Conflicts are reported before errors and hide the changed count.
        if (plan.ConflictCount > 0)
        {
            return $"{plan.ConflictCount} 件の名前が重なっています。連番を足すなどして分けてください。";
        }

        return plan.HasErrors
            ? $"{plan.Entries.Count} 件中 {plan.ChangedCount} 件が変わります。{plan.ErrorCount} 件に問題があります。"
            : $"{plan.Entries.Count} 件中 {plan.ChangedCount} 件が変わります。";
    }

    private void RefreshHistoryState()
    {
        CanUndo = _undoStack.Count > 0;
        CanRedo = _redoStack.Count > 0;
    }

    private sealed class PreviewSuspension(MainViewModel owner) : IDisposable
    {
        /// <summary>
        /// Cleared after the first Dispose, so disposing twice decrements the counter only once.
        /// </summary>
        private MainViewModel? _owner = owner;

        public void Dispose()
        {
            if (_owner is not null)
            {
                _owner._previewSuspensions--;
                _owner = null;
            }
        }
    }

    private void OnStepsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Step handlers are unhooked for items that left and hooked for items that joined, so each
        // step in the list has one subscription.
        foreach (var step in e.OldItems?.OfType<StepViewModel>() ?? [])
        {
            step.Changed -= OnStepChanged;
        }

        foreach (var step in e.NewItems?.OfType<StepViewModel>() ?? [])
        {
            step.Changed += OnStepChanged;
        }

        UpdatePreview();
    }

    private void OnStepChanged(object? sender, EventArgs e) => UpdatePreview();

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // IsListEmpty is computed, so its change is raised by hand whenever the rows change.
        OnPropertyChanged(nameof(IsListEmpty));
        ClearListCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// 読み込み元。変えたら、一覧を空にするコマンドの可否も知らせ直す。
    /// </summary>
    private LoadSource? Source
    {
        get => _source;
        set
        {
            _source = value;
            ClearListCommand.NotifyCanExecuteChanged();
        }
    }
}
