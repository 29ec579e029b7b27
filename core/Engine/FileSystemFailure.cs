/*
 * Turns file-system exceptions into a few fixed messages for the status display and falls back to
 * the exception's own message for anything else. Is decides which exceptions callers may catch as
 * file-system failures. DescribeRead and DescribeWrite differ only in the wording used when access
 * is denied.
 */
using System.Security;

namespace RenameFine.Core.Engine;

/// <summary>ファイルシステムの失敗を見分け、状態表示に出す短い文にする。</summary>
public static class FileSystemFailure
{
    /// <summary>Windows の ERROR_SHARING_VIOLATION と ERROR_LOCK_VIOLATION。</summary>
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);

    /// <summary>ファイルやフォルダの読み書きで起きる失敗か。</summary>
    public static bool Is(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or SecurityException;

    public static string DescribeRead(Exception exception) => Describe(exception, "読む権限がありません。");

    public static string DescribeWrite(Exception exception) => Describe(exception, "書き込む権限がありません。");

    private static string Describe(Exception exception, string denied)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // The not-found types come before the IOException arm because both derive from IOException
        // and carry their own HResult, so they would otherwise fall through to the raw message.
        return exception switch
        {
            FileNotFoundException or DirectoryNotFoundException => "ファイルかフォルダが見つかりません。",
            UnauthorizedAccessException or SecurityException => denied,
            IOException { HResult: SharingViolation or LockViolation } => "ほかのプログラムが使っています。",
            _ => exception.Message,
        };
    }
}
