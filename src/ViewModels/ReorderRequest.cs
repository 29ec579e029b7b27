namespace RenameFine.App.ViewModels;

/// <summary>
/// 一覧での並べ替え要求。移動元と移動先の位置を持つ。
/// </summary>
public sealed record ReorderRequest(int FromIndex, int ToIndex);
