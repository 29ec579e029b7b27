/*
 * Tests the rename engine end to end. Item builds entries inside a temp folder that should not
 * exist, so checks against the disk find nothing in the way. Each item is last written at Written
 * and created one year earlier. Build runs the steps through a fresh RenameEngine, and Rename
 * returns the new name of a single item. Later tests cover statuses, clashes with real files,
 * unusable settings, NameDiff, NameParts and the once-only reading of taken times.
 */
using RenameFine.Core.Engine;
using RenameFine.Core.Model;
using RenameFine.Core.Naming;
using RenameFine.Core.Steps;

namespace RenameFine.Tests;

public sealed class RenameEngineTests
{
    /// <summary>
    /// A temp path expected not to exist, so items placed under it never meet real files.
    /// </summary>
    private static readonly string Absent = Path.Combine(Path.GetTempPath(), "renamefine-absent");
    internal static readonly DateTime Written = new(2012, 9, 17, 22, 0, 0);

    /// <summary>
    /// Every item has size 10 and no taken-time reader; a taken time can be given directly.
    /// </summary>
    internal static RenameItem Item(string name, bool isDirectory = false, string? folder = null, DateTime? taken = null) =>
        new(Path.Combine(folder ?? Absent, name), isDirectory, Written.AddYears(-1), Written, 10, null, taken);

    private static RenamePlan Build(IReadOnlyList<RenameItem> items, params RenameStep[] steps) =>
        new RenameEngine().Build(items, steps);

    private static string Rename(string name, params RenameStep[] steps) => Build([Item(name)], steps).Entries[0].NewName;

    [Fact]
    public void Replace_LiteralOrRegex_FirstOrAll_OnTheTargetPart()
    {
        // The defaults are case-insensitive, replace-all and stem only, so both "a" and "A" become
        // "b" while ".txt" is untouched.
        Assert.Equal("b.b.txt", Rename("a.A.txt", new ReplaceStep { Find = "a", ReplaceWith = "b" }));
        // Case-sensitive and first-only, so only the leading lowercase "a" changes.
        Assert.Equal("bAa.txt", Rename("aAa.txt", new ReplaceStep { Find = "a", ReplaceWith = "b", CaseSensitive = true, ReplaceAll = false }));
        // Regex groups swap the two numbers around the hyphen.
        Assert.Equal("2-1.txt", Rename("1-2.txt", new ReplaceStep { Find = @"(\d+)-(\d+)", ReplaceWith = "$2-$1", UseRegex = true }));
        // Without UseRegex, both Find and ReplaceWith are literal: "(x)" matches as text and "$1"
        // is written as it stands.
        Assert.Equal("$1.txt", Rename("(x).txt", new ReplaceStep { Find = "(x)", ReplaceWith = "$1" }));
        // Targeting Extension changes only the extension and leaves the stem "jpeg" as it was.
        Assert.Equal("jpeg.jpg", Rename("jpeg.jpeg", new ReplaceStep { Find = "jpeg", ReplaceWith = "jpg", Target = NameTarget.Extension }));
        // With Whole, the dot before the extension is replaced like any other character.
        Assert.Equal("a_b_c", Rename("a.b.c", new ReplaceStep { Find = ".", ReplaceWith = "_", Target = NameTarget.Whole }));
        Assert.Equal(RenameItemStatus.Unchanged, Build([Item("a.txt")], new ReplaceStep { ReplaceWith = "x" }).Entries[0].Status);
    }

    [Fact]
    public void Template_KeepsTheExtension_ExpandsVariables_AndEscapedBraces()
    {
        // The template replaces only the stem. The default Sorted style pads "{n:000}" to "001",
        // while Plain prints "1".
        Assert.Equal("a_001.txt", Rename("a.txt", new TemplateStep { Template = "{name}_{n:000}" }));
        Assert.Equal("a_1.txt", Rename("a.txt", new TemplateStep { Template = "{name}_{n:000}", Style = SequenceStyle.Plain }));
        // "{{{name}}}" expands to a literal brace, the name, and another literal brace.
        Assert.Equal("{a}.txt", Rename("a.txt", new TemplateStep { Template = "{{{name}}}" }));
        // For a folder the whole "x.y" is the name, and {date} is the creation time, one year
        // before Written, so it prints 20110917.
        Assert.Equal("x.y_20110917", Build([Item("x.y", isDirectory: true)], new TemplateStep { Template = "{name}_{date:yyyyMMdd}" }).Entries[0].NewName);

        var taken = new DateTime(2001, 2, 3);
        // "{exif}" with no format prints yyyyMMdd. The item with no taken time falls back to its
        // last write time, which gives 20120917.
        var plan = Build([Item("a.jpg", taken: taken), Item("b.jpg")], new TemplateStep { Template = "{exif}" });
        Assert.Equal(["20010203.jpg", "20120917.jpg"], plan.Entries.Select(entry => entry.NewName));
    }

    [Fact]
    public void Counter_FollowsStartAndIncrement_AndRestartsPerFolder()
    {
        var other = Path.Combine(Absent, "other");
        RenameItem[] items = [Item("a.txt"), Item("b.txt"), Item("c.txt", folder: other), Item("d.txt", folder: other)];
        var step = new TemplateStep { Template = "{n}", Start = 10, Increment = 5 };
        // Without ResetPerFolder the counter runs on across folders: 10, 15, 20, 25.
        Assert.Equal(["10.txt", "15.txt", "20.txt", "25.txt"], Build(items, step).Entries.Select(entry => entry.NewName));

        step.ResetPerFolder = true;
        // With ResetPerFolder the counter returns to Start when the folder changes.
        Assert.Equal(["10.txt", "15.txt", "10.txt", "15.txt"], Build(items, step).Entries.Select(entry => entry.NewName));
    }

    [Fact]
    public void InsertAndDelete_CountFromEitherEnd_Clamped()
    {
        // Counting from the start, offset 1 inserts after the first character.
        Assert.Equal("axbc.txt", Rename("abc.txt", new InsertTextStep { Text = "x", Offset = 1 }));
        // With After, offset 1 counts one character back from the end of the stem.
        Assert.Equal("abxc.txt", Rename("abc.txt", new InsertTextStep { Text = "x", Offset = 1, Position = TextPosition.After }));
        // An offset beyond the stem's length is clamped, so counting 9 back from the end lands at
        // the start.
        Assert.Equal("xabc.txt", Rename("abc.txt", new InsertTextStep { Text = "x", Offset = 9, Position = TextPosition.After }));
        // The inserted text is expanded as a template, here into the last write date.
        Assert.Equal("20120917_abc.txt", Rename("abc.txt", new InsertTextStep { Text = "{mdate:yyyyMMdd}_" }));

        // Two characters are removed after the first one: "bc" goes.
        Assert.Equal("ade.txt", Rename("abcde.txt", new DeleteTextStep { Offset = 1, Length = 2 }));
        // Counting from the end, offset 1 and length 2 remove "cd".
        Assert.Equal("abe.txt", Rename("abcde.txt", new DeleteTextStep { Offset = 1, Length = 2, Position = TextPosition.After }));
        // A length past the end is clamped, so everything after the first character goes.
        Assert.Equal("a.txt", Rename("abcde.txt", new DeleteTextStep { Offset = 1, Length = 99 }));
    }

    [Fact]
    public void Case_ChangesEachWord_ButTheExceptedOnes()
    {
        // With Whole the extension is lowered as well.
        Assert.Equal("abc def.txt", Rename("ABC Def.TXT", new CaseStep { Mode = CaseMode.Lower, Target = NameTarget.Whole }));
        Assert.Equal("ABC.txt", Rename("abc.txt", new CaseStep { Mode = CaseMode.Upper }));
        // Title upper-cases each word's first letter and lowers the rest. Words in ExceptWords
        // match ignoring case and are left as they stand, so "usb" stays lowercase.
        Assert.Equal("My usb Stick.txt", Rename("my usb STICK.txt", new CaseStep { Mode = CaseMode.Title, ExceptWords = ["USB"] }));
    }

    [Fact]
    public void Width_ConvertsEachCategory_AndLeavesNoneAlone()
    {
        // A half-width katakana with its voiced mark becomes one full-width character, "ｶﾞ" to
        // "ガ". The full-width Latin letters stay because Latin is None.
        Assert.Equal("ガイドａｂ.txt", Rename("ｶﾞｲﾄﾞａｂ.txt", new WidthStep { Katakana = CharWidth.Full }));
        // The reverse splits a voiced full-width katakana into the base character plus a separate
        // voiced mark.
        Assert.Equal("ｶﾞｲﾄﾞ.txt", Rename("ガイド.txt", new WidthStep { Katakana = CharWidth.Half }));
        // Each category converts on its own: Latin letters widen while digits narrow in the same
        // step.
        Assert.Equal("ａｂ12.txt", Rename("ab１２.txt", new WidthStep { Latin = CharWidth.Full, Digit = CharWidth.Half }));
        // Symbol covers the space too, so both the space and the hyphen become full width.
        Assert.Equal("a　b－.txt", Rename("a b-.txt", new WidthStep { Symbol = CharWidth.Full }));
    }

    [Fact]
    public void Extension_ChangeAppendRemove_LeavesFoldersAlone()
    {
        // The leading dot in Text is optional; ".png" here and "bak" below both work.
        Assert.Equal("a.png", Rename("a.jpg", new ExtensionStep { Text = ".png" }));
        Assert.Equal("a.jpg.bak", Rename("a.jpg", new ExtensionStep { Mode = ExtensionMode.Append, Text = "bak" }));
        Assert.Equal("a", Rename("a.jpg", new ExtensionStep { Mode = ExtensionMode.Remove }));
        // A folder's name is left alone even though it contains a dot.
        Assert.Equal("d.jpg", Build([Item("d.jpg", isDirectory: true)], new ExtensionStep { Text = "png" }).Entries[0].NewName);
    }

    [Fact]
    public void StepsRunInOrder_AndDisabledOnesAreSkipped()
    {
        var disabled = new InsertTextStep { Text = "z", IsEnabled = false };
        // Steps run in order: the replace makes "b", the disabled insert is skipped, and the
        // template appends "_1".
        Assert.Equal("b_1.txt", Rename("a.txt", new ReplaceStep { Find = "a", ReplaceWith = "b" }, disabled, new TemplateStep { Template = "{name}_{n}" }));
    }

    [Fact]
    public void Statuses_ForInvalidTooLongAndDuplicateNames()
    {
        // The first step turns stem "b" into "a", which clashes with the first item. "c:" contains
        // a forbidden colon. 300 "d"s exceed the 255-character limit.
        var plan = Build([Item("a.txt"), Item("b.txt"), Item("c.txt"), Item("d.txt")],
            new ReplaceStep { Find = "^b$", ReplaceWith = "a", UseRegex = true },
            new ReplaceStep { Find = "c", ReplaceWith = "c:" },
            new ReplaceStep { Find = "d", ReplaceWith = new string('d', 300) });
        Assert.Equal(
            [RenameItemStatus.Duplicate, RenameItemStatus.Duplicate, RenameItemStatus.InvalidCharacters, RenameItemStatus.TooLong],
            plan.Entries.Select(entry => entry.Status));
        Assert.All(plan.Entries, entry => Assert.NotEmpty(entry.StatusDetail));
        // Both duplicates count as conflicts and all four entries as errors. None counts as
        // changed, and any error stops the plan from running.
        Assert.Equal((0, 2, 4, false), (plan.ChangedCount, plan.ConflictCount, plan.ErrorCount, plan.CanExecute));

        // Deleting 9 characters of the 5-character whole name clamps to all of it, and the empty
        // result is reported as InvalidCharacters.
        Assert.Equal(RenameItemStatus.InvalidCharacters, Build([Item("a.txt")], new DeleteTextStep { Length = 9, Target = NameTarget.Whole }).Entries[0].Status);
    }

    [Fact]
    public void Duplicate_AgainstDisk_UnlessThePlanMovesThatFileAway()
    {
        using var folder = new TestFolder();
        folder.File("a.txt");
        folder.File("b.txt");
        folder.File("taken.txt");
        // FromPath builds the items from files that really exist, so disk clashes are checked
        // against real names.
        RenameItem[] items = [RenameItem.FromPath(folder.Combine("a.txt")), RenameItem.FromPath(folder.Combine("b.txt"))];

        // "taken.txt" already exists on disk and the plan does not move it, so renaming "b.txt"
        // onto it is a Duplicate.
        var blocked = Build(items, new ReplaceStep { Find = "b", ReplaceWith = "taken" });
        Assert.Equal(RenameItemStatus.Duplicate, blocked.Entries[1].Status);

        // a → b、b → c の連鎖では、b は空くので重ならない。
        var chain = Build(items, new ReplaceStep { Find = "b", ReplaceWith = "c" }, new ReplaceStep { Find = "a", ReplaceWith = "b" });
        Assert.True(chain.CanExecute);

        // Changing only the case, "a.txt" to "A.txt", counts as a change rather than a clash with
        // the file's own name, even though names compare ignoring case.
        var caseOnly = Build(items, new ReplaceStep { Find = "a", ReplaceWith = "A", CaseSensitive = true });
        Assert.Equal(RenameItemStatus.Changed, caseOnly.Entries[0].Status);
    }

    /// <summary>
    /// The three cases are an invalid regex, an unknown variable and an unclosed brace. Each
    /// message is expected to contain the given detail text.
    /// </summary>
    [Theory]
    [InlineData(true, "(", "正規表現")]
    [InlineData(false, "{nope}", "{nope}")]
    [InlineData(false, "{name", "{")]
    public void UnusableSettings_MarkEveryEntry_WithTheReason(bool regex, string text, string detail)
    {
        RenameStep step = regex ? new ReplaceStep { Find = text, UseRegex = true } : new TemplateStep { Template = text };
        var plan = Build([Item("a.txt"), Item("b.txt")], step);
        Assert.All(plan.Entries, entry =>
        {
            Assert.Equal(RenameItemStatus.InvalidSettings, entry.Status);
            Assert.Contains(detail, entry.StatusDetail);
            // One unusable setting marks every entry, not just the first one.
            Assert.True(entry.IsError);
        });
    }

    [Fact]
    public void NameDiff_MarksWhatLiesBetweenTheSharedStartAndEnd()
    {
        // The shared start and the shared end are kept and the middle of the new name is marked.
        // "IMG_0001" against "IMG_0042" share "IMG_00" and ".jpg", leaving "42" marked.
        Assert.Equal([new("IMG_00", false), new("42", true), new(".jpg", false)], NameDiff.Split("IMG_0001.jpg", "IMG_0042.jpg"));
        Assert.Equal([new NameSegment("same", false)], NameDiff.Split("same", "same"));
        Assert.Equal([new("a", false), new("X", true), new("b", false)], NameDiff.Split("ab", "aXb"));
        // When characters are only removed, nothing is marked, and the shared parts come back as
        // two unmarked pieces.
        Assert.Equal([new("a", false), new("c", false)], NameDiff.Split("abc", "ac"));
    }

    [Fact]
    public void TakenTime_IsReadOnce_FromManyThreads_AndKeptByWithPath()
    {
        var reads = 0;
        // The reader counts its calls and sleeps 20 ms so that parallel callers overlap while it
        // runs.
        var item = new RenameItem("/f/a.jpg", false, Written, Written, 1, () =>
        {
            Interlocked.Increment(ref reads);
            Thread.Sleep(20);
            return null;
        }, null);
        Assert.False(item.IsTakenTimeKnown);
        // With no reader, the taken time counts as known from the start.
        Assert.True(Item("b.jpg").IsTakenTimeKnown);

        // All eight threads get the last write time because the reader returns null, yet the count
        // shows the reader ran only once.
        Parallel.For(0, 8, _ => Assert.Equal(Written, item.TakenOrLastWriteTime));

        Assert.Equal(1, reads);
        Assert.True(item.IsTakenTimeKnown);
        // WithPath carries over the value already read, so the copy never calls the reader again.
        Assert.True(item.WithPath("/f/b.jpg").IsTakenTimeKnown);
        Assert.Equal(1, reads);
    }

    /// <summary>
    /// The extension starts at the last dot. A name whose only dot is its first character has no
    /// extension, and a folder name is never split.
    /// </summary>
    [Theory]
    [InlineData("a.jpg", false, "a", ".jpg")]
    [InlineData("a.tar.gz", false, "a.tar", ".gz")]
    [InlineData("noext", false, "noext", "")]
    [InlineData(".gitignore", false, ".gitignore", "")]
    [InlineData("folder.d", true, "folder.d", "")]
    public void NameParts_SplitsAtTheLastDot(string name, bool isDirectory, string stem, string extension)
    {
        Assert.Equal((stem, extension), NameParts.Split(name, isDirectory));
    }
}
