/*
 * Orders rename rows in place. Rows are sorted either by a chosen key, with name as the
 * tie-breaker, or by the order of an earlier list, so rows keep their places after a refresh.
 */
namespace RenameFine.App.Services;

using RenameFine.App.ViewModels;
using RenameFine.Core;
using RenameFine.Core.Model;
using RenameFine.Core.Naming;
using System.Collections.Generic;
using System.Linq;

/// <summary>行を並べ替える</summary>
public static class RenameItemSorter
{
    /// <summary>行を並べ替える</summary>
    /// <exception cref="ArgumentNullException">items が null</exception>
    public static void Sort(List<RenameItem> items, RowSortKey key, bool descending)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Manual leaves the list exactly as it is.
        if (key == RowSortKey.Manual)
        {
            return;
        }

        Comparison<RenameItem> comparison = ComparisonFor(key);
        // Descending swaps the arguments, so the name tie-breaker is reversed too.
        items.Sort(descending
            ? (left, right) => comparison(right, left)
            : comparison);
    }

    /// <summary>更新のあとも?????????????????????????????????????</summary>
    /// <remarks>前の並びから新しい一覧で消えた行を落とし、同じ?????????????。</remarks>
    /// <exception cref="ArgumentNullException">items または previous が null</exception>
    public static void ArrangeLike(List<RenameItem> items, IReadOnlyList<RenameItem> previous)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(previous);

        Dictionary<string, int> ranks = new(RenameConstants.PathRules.NameComparer);
        for (int at = 0; at < previous.Count; at++)
        {
            // TryAdd keeps the first position when a path occurs twice in the previous list.
            ranks.TryAdd(previous[at].SourcePath, at);
        }

        // With previous B, A, C and items A, D, C, B, kept becomes B, A, C. The new row D is
        // appended after them, and new rows keep their current relative order.
        List<RenameItem> kept = [.. items.Where(item => ranks.ContainsKey(item.SourcePath)).OrderBy(item => ranks[item.SourcePath])];
        List<RenameItem> appended = [.. items.Where(item => !ranks.ContainsKey(item.SourcePath))];
        items.Clear();
        items.AddRange(kept);
        items.AddRange(appended);
    }

    private static Comparison<RenameItem> ComparisonFor(RowSortKey key)
    {
        return key switch
        {
            RowSortKey.LastWrite => (left, right) => Then(left.LastWriteTime.CompareTo(right.LastWriteTime), left, right),
            RowSortKey.Taken => (left, right) => Then(left.TakenOrLastWriteTime.CompareTo(right.TakenOrLastWriteTime), left, right),
            RowSortKey.Creation => (left, right) => Then(left.CreationTime.CompareTo(right.CreationTime), left, right),
            RowSortKey.Size => (left, right) => Then(left.Size.CompareTo(right.Size), left, right),
            RowSortKey.Extension => (left, right) => Then(
                string.Compare(
                    ExtensionOf(left),
                    ExtensionOf(right),
                    StringComparison.OrdinalIgnoreCase),
                left,
                right),
            _ => ByName,
        };
    }

    /// <summary>
    /// Equal keys fall back to natural name order, so List.Sort, which is not stable, gives them a
    /// defined order.
    /// </summary>
    private static int Then(int result, RenameItem left, RenameItem right)
    {
        return result == 0 ? ByName(left, right) : result;
    }

    private static int ByName(RenameItem left, RenameItem right)
    {
        // Compares SourceName, not the full path, so rows from different folders are mixed by
        // name.
        return NaturalStringComparer.Instance.Compare(left.SourceName, right.SourceName);
    }

    private static string ExtensionOf(RenameItem item)
    {
        return NameParts.Split(item.SourceName, item.IsDirectory).Extension;
    }
}
