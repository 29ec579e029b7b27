/*
 * Keeps named presets as one JSON file each in a folder, and separately remembers the last step
 * list used for each folder in a single JSON file. Presets are matched by file name, not by the
 * Name stored inside. For that reason Save first deletes every file whose name matches under the
 * path-rule comparer and then writes the new one. FolderMemoryStore reads the whole dictionary,
 * replaces one folder's entry and writes everything back, so each save rewrites every remembered
 * folder.
 */
using System.Text.Json;
using RenameFine.Core.Steps;

namespace RenameFine.Core.Engine;

/// <summary>名前を付けて保存したステップの並び。</summary>
public sealed record RenamePreset(string Name, IReadOnlyList<RenameStep> Steps);

/// <summary>プリセットを 1 つ 1 ファイルでフォルダに置く。名前は大文字と小文字を区別しない。</summary>
public sealed class PresetStore
{
    private const string Extension = ".json";

    private readonly string _folderPath;

    public PresetStore()
        : this(RenamePaths.PresetFolderPath)
    {
    }

    /// <exception cref="ArgumentException">folderPath が空 / 空白</exception>
    public PresetStore(string folderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        _folderPath = folderPath;
    }

    /// <summary>保存してあるプリセットを名前の順に。読めないファイルは飛ばす。</summary>
    public IReadOnlyList<RenamePreset> LoadAll()
    {
        if (!Directory.Exists(_folderPath))
        {
            return [];
        }

        // The file name is used only to find candidates. Sorting uses the Name stored in each
        // file. Files that fail to read or parse become null in TryRead and are dropped by OfType.
        return [.. Directory.EnumerateFiles(_folderPath, "*" + Extension)
            .Select(JsonFile.TryRead<RenamePreset>)
            .OfType<RenamePreset>()
            .OrderBy(preset => preset.Name, RenameConstants.PathRules.NameComparer)];
    }

    /// <summary>同じ名前 (大文字小文字は問わない) のプリセットは置き換える。</summary>
    public void Save(RenamePreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);

        // Deleting first removes any file the comparer treats as the same name but that is spelled
        // differently, so saving under a new spelling leaves one file rather than two.
        Delete(preset.Name);
        JsonFile.Write(Path.Combine(_folderPath, preset.Name + Extension), preset);
    }

    /// <returns>その名前のプリセットがあったか。</returns>
    public bool Delete(string name)
    {
        if (!Directory.Exists(_folderPath))
        {
            return false;
        }

        var existed = false;
        // ToList takes a snapshot of the folder before anything is deleted, so the loop does not
        // enumerate the folder while removing files from it.
        foreach (var path in Directory.EnumerateFiles(_folderPath, "*" + Extension).ToList())
        {
            if (RenameConstants.PathRules.NameComparer.Equals(Path.GetFileNameWithoutExtension(path), name))
            {
                File.Delete(path);
                existed = true;
            }
        }

        return existed;
    }

    /// <summary>名前として使えれば null、使えなければその理由。</summary>
    public static string? ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "名前が空です。";
        }

        if (RenameConstants.PathRules.HasInvalidChars(name))
        {
            return "ファイル名に使えない文字 (\\ / : * ? \" < > |) が入っています。";
        }

        // The limit leaves room for the .json extension. For example, if MaxNameLength were 255,
        // preset names could have up to 250 characters.
        var maxLength = RenameConstants.PathRules.MaxNameLength - Extension.Length;
        return name.Length > maxLength ? $"名前は {maxLength} 文字までにしてください。" : null;
    }
}

/// <summary>フォルダごとに、最後に使ったステップを覚えておく。</summary>
public sealed class FolderMemoryStore
{
    private readonly string _filePath;

    public FolderMemoryStore()
        : this(RenamePaths.FolderMemoryFilePath)
    {
    }

    /// <exception cref="ArgumentException">filePath が空 / 空白</exception>
    public FolderMemoryStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        _filePath = filePath;
    }

    /// <summary>
    /// ステップの写しを、チェックを <paramref name="enabled"/> のとおりにして覚える。
    /// 渡されたステップには触らない (実行のあとはチェックが外れたままでなければならない)。
    /// </summary>
    public void Save(string folderPath, IReadOnlyList<RenameStep> steps, IReadOnlyList<bool> enabled)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(enabled);

        // Serializing and then deserializing produces independent step objects, so setting
        // IsEnabled on the copies leaves the caller's steps as they were.
        var copies = JsonSerializer.Deserialize<List<RenameStep>>(
            JsonSerializer.Serialize<IReadOnlyList<RenameStep>>(steps, JsonFile.Options), JsonFile.Options)!;
        // When the two lists differ in length, only the shared prefix is updated, and the
        // remaining copies keep the IsEnabled value they already had.
        for (var index = 0; index < copies.Count && index < enabled.Count; index++)
        {
            copies[index].IsEnabled = enabled[index];
        }

        var memory = ReadAll();
        memory[folderPath] = copies;
        JsonFile.Write(_filePath, memory);
    }

    /// <summary>そのフォルダのステップ。覚えていなければ null。</summary>
    public IReadOnlyList<RenameStep>? Load(string folderPath) =>
        ReadAll().GetValueOrDefault(folderPath);

    private Dictionary<string, List<RenameStep>> ReadAll()
    {
        // The entries are copied into a dictionary built with the path-rule comparer, because the
        // deserialized dictionary uses the default comparer. A missing or broken file gives an
        // empty dictionary.
        var memory = new Dictionary<string, List<RenameStep>>(RenameConstants.PathRules.NameComparer);
        foreach (var (folder, steps) in JsonFile.TryRead<Dictionary<string, List<RenameStep>>>(_filePath) ?? [])
        {
            memory[folder] = steps;
        }

        return memory;
    }
}
