/*
 * Appends a timestamped exception entry to the error log and swallows any failure during logging,
 * so a broken log never stops the caller. Under one lock, a log larger than the size limit is
 * first moved to the backup path and then the new entry is appended. Because both steps run under
 * that lock, concurrent callers cannot interleave a move with an append.
 */
using System.IO;
using RenameFine.Core;

namespace RenameFine.App.Services;

/// <summary>
/// 起動後に起きた例外を書き残す。
///
/// 書き込みに失敗しても動作は止めず、利用者にも知らせない。
/// ログが大きくなりすぎていたら、控えへ移してから書く。
/// </summary>
public static class ErrorLog
{
    // 同時に書き込まれても、控えへの移動と追記が混ざらないようにする。
    private static readonly System.Threading.Lock WriteGate = new();

    /// <summary>これより大きくなったログは控えへ移す。</summary>
    private const long MaxLogBytes = AppConstants.ErrorLog.MaxBytes;

    public static void Write(Exception exception)
    {
        // The null check sits outside the try, so a null argument still throws to the caller
        // instead of being swallowed with the other errors.
        ArgumentNullException.ThrowIfNull(exception);
        try
        {
            var path = RenamePaths.ErrorLogFilePath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (WriteGate.EnterScope())
            {
                // 追記する前に大きさを確かめる。
                MoveAsideIfTooLarge(path);
                File.AppendAllText(path, Entry(exception));
            }
        }
        catch (Exception)
        {
            // ログを書けなくても処理は続ける。
        }
    }

    private static string Entry(Exception exception) =>
        string.Concat(
            DateTime.Now.ToString(AppConstants.ErrorLog.TimestampFormat),
            Environment.NewLine,
            exception.ToString(),
            Environment.NewLine,
            Environment.NewLine);

    private static void MoveAsideIfTooLarge(string path)
    {
        var info = new FileInfo(path);
        // Size is checked before the append, so the log can end up one entry larger than
        // MaxLogBytes before the next call moves it.
        if (info.Exists && info.Length > MaxLogBytes)
        {
            // overwrite: true replaces the previous backup, so at most one older log is kept.
            info.MoveTo(RenamePaths.ErrorLogBackupFilePath, overwrite: true);
        }
    }
}
