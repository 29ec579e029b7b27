/*
 * Holds one listed file or folder with its path, timestamps and size, all read once when the item
 * is created. The taken time is either given up front or read lazily through a reader delegate
 * that runs at most once. WithPath shares the same Lazy, so a moved item keeps any value already
 * read or still to be read.
 */
namespace RenameFine.Core.Model;

/// <summary>
/// 一覧に並ぶファイルまたはフォルダ 1 つ。
/// 行は参照で突き合わせるので、クラスにしてある。
/// </summary>
public sealed class RenameItem
{
    /// <summary>読み取り役がなければ、作った時から値がある (IsValueCreated が真)。</summary>
    private readonly Lazy<DateTime?> _takenTime;

    /// <summary>
    /// When a reader is given, takenTime is ignored. Without one, takenTime becomes the value at
    /// once.
    /// </summary>
    public RenameItem(
        string sourcePath,
        bool isDirectory,
        DateTime creationTime,
        DateTime lastWriteTime,
        long size,
        Func<DateTime?>? takenTimeReader,
        DateTime? takenTime)
        : this(sourcePath, isDirectory, creationTime, lastWriteTime, size,
            takenTimeReader is null
                ? new Lazy<DateTime?>(takenTime)
                : new Lazy<DateTime?>(takenTimeReader, LazyThreadSafetyMode.ExecutionAndPublication))
    {
    }

    private RenameItem(
        string sourcePath,
        bool isDirectory,
        DateTime creationTime,
        DateTime lastWriteTime,
        long size,
        Lazy<DateTime?> takenTime)
    {
        // An empty path is rejected here, so both public construction paths and WithPath share the
        // check.
        ArgumentException.ThrowIfNullOrEmpty(sourcePath);
        SourcePath = sourcePath;
        IsDirectory = isDirectory;
        CreationTime = creationTime;
        LastWriteTime = lastWriteTime;
        Size = size;
        _takenTime = takenTime;
    }

    /// <summary>ファイルまたはフォルダの日時と大きさ (フォルダは 0) を読む。撮影日時は読まない。</summary>
    public static RenameItem FromPath(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Folders get size 0. FromPath never passes a reader, so IsTakenTimeKnown is true and
        // TakenTime is null for items built this way.
        if (Directory.Exists(path))
        {
            var directory = new DirectoryInfo(path);
            return new(path, true, directory.CreationTime, directory.LastWriteTime, 0, null, null);
        }

        // 無いファイルは Length が FileNotFoundException を投げ、読み込みの失敗として扱われる。
        var file = new FileInfo(path);
        return new(path, false, file.CreationTime, file.LastWriteTime, file.Length, null, null);
    }

    public string SourcePath { get; }

    public string SourceName => Path.GetFileName(SourcePath);

    public bool IsDirectory { get; }

    public DateTime CreationTime { get; }

    public DateTime LastWriteTime { get; }

    public long Size { get; }

    /// <summary>撮影日時。読み取り役は一度だけ呼ばれ、何本のスレッドから読まれても同じ値を返す。</summary>
    public DateTime? TakenTime => _takenTime.Value;

    /// <summary>読み取り役がないか、もう読んだ。</summary>
    public bool IsTakenTimeKnown => _takenTime.IsValueCreated;

    /// <summary>
    /// Falls back to the last write time when there is no taken time. Reading it may run the
    /// reader.
    /// </summary>
    public DateTime TakenOrLastWriteTime => TakenTime ?? LastWriteTime;

    /// <summary>日時と大きさ、撮影日時はそのままに、別の場所にある同じ項目を作る。</summary>
    public RenameItem WithPath(string newPath) =>
        new(newPath, IsDirectory, CreationTime, LastWriteTime, Size, _takenTime);
}
