/*
 * Tests the app-side services. It covers reading a folder or dropped files into rows, sorting rows
 * by each key, and keeping an earlier order when rows are arranged again. It also covers saving
 * and loading settings, and forgetting cached thumbnails under a moved folder. Each test that
 * touches the disk works in its own TestFolder, disposed by using.
 */
using RenameFine.App;
using RenameFine.App.Services;
using RenameFine.App.ViewModels;
using RenameFine.Core.Model;

namespace RenameFine.Tests;

public sealed class AppServicesTests
{
    [Fact]
    public void OpenFolder_ListsFoldersBeforeFiles_InNaturalOrder_WithoutHiddenEntries_LimitedPerGroup()
    {
        using var folder = new TestFolder();
        // The dot-named entries are created so that the assertions below can show they are left
        // out.
        foreach (var name in new[] { "sub10", "sub2", ".hidden" })
        {
            Directory.CreateDirectory(folder.Combine(name));
        }

        foreach (var name in new[] { "img10.jpg", "img2.jpg", "IMG1.jpg", ".hidden.txt" })
        {
            folder.File(name);
        }

        var source = LoadSource.FromPaths([folder.Path]);
        var all = source.Read(10);
        // Folders come before files. Within each group, names sort naturally and ignore case, so
        // "sub2" precedes "sub10" and "IMG1.jpg" precedes "img2.jpg".
        Assert.Equal(["sub2", "sub10", "IMG1.jpg", "img2.jpg", "img10.jpg"], all.Items.Select(item => item.SourceName));
        Assert.Equal([true, true, false, false, false], all.Items.Select(item => item.IsDirectory));
        Assert.Equal(folder.Path, all.FolderPath);
        Assert.False(all.Truncated);

        // The limit applies to each group, not to the total. Two folders and two files come back,
        // and Truncated is set because a third file was left out.
        var limited = source.Read(2);
        Assert.Equal(["sub2", "sub10", "IMG1.jpg", "img2.jpg"], limited.Items.Select(item => item.SourceName));
        Assert.True(limited.Truncated);
    }

    [Fact]
    public void DroppedPaths_RefuseFilesWithFolders_ListTheFiles_AndFollowRenames()
    {
        using var folder = new TestFolder();
        var first = folder.File("b.txt");
        var second = folder.File("a.txt");
        Directory.CreateDirectory(folder.Combine("sub"));

        // A file mixed with a folder is refused, while a set of files alone is accepted even when
        // one of them does not exist.
        Assert.NotNull(LoadSource.RefusalOf([first, folder.Combine("sub")]));
        Assert.Null(LoadSource.RefusalOf([first, second, folder.Combine("missing")]));

        var source = LoadSource.FromPaths([first, second]);
        Assert.IsType<PathsSource>(source);
        var read = source.Read(10);
        Assert.Equal(folder.Path, read.FolderPath);
        // FolderPath is the files' folder, and the rows come back in name order rather than in the
        // order they were dropped.
        Assert.Equal(["a.txt", "b.txt"], read.Items.Select(item => item.SourceName));

        File.Move(first, folder.Combine("c.txt"));
        // Relocated takes a map from old to new paths and returns a source that lists the moved
        // file under its new name.
        var moved = source.Relocated(new Dictionary<string, string> { [first] = folder.Combine("c.txt") });
        Assert.Equal(["a.txt", "c.txt"], moved.Read(10).Items.Select(item => item.SourceName));
    }

    private static readonly DateTime Day = new(2020, 1, 1);

    /// <summary>
    /// The items differ in creation time, last write time, size and extension so that each key
    /// gives its own order. The sixth argument is the last write time, and only Photo has a
    /// taken-time reader.
    /// </summary>
    private static readonly RenameItem Text = new("/f/b10.txt", false, Day.AddDays(3), Day.AddDays(1), 30, null, null);
    private static readonly RenameItem Photo = new("/f/b2.jpg", false, Day.AddDays(2), Day.AddDays(3), 10, () => Day, null);
    private static readonly RenameItem Picture = new("/f/a.png", false, Day.AddDays(1), Day.AddDays(2), 10, null, null);

    /// <summary>
    /// Taken puts Photo first because the others fall back to their write times. Size ties a.png
    /// and b2.jpg at 10 and settles them by name, and descending reverses that tiebreak as well.
    /// </summary>
    [Theory]
    [InlineData(RowSortKey.Name, false, "a.png b2.jpg b10.txt")]
    [InlineData(RowSortKey.LastWrite, false, "b10.txt a.png b2.jpg")]
    [InlineData(RowSortKey.Taken, false, "b2.jpg b10.txt a.png")]
    [InlineData(RowSortKey.Creation, false, "a.png b2.jpg b10.txt")]
    [InlineData(RowSortKey.Size, false, "a.png b2.jpg b10.txt")]
    [InlineData(RowSortKey.Size, true, "b10.txt b2.jpg a.png")]
    [InlineData(RowSortKey.Extension, false, "b2.jpg a.png b10.txt")]
    [InlineData(RowSortKey.Manual, true, "b10.txt b2.jpg a.png")]
    public void Sort_ByEachKey_WithTheNameAsTiebreak(RowSortKey key, bool descending, string expected)
    {
        List<RenameItem> items = [Text, Photo, Picture];
        RenameItemSorter.Sort(items, key, descending);
        Assert.Equal(expected, string.Join(' ', items.Select(item => item.SourceName)));
    }

    [Fact]
    public void ArrangeLike_KeepsTheOldOrder_AndAppendsNewRows()
    {
        var gone = new RenameItem("/f/gone", false, Day, Day, 0, null, null);
        List<RenameItem> items = [Text, Photo, Picture];
        // Rows in the old order come first and in that order, even though the old list holds a
        // copy made by WithPath. A row that is no longer present ("gone") is skipped, and Photo,
        // which is not in the old order, goes to the end.
        RenameItemSorter.ArrangeLike(items, [Picture.WithPath(Picture.SourcePath), gone, Text]);
        Assert.Equal([Picture, Text, Photo], items);
    }

    [Fact]
    public void Settings_SnapToTheListedChoices_AndABrokenFileGivesTheDefaults()
    {
        using var folder = new TestFolder();
        var store = new SettingsStore(folder.Combine("settings.json"));
        // Values outside the allowed choices are snapped on load: 70 pixels becomes 64, 3000 items
        // becomes 2000, and a window with zero width loads as null.
        store.Save(new RenameSettings { ThumbnailPixelSize = 70, MaxItems = 3000, ShowThumbnails = false, Window = new(1, 2, 0, 4, false) });

        var loaded = store.Load();
        Assert.Equal((64, 2000, false, null), (loaded.ThumbnailPixelSize, loaded.MaxItems, loaded.ShowThumbnails, loaded.Window));

        var placement = new WindowPlacement(10, 20, 800, 600, true);
        // 10000 survives the round trip unchanged, so it is one of the allowed item limits.
        store.Save(new SettingsViewModel(loaded with { Window = placement }) { MaxItems = 10000 }.ToSettings());
        Assert.Equal((placement, 10000), (store.Load().Window, store.Load().MaxItems));

        // A file that is not JSON loads as the default settings instead of throwing.
        File.WriteAllText(folder.Combine("settings.json"), "not json");
        Assert.Equal(new RenameSettings(), store.Load());
        Assert.Null(new WindowPlacement(double.NaN, 0, 100, 100, false).Usable());
    }

    [Fact]
    public void MovedFolder_MakesTheCacheForgetThePathsUnderIt()
    {
        var cache = new PathCache<int>(AppConstants.Thumbnails.MaxCachedThumbnails);
        cache.Set("/a/dir/x.jpg", 1);
        cache.Set("/a/DIR2/y.jpg", 2);
        cache.Set("/a/other.jpg", 3);

        // Moving "/a/dir" forgets the entries under both the old and the new path, compared
        // ignoring case, so the "/a/DIR2" entry goes too while "/a/other.jpg" stays.
        cache.Forget(new MovedPaths(new Dictionary<string, string> { ["/a/dir"] = "/a/dir2" }));

        Assert.False(cache.TryGetValue("/a/dir/x.jpg", out _));
        Assert.False(cache.TryGetValue("/a/dir2/y.jpg", out _));
        Assert.True(cache.TryGetValue("/a/other.jpg", out var kept));
        Assert.Equal(3, kept);
    }
}
