/*
 * Builds the list of rows for a folder or for a set of passed paths. Both entry points split
 * directories from files, sort each group in natural order and hand them to Build. Build caps each
 * group at maxItems, records whether anything was cut, and turns each path into a RenameItem. File
 * rows also get a delegate that reads their photo date through PhotoDate.
 */
namespace RenameFine.App.Services;

using RenameFine.Core.Model;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>一般的なエクスプローラーの順序で??????????????????????????????????????????????</summary>
internal sealed class NaturalStringComparer : IComparer<string?>
{
    /// <summary>
    /// StrCmpLogicalW compares runs of digits by their number, so "img2" sorts before "img10".
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, EntryPoint = "StrCmpLogicalW", ExactSpelling = true)]
    private static extern int StrCmpLogicalW(string? x, string? y);

    private NaturalStringComparer()
    {
    }

    /// <inheritdoc />
    public int Compare(string? x, string? y)
    {
        // Null is passed to the native call as the empty string, so a null name sorts like an
        // empty one.
        return StrCmpLogicalW(x ?? string.Empty, y ?? string.Empty);
    }

    public static readonly NaturalStringComparer Instance = new();
}

/// <summary>フォルダーまたは?????????????????????????????????????????????????????????????????????</summary>
public static class FileLoader
{
    /// <summary>??????????????????????????????????????????????????????????????????????????????????????????</summary>
    public static LoadResult LoadFolder(string folderPath, int maxItems)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        // Hidden entries are skipped through FolderEnumeration. Directories and files are listed
        // separately, so all directories come before files in the result.
        string[] directories = [.. Directory.EnumerateDirectories(folderPath, "*", FolderEnumeration).Order(NaturalStringComparer.Instance)];
        string[] files = [.. Directory.EnumerateFiles(folderPath, "*", FolderEnumeration).Order(NaturalStringComparer.Instance)];
        return Build(directories, files, folderPath, maxItems);
    }

    /// <summary>??????????????????????????</summary>
    public static LoadResult LoadPaths(IReadOnlyList<string> paths, int maxItems)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // A path that names neither an existing directory nor an existing file is dropped here.
        string[] directories = [.. paths.Where(Directory.Exists).Order(NaturalStringComparer.Instance)];
        string[] files = [.. paths.Where(File.Exists).Order(NaturalStringComparer.Instance)];
        return Build(directories, files, CommonFolderOf([.. directories, .. files]), maxItems);
    }

    private static LoadResult Build(
        IReadOnlyList<string> directories,
        IReadOnlyList<string> files,
        string? folderPath,
        int maxItems)
    {
        // The cap applies to each group on its own. With maxItems 100, 150 directories and 40
        // files give 100 plus 40 rows, and limited is true.
        bool limited = directories.Count > maxItems || files.Count > maxItems;
        IEnumerable<string> taken = directories.Take(maxItems).Concat(files.Take(maxItems));
        return new LoadResult([.. taken.Select(Read)], folderPath, limited);
    }

    /// <summary>一覧行を?????????????????????????????????????????????????????????????</summary>
    private static RenameItem Read(string path)
    {
        RenameItem row = RenameItem.FromPath(path);
        return row.IsDirectory ? row : new RenameItem(row.SourcePath, false, row.CreationTime, row.LastWriteTime, row.Size, () => PhotoDate.TryGet(path), null);
    }

    /// <summary>すべての要素が同じ親?????????????????????</summary>
    private static string? CommonFolderOf(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            return null;
        }

        string? parent = Path.GetDirectoryName(paths[0]);
        foreach (string path in paths)
        {
            // Parents are compared ignoring case, so C:\Photos\a.jpg and c:\photos\b.jpg share the
            // folder C:\Photos.
            if (!string.Equals(Path.GetDirectoryName(path), parent, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        return parent;
    }

    /// <summary>
    /// IgnoreInaccessible is false, so a folder that can't be read makes the enumeration throw
    /// instead of yielding a shorter list.
    /// </summary>
    private static readonly EnumerationOptions FolderEnumeration = new()
    {
        AttributesToSkip = AppConstants.Loading.HiddenFromFolder,
        IgnoreInaccessible = false,
    };
}
