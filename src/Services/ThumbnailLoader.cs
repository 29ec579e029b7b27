/*
 * Loads list-row thumbnails off the UI thread and caches each result by path. Null results for
 * files that cannot be read are cached too, so such a file is not decoded again. The cache is
 * shared by all calls and is used only while locked. Decoding happens outside the lock, through
 * Task.Run. Forget drops entries for paths a rename has moved. Dispose cancels the shared token,
 * after which LoadAsync returns null and no longer writes to the cache.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenameFine.App.Services;

/// <summary>
/// 一覧の行に出す縮小画像を、UI のスレッドの外で読む。
/// 読んだ絵はパスごとに覚え、名前を変えた行の分は忘れる。
/// </summary>
public sealed class ThumbnailLoader : IDisposable
{
    private readonly int _pixelSize;
    private readonly PathCache<ImageSource?> _cache = new(AppConstants.Thumbnails.MaxCachedThumbnails);
    private readonly CancellationTokenSource _disposal = new();

    public ThumbnailLoader(int pixelSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelSize);
        _pixelSize = pixelSize;
    }

    /// <summary>フォルダ、null のパス、WPF で読めないファイルは null。捨てたあとも null。</summary>
    public async Task<ImageSource?> LoadAsync(string? path)
    {
        // A null path or a disposed loader returns null at once, without touching the cache.
        if (path is null || _disposal.IsCancellationRequested)
        {
            return null;
        }

        lock (_cache)
        {
            if (_cache.TryGetValue(path, out var cached))
            {
                return cached;
            }
        }

        ImageSource? image;
        try
        {
            // The token can only cancel a task that has not started yet. A decode that is already
            // running finishes, and the check below discards its result.
            image = await Task.Run(() => Decode(path), _disposal.Token);
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        // Checked again because Dispose may arrive while decoding, so a late result is neither
        // cached nor returned.
        if (_disposal.IsCancellationRequested)
        {
            return null;
        }

        lock (_cache)
        {
            // Null is stored as well, so a file that failed to decode is remembered as having no
            // thumbnail.
            _cache.Set(path, image);
        }

        return image;
    }

    /// <summary>動いたパスの絵を忘れる。</summary>
    public void Forget(MovedPaths moved)
    {
        lock (_cache)
        {
            _cache.Forget(moved);
        }
    }

    /// <summary>読んでいる途中のものを取り消す。</summary>
    public void Dispose() => _disposal.Cancel();

    private ImageSource? Decode(string path)
    {
        // File.Exists is false for folders and missing files, so both return null before any image
        // loading starts.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            // Only the width is set, so the image decodes _pixelSize wide and keeps its aspect
            // ratio.
            image.DecodePixelWidth = _pixelSize;
            // 読み終えたらファイルを放すので、そのあと名前を変えられる。
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // 凍らせると、読んだスレッドの外からも使える。
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException
            or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
