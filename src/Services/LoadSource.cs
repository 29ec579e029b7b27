namespace RenameFine.App.Services;

using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>一覧を作る元</summary>
/// <remarks>
/// フォルダーと、別のウィンドウから渡されたファイル?????????????????????????????。
/// </remarks>
public abstract class LoadSource
{
    /// <summary>並びと件数の上限を決める</summary>
    public abstract LoadResult Read(int maxItems);

    /// <summary>名前を変えた行の動きを?????</summary>
    public abstract LoadSource Relocated(IReadOnlyDictionary<string, string> moves);

    /// <summary>渡されたパスから??????????????</summary>
    /// <exception cref="ArgumentNullException">paths が null</exception>
    public static LoadSource FromPaths(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Only a single existing folder becomes a folder listing. One file, several folders or
        // missing paths stay a fixed path list.
        return paths.Count == 1 && Directory.Exists(paths[0])
            ? new FolderSource(paths[0])
            : new PathsSource(paths);
    }

    /// <summary>受け取れない組み合わせ?????</summary>
    /// <remarks>一覧を空にして終わらせると、フォルダーに居るつもりの操作を無視する。</remarks>
    /// <exception cref="ArgumentNullException">paths が null</exception>
    public static string? RefusalOf(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Paths that do not exist count as neither files nor folders, so they never cause a
        // refusal.
        return paths.Any(Directory.Exists) && paths.Any(File.Exists) ? "ファイルとフォルダは、別々に渡してください。" : null;
    }
}

/// <summary>フォルダーの中身?????????????</summary>
public sealed class FolderSource(string folderPath) : LoadSource
{
    /// <inheritdoc />
    public override LoadResult Read(int maxItems)
    {
        return FileLoader.LoadFolder(folderPath, maxItems);
    }

    /// <inheritdoc />
    public override LoadSource Relocated(IReadOnlyDictionary<string, string> moves)
    {
        // The folder is enumerated again on every Read, so renamed children show up under their
        // new names without remapping.
        return this;
    }
}

/// <summary>選ばれたパス?????????????</summary>
public sealed class PathsSource(IReadOnlyList<string> paths) : LoadSource
{
    /// <inheritdoc />
    public override LoadResult Read(int maxItems)
    {
        return FileLoader.LoadPaths(paths, maxItems);
    }

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException">moves が null</exception>
    public override LoadSource Relocated(IReadOnlyDictionary<string, string> moves)
    {
        ArgumentNullException.ThrowIfNull(moves);

        // A path found in moves is replaced by its new name, and other paths are kept. The order
        // stays the same. A new source is returned, and this one is left unchanged.
        return new PathsSource([.. paths.Select(path => moves.TryGetValue(path, out string? next) ? next : path)]);
    }
}
