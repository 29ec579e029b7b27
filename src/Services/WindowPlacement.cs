/*
 * Window position and size kept as plain doubles so they serialize into the settings JSON, with a
 * check that rejects values that cannot place a window.
 */
namespace RenameFine.App.Services;

/// <summary>
/// 前回閉じたときのウィンドウの位置と大きさ。設定の JSON に保存するので WPF の型は持たない。
/// </summary>
public sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool IsMaximized)
{
    /// <summary>ウィンドウを置ける数値なら自分、置けなければ null。</summary>
    public WindowPlacement? Usable()
    {
        // NaN or infinite values, or a width or height of zero or less, give null. For example,
        // the settings test saves a width of 0 and loads the window back as null.
        return double.IsFinite(Left) && double.IsFinite(Top) && double.IsFinite(Width) && double.IsFinite(Height)
            && Width > 0 && Height > 0
            ? this
            : null;
    }
}
