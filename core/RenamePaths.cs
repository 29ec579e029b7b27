/*
 * Computes the paths of the app's own files once, when the type is first used. These are the
 * settings file, the error log and its backup, the preset folder and the per-folder step memory.
 * All of them sit in one RenameFine folder under the user's roaming application data. Building
 * these paths does not create the folder or any of the files.
 */
namespace RenameFine.Core;

/// <summary>
/// アプリが自分のファイルを置く場所。利用者のアプリケーションデータの下の 1 フォルダにまとめる。
/// </summary>
public static class RenamePaths
{
    private static readonly string AppFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenameFine");

    public static string SettingsFilePath { get; } = Path.Combine(AppFolder, "settings.json");

    public static string ErrorLogFilePath { get; } = Path.Combine(AppFolder, "error.log");

    /// <summary>大きくなったログを移す控え。</summary>
    public static string ErrorLogBackupFilePath { get; } = Path.Combine(AppFolder, "error.old.log");

    /// <summary>プリセットを 1 つ 1 ファイルで置くフォルダ。</summary>
    public static string PresetFolderPath { get; } = Path.Combine(AppFolder, "Presets");

    /// <summary>フォルダごとに覚えたステップ。</summary>
    public static string FolderMemoryFilePath { get; } = Path.Combine(AppFolder, "folders.json");
}
