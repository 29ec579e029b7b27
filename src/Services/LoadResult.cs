using RenameFine.Core.Model;

namespace RenameFine.App.Services;

/// <summary>
/// フォルダを読み込んだ結果。
///
/// 読み込んだ項目とフォルダの場所、上限で打ち切ったかどうかを持つ。
/// </summary>
public sealed record LoadResult(IReadOnlyList<RenameItem> Items, string? FolderPath, bool Truncated);
