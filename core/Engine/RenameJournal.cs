/*
 * Records the moves of one run in order and derives each item's first and last location from them.
 * Trace follows chains through temporary names, so a.txt to x.tmp to b.txt counts as one item
 * moved from a.txt to b.txt.
 */
namespace RenameFine.Core.Engine;

/// <summary>実際に行った移動 1 つ。一時的な名前への移動も含む。</summary>
public sealed record RenameMove(string Source, string Destination, bool IsDirectory);

/// <summary>名前の変更で行った移動を、行った順に持つ。元に戻す・やり直すに使う。</summary>
public sealed class RenameJournal(IReadOnlyList<RenameMove> entries)
{
    public IReadOnlyList<RenameMove> Entries { get; } = entries;

    public bool IsEmpty => Entries.Count == 0;

    /// <summary>別の場所に行き着いた項目の数。一時的な名前を経ただけの移動は数えない。</summary>
    public int MovedCount => Moves(reversed: false).Count;

    /// <summary>
    /// 項目ごとの最初の場所から最後の場所へ (reversed なら逆向き)。場所の変わった項目だけ。
    /// </summary>
    public IReadOnlyDictionary<string, string> Moves(bool reversed)
    {
        var moves = new Dictionary<string, string>(RenameConstants.PathRules.NameComparer);
        foreach (var (last, first) in Trace())
        {
            // Items that ended where they started, such as a round trip through a temporary name,
            // are left out.
            if (!string.Equals(first, last, StringComparison.Ordinal))
            {
                moves[reversed ? last : first] = reversed ? first : last;
            }
        }

        return moves;
    }

    /// <summary>触れた項目すべての、最後の場所から最初の場所へ。</summary>
    public IReadOnlyDictionary<string, string> Trace()
    {
        var origins = new Dictionary<string, string>(RenameConstants.PathRules.NameComparer);
        foreach (var move in Entries)
        {
            // Removing the source key means an item that moves again is keyed only by its newest
            // location, still mapped to where it started.
            var origin = origins.Remove(move.Source, out var first) ? first : move.Source;
            origins[move.Destination] = origin;
        }

        return origins;
    }

    /// <summary>
    /// 済んだ分と残りに分ける。reversed でなければ先頭から count 件が済んだ分、
    /// reversed なら末尾の count 件が済んだ分で、その前が残り。
    /// </summary>
    public (RenameJournal Done, RenameJournal Pending) Split(int count, bool reversed)
    {
        // Example with five entries and count 2: forward, done is the first two entries and
        // pending is the last three. Reversed, done is the last two and pending is the first
        // three.
        var at = reversed ? Entries.Count - count : count;
        RenameJournal head = new([.. Entries.Take(at)]);
        RenameJournal tail = new([.. Entries.Skip(at)]);
        return reversed ? (tail, head) : (head, tail);
    }
}
