/*
 * Exercises RenameExecutor against real files in a throwaway TestFolder, where each file holds the
 * name it was created with, so Contents shows which original ended up under which name. Plans come
 * from RenameEngine through Plan, then Execute, Undo and Redo run in turn on the journal that
 * Execute returns. The tests check the final folder state, per-entry statuses and progress
 * reports. They also check how the journal folds, traces and splits its recorded moves, including
 * runs that stop part way.
 */
using RenameFine.Core.Engine;
using RenameFine.Core.Model;
using RenameFine.Core.Steps;

namespace RenameFine.Tests;

public sealed class RenameExecutorTests
{
    private static readonly IProgress<RenameProgress> Quiet = new Progress<RenameProgress>();

    /// <summary>
    /// Builds the plan from the listed names, creating each file first, because TestFolder.File
    /// writes the file and returns its path.
    /// </summary>
    private static RenamePlan Plan(TestFolder folder, string[] names, params RenameStep[] steps) =>
        new RenameEngine().Build([.. names.Select(name => RenameItem.FromPath(folder.File(name)))], steps);

    private static ReplaceStep Replace(string find, string with) => new() { Find = find, ReplaceWith = with };

    /// <summary>名前と中身 (作ったときの名前) の組。</summary>
    private static IEnumerable<string> Contents(TestFolder folder) =>
        Directory.EnumerateFiles(folder.Path).Order().Select(path => $"{Path.GetFileName(path)}={File.ReadAllText(path)}");

    [Fact]
    public void Execute_SwapsAndChains_ThenUndoAndRedo()
    {
        using var folder = new TestFolder();
        // d → e、c → d の連鎖と、a と b の入れ替え (a → x → b、b → a)。
        var plan = Plan(folder, ["a.txt", "b.txt", "c.txt", "d.txt"],
            Replace("d", "e"), Replace("c", "d"), Replace("a", "x"), Replace("b", "a"), Replace("x", "b"));
        // Traced through the steps: a.txt→x.txt→b.txt, b.txt→a.txt, c.txt→d.txt and d.txt→e.txt.
        // Every target except e.txt is another entry's current name, yet the plan is still
        // executable.
        Assert.True(plan.CanExecute);
        // Collects every progress report so the last one can be checked as 4 of 4.
        var reports = new List<RenameProgress>();

        var result = new RenameExecutor().Execute(plan, new SynchronousProgress(reports.Add));

        Assert.True(result.IsComplete);
        Assert.Null(result.Error);
        // Contents read name=original: a.txt now holds the old b.txt, e.txt holds the old d.txt,
        // and c.txt is gone because it became d.txt.
        Assert.Equal(["a.txt=b.txt", "b.txt=a.txt", "d.txt=c.txt", "e.txt=d.txt"], Contents(folder));
        Assert.All(plan.Entries, entry => Assert.Equal(RenameItemStatus.Success, entry.Status));
        Assert.Equal(4, result.Journal.MovedCount);
        Assert.Equal(new RenameProgress(4, 4), reports[^1]);
        // MovedCount counts the four files, while the raw journal entries also record temporary
        // hops, so AppliedCount is matched against Entries.Count rather than 4.
        Assert.Equal(result.Journal.Entries.Count, result.AppliedCount);

        // 一時的な名前を経た移動は、最初と最後の場所だけに畳まれる。
        Assert.True(result.Journal.Entries.Count > 4);
        var moves = result.Journal.Moves(reversed: false);
        Assert.Equal(folder.Combine("b.txt"), moves[folder.Combine("a.txt")]);
        Assert.Equal(folder.Combine("a.txt"), moves[folder.Combine("b.txt")]);
        Assert.Equal(folder.Combine("e.txt"), moves[folder.Combine("d.txt")]);
        Assert.Equal(4, moves.Count);
        // With reversed: true the map runs from final name back to first, so d.txt leads to c.txt;
        // in the forward map the d.txt key belongs to the original d.txt, which went to e.txt.
        Assert.Equal(folder.Combine("c.txt"), result.Journal.Moves(reversed: true)[folder.Combine("d.txt")]);
        Assert.Equal(folder.Combine("b.txt"), result.Journal.Trace()[folder.Combine("a.txt")]);

        // Undo and Redo reuse the same journal: Undo restores every original name, and Redo
        // replays the moves to the same end state.
        Assert.True(new RenameExecutor().Undo(result.Journal, Quiet).IsComplete);
        Assert.Equal(["a.txt=a.txt", "b.txt=b.txt", "c.txt=c.txt", "d.txt=d.txt"], Contents(folder));

        Assert.True(new RenameExecutor().Redo(result.Journal, Quiet).IsComplete);
        Assert.Equal(["a.txt=b.txt", "b.txt=a.txt", "d.txt=c.txt", "e.txt=d.txt"], Contents(folder));
    }

    [Fact]
    public void Execute_StopsAtAFileThatAppearedAfterThePreview_AndUndoBringsTheNamesBack()
    {
        using var folder = new TestFolder();
        var plan = Plan(folder, ["a.txt", "b.txt"], Replace("a", "q"), Replace("b", "r"));
        // r.txt is created after the plan was built, so b.txt's target is taken only when the plan
        // is executed.
        folder.File("r.txt");

        var result = new RenameExecutor().Execute(plan, Quiet);

        // Execution stops at the clash: the a→q move is done and journaled, b.txt keeps its name
        // with status Changed, and the error names b.txt.
        Assert.False(result.IsComplete);
        Assert.Contains("b.txt", result.Error);
        Assert.Equal(1, result.AppliedCount);
        Assert.Equal([new RenameMove(folder.Combine("a.txt"), folder.Combine("q.txt"), false)], result.Journal.Entries);
        Assert.Equal(RenameItemStatus.Changed, plan.Entries[1].Status);
        // The stray r.txt still holds its own name, so it was not overwritten.
        Assert.Equal("r.txt=r.txt", Contents(folder).Last());

        // Undo of the partial journal reverses only the one move that happened.
        Assert.True(new RenameExecutor().Undo(result.Journal, Quiet).IsComplete);
        Assert.Equal(["a.txt=a.txt", "b.txt=b.txt", "r.txt=r.txt"], Contents(folder));
    }

    [Fact]
    public void Undo_ThatFailsHalfWay_LeavesTheRestPending()
    {
        using var folder = new TestFolder();
        var result = new RenameExecutor().Execute(Plan(folder, ["a.txt", "b.txt"], Replace("a", "q"), Replace("b", "r")), Quiet);
        // Recreating a.txt blocks moving q.txt back; undo runs in reverse order, so b.txt's move
        // is undone first and succeeds before the a.txt one fails.
        folder.File("a.txt");

        var undo = new RenameExecutor().Undo(result.Journal, Quiet);

        Assert.False(undo.IsComplete);
        Assert.Equal(1, undo.AppliedCount);
        // Split with reversed: true counts the applied part from the end of the journal, so the
        // done part is the b.txt move; the forward split below takes entries from the start.
        var (done, pending) = result.Journal.Split(undo.AppliedCount, reversed: true);
        Assert.Equal(folder.Combine("b.txt"), Assert.Single(done.Entries).Source);
        Assert.Equal(folder.Combine("a.txt"), Assert.Single(pending.Entries).Source);

        var (first, rest) = result.Journal.Split(1, reversed: false);
        Assert.Equal(folder.Combine("a.txt"), Assert.Single(first.Entries).Source);
        Assert.Equal(folder.Combine("b.txt"), Assert.Single(rest.Entries).Source);
    }

    [Fact]
    public void FileSystemFailure_TellsFileSystemErrorsApart()
    {
        // Is accepts the file-system exception types tried here and rejects others such as
        // InvalidOperationException.
        Assert.True(FileSystemFailure.Is(new FileNotFoundException()));
        Assert.True(FileSystemFailure.Is(new UnauthorizedAccessException()));
        Assert.False(FileSystemFailure.Is(new InvalidOperationException()));
        Assert.Equal("ファイルかフォルダが見つかりません。", FileSystemFailure.DescribeRead(new DirectoryNotFoundException()));
        Assert.Equal("書き込む権限がありません。", FileSystemFailure.DescribeWrite(new UnauthorizedAccessException()));
        // An IOException carrying this HResult maps to the in-use message, while one with no
        // recognised code falls back to its own Message.
        Assert.Equal("ほかのプログラムが使っています。", FileSystemFailure.DescribeWrite(new IOException("x", unchecked((int)0x80070020))));
        Assert.Equal("other", FileSystemFailure.DescribeWrite(new IOException("other")));
    }

    /// <summary>報告をその場で受け取る (Progress は別のスレッドへ送るので、数えるには向かない)。</summary>
    private sealed class SynchronousProgress(Action<RenameProgress> report) : IProgress<RenameProgress>
    {
        public void Report(RenameProgress value) => report(value);
    }
}
