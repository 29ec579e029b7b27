/*
 * Carries out a plan's Changed entries on disk and replays recorded moves for undo and redo. Every
 * actual move, including detours through temporary names, is added to a list that becomes the
 * RenameJournal, so undo can reverse the moves exactly. On the first file-system failure the work
 * stops. Nothing already done is rolled back, and the result carries the moves made so far
 * together with a message.
 */
using RenameFine.Core.Model;

namespace RenameFine.Core.Engine;

/// <summary>進み具合。Total は動かす予定の件数。</summary>
public sealed record RenameProgress(int Done, int Total);

/// <summary>
/// 名前の変更の結果。途中で止まったときは、止まるまでに行った分と理由を持つ (巻き戻しはしない)。
/// </summary>
public sealed record RenameExecutionResult(RenameJournal Journal, int AppliedCount, string? Error)
{
    public bool IsComplete => Error is null;
}

/// <summary>計画どおりにファイルとフォルダの名前を変え、元に戻し、やり直す。</summary>
public sealed class RenameExecutor
{
    /// <summary>
    /// 変わる項目を計画の順に動かす。上書きはせず、プレビューのあとに現れたファイルがあればそこで止まる。
    /// 計画の中のほかの項目がまだ使っている名前は、その項目を同じフォルダの一時的な名前へ逃がして空ける。
    /// </summary>
    public RenameExecutionResult Execute(RenamePlan plan, IProgress<RenameProgress> progress)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(progress);

        var changed = plan.Entries.Where(entry => entry.Status == RenameItemStatus.Changed).ToList();
        var moves = new List<RenameMove>();
        // まだ動かしていない項目の、いまの場所。
        var waiting = new Dictionary<string, RenamePlanEntry>(RenameConstants.PathRules.NameComparer);
        // waiting maps a current path to the entry still to be moved, and location maps each entry
        // to where it is now. Both are updated on every move, so later lookups find temporary
        // names.
        var location = new Dictionary<RenamePlanEntry, string>();
        foreach (var entry in changed)
        {
            waiting[entry.Item.SourcePath] = entry;
            location[entry] = entry.Item.SourcePath;
        }

        for (var done = 0; done < changed.Count; done++)
        {
            var entry = changed[done];
            try
            {
                // If another pending entry still occupies this target, as in a swap of a.txt and
                // b.txt, that entry is first moved to a random .tmp name in its own folder. It is
                // renamed from there when its own turn comes.
                if (waiting.TryGetValue(entry.NewPath, out var holder) && holder != entry)
                {
                    var from = location[holder];
                    var temporary = Path.Combine(Path.GetDirectoryName(from) ?? string.Empty, $"{Guid.NewGuid():N}.tmp");
                    Move(new(from, temporary, holder.Item.IsDirectory), moves);
                    waiting.Remove(from);
                    waiting[temporary] = holder;
                    location[holder] = temporary;
                }

                Move(new(location[entry], entry.NewPath, entry.Item.IsDirectory), moves);
                waiting.Remove(location[entry]);
                // Setting the status on the plan entry lets the caller's plan show which entries
                // were done.
                entry.Status = RenameItemStatus.Success;
            }
            catch (Exception exception) when (FileSystemFailure.Is(exception))
            {
                // A failure of either the temporary move or the real move stops here. Moves
                // recorded before the failure stay in the journal.
                return Stopped(moves, entry.Item.SourceName, exception);
            }

            progress.Report(new(done + 1, changed.Count));
        }

        return new(new(moves), moves.Count, null);
    }

    /// <summary>記録した移動を、最後のものから逆向きに戻す。</summary>
    public RenameExecutionResult Undo(RenameJournal journal, IProgress<RenameProgress> progress)
    {
        ArgumentNullException.ThrowIfNull(journal);
        // Undo swaps source and destination and walks the journal backwards. The last move is
        // undone first, so temporary names are restored in the right order.
        return Replay([.. journal.Entries.Reverse().Select(move => move with { Source = move.Destination, Destination = move.Source })], progress);
    }

    /// <summary>記録した移動を、最初のものからもう一度行う。</summary>
    public RenameExecutionResult Redo(RenameJournal journal, IProgress<RenameProgress> progress)
    {
        ArgumentNullException.ThrowIfNull(journal);
        return Replay(journal.Entries, progress);
    }

    private static RenameExecutionResult Replay(IReadOnlyList<RenameMove> planned, IProgress<RenameProgress> progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        var moves = new List<RenameMove>();
        foreach (var move in planned)
        {
            try
            {
                Move(move, moves);
            }
            catch (Exception exception) when (FileSystemFailure.Is(exception))
            {
                // Replay progress counts moves made rather than items. The message names the file
                // that the failed move started from.
                return Stopped(moves, Path.GetFileName(move.Source), exception);
            }

            progress.Report(new(moves.Count, planned.Count));
        }

        return new(new(moves), moves.Count, null);
    }

    /// <summary>上書きせずに動かし、記録に足す。</summary>
    private static void Move(RenameMove move, List<RenameMove> moves)
    {
        if (move.IsDirectory)
        {
            Directory.Move(move.Source, move.Destination);
        }
        else
        {
            // With overwrite set to false, File.Move throws IOException when the destination
            // exists, which stops the run. Directory.Move also fails when the destination exists.
            File.Move(move.Source, move.Destination, overwrite: false);
        }

        // The move is added only after it succeeds, so the journal never records a move that did
        // not happen.
        moves.Add(move);
    }

    private static RenameExecutionResult Stopped(List<RenameMove> moves, string name, Exception exception) =>
        new(new(moves), moves.Count, $"「{name}」の名前を変えられませんでした。{FileSystemFailure.DescribeWrite(exception)}");
}
