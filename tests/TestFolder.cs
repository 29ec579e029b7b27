/*
 * Gives each test its own empty folder under the temp path, named with a fresh GUID so tests do
 * not collide, and deletes it with all contents on Dispose.
 */
namespace RenameFine.Tests;

/// <summary>テストごとの一時フォルダ。終わったら中身ごと消す。</summary>
internal sealed class TestFolder : IDisposable
{
    public TestFolder()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renamefine-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    /// <summary>中身として自分の名前を書いたファイルを作る。</summary>
    public string File(string name)
    {
        var path = System.IO.Path.Combine(Path, name);
        // The name as content lets tests tell which original file ended up where.
        System.IO.File.WriteAllText(path, name);
        return path;
    }

    public string Combine(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
