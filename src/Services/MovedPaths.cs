/*
 * Tells whether a path was touched by a set of renames. Both old and new names count, and so does
 * everything beneath them.
 */
namespace RenameFine.App.Services;

using RenameFine.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>名前を変えた行の動き</summary>
/// <remarks>
/// フォルダー自身の名前が変わる動きも含み、その行より前の名前をとき直すので子の行を含む。
/// </remarks>
public sealed class MovedPaths
{
    private readonly HashSet<string> _paths;

    /// <exception cref="ArgumentNullException">moves が null</exception>
    public MovedPaths(IReadOnlyDictionary<string, string> moves)
    {
        ArgumentNullException.ThrowIfNull(moves);

        _paths = new(moves.Keys.Concat(moves.Values), RenameConstants.PathRules.NameComparer);
    }

    /// <summary>変わるフォルダー名の下にある?????</summary>
    public bool Covers(string path)
    {
        // Walks up from the path itself. C:\a\b.jpg checks C:\a\b.jpg, then C:\a, then C:\, and
        // stops when the parent comes back null.
        for (string? at = path; !string.IsNullOrEmpty(at); at = Path.GetDirectoryName(at))
        {
            if (_paths.Contains(at))
            {
                return true;
            }
        }

        return false;
    }
}
