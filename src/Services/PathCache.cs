/*
 * Keeps values per path up to a fixed count, keyed with the rename rules' name comparer, and drops
 * the entries whose paths a MovedPaths set covers.
 */
namespace RenameFine.App.Services;

using RenameFine.Core;
using System.Collections.Generic;
using System.Linq;

/// <summary>変化のない行ごとの値?????</summary>
/// <remarks>決めた上限を超えたときは、変化のない行が二度目も当たる仕組みに任せて空ける。</remarks>
public sealed class PathCache<TValue>
{
    private readonly int _capacity;
    private readonly Dictionary<string, TValue> _values = new(RenameConstants.PathRules.NameComparer);

    /// <exception cref="ArgumentOutOfRangeException">capacity がゼロ以下</exception>
    public PathCache(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _capacity = capacity;
    }

    public bool TryGetValue(string path, out TValue value)
    {
        return _values.TryGetValue(path, out value!);
    }

    /// <summary>上限を超えたときは空けてから保存</summary>
    public void Set(string path, TValue value)
    {
        // When full, every entry is dropped rather than one. With capacity 3, a fourth path leaves
        // only itself, even when it overwrites an existing key.
        if (_values.Count >= _capacity)
        {
            _values.Clear();
        }

        _values[path] = value;
    }

    /// <summary>名前を変えた行の動きから外す</summary>
    /// <exception cref="ArgumentNullException">moved が null</exception>
    public void Forget(MovedPaths moved)
    {
        ArgumentNullException.ThrowIfNull(moved);

        // ToList copies the keys first, so entries can be removed without changing the dictionary
        // while it is being enumerated.
        foreach (string path in _values.Keys.Where(moved.Covers).ToList())
        {
            _values.Remove(path);
        }
    }
}
