/*
 * Reads and writes settings and presets as indented JSON with one shared set of serializer
 * options. TryRead turns every expected failure into null so callers can fall back to defaults: a
 * missing or unreadable file, malformed JSON, or a type the serializer does not support. Write
 * creates the parent folder first and lets any failure propagate.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RenameFine.Core.Engine;

/// <summary>設定やプリセットを JSON のファイルとして読み書きする。</summary>
public static class JsonFile
{
    /// <summary>
    /// FolderMemoryStore also uses these options to copy steps by round-tripping them, so a change
    /// here affects copying as well as files on disk.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // 日本語の名前を \uXXXX にせず、そのまま読める形で残す。
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>ファイルがない、読めない、形が壊れているときは null。</summary>
    public static T? TryRead<T>(string path)
        where T : class
    {
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream, Options);
        }
        catch (Exception exception) when (FileSystemFailure.Is(exception) || exception is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>フォルダを作ってから書く。失敗はそのまま投げる。</summary>
    public static void Write<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
