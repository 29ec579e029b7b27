/*
 * Asks the shell to open a URL with its default handler and turns the expected failures into a
 * message string, so callers get text to show instead of an exception.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace RenameFine.App.Services;

/// <summary>既定のブラウザでページを開く。</summary>
public static class WebPage
{
    /// <returns>ブラウザに開くよう頼めたら null、頼めなければその理由。</returns>
    public static string? TryOpen(string url)
    {
        try
        {
            // UseShellExecute lets the shell choose the program for the URL. The returned Process,
            // which may be null, is disposed at once because nothing else uses it.
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return exception.Message;
        }
    }
}
