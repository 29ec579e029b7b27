/*
 * Describes the preview result: one entry per listed item with its new name, new path and status.
 * Status is the only mutable part, and only code in the same assembly can set it; the executor
 * uses this to mark Success. CanExecute needs at least one Changed entry and no error status.
 * Unchanged, Success and Skipped are not errors.
 */
namespace RenameFine.Core.Model;

/// <summary>一覧の項目の状態。</summary>
public enum RenameItemStatus
{
    Unchanged,
    Changed,
    Duplicate,
    InvalidCharacters,
    TooLong,
    /// <summary>ステップの設定が使えない (正規表現やテンプレートの誤り)。</summary>
    InvalidSettings,
    Success,
    Skipped,
}

/// <summary>1 項目ぶんの変更予定。</summary>
public sealed class RenamePlanEntry(
    RenameItem item, string newName, string newPath, RenameItemStatus status, string? statusDetail)
{
    public RenameItem Item { get; } = item;

    public string NewName { get; } = newName;

    public string NewPath { get; } = newPath;

    /// <summary>実行した項目は Success になる。</summary>
    public RenameItemStatus Status { get; internal set; } = status;

    /// <summary>問題がある理由。問題がなければ空。</summary>
    public string StatusDetail { get; } = statusDetail ?? string.Empty;

    public bool IsError => Status is RenameItemStatus.Duplicate or RenameItemStatus.InvalidCharacters
        or RenameItemStatus.TooLong or RenameItemStatus.InvalidSettings;
}

/// <summary>一覧の順に並んだ変更予定。</summary>
public sealed class RenamePlan(IReadOnlyList<RenamePlanEntry> entries)
{
    public IReadOnlyList<RenamePlanEntry> Entries { get; } = entries;

    /// <summary>
    /// Entries marked Success no longer count as Changed, so ChangedCount drops after execution.
    /// </summary>
    public int ChangedCount => Entries.Count(entry => entry.Status == RenameItemStatus.Changed);

    public int ConflictCount => Entries.Count(entry => entry.Status == RenameItemStatus.Duplicate);

    public int ErrorCount => Entries.Count(entry => entry.IsError);

    public bool HasErrors => Entries.Any(entry => entry.IsError);

    /// <summary>変わる項目があり、問題のある項目がない。</summary>
    public bool CanExecute => ChangedCount > 0 && !HasErrors;
}
