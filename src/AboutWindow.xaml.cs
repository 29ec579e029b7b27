using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using RenameFine.App.Services;

namespace RenameFine.App;

/// <summary>
/// アプリの情報を出す小さなウィンドウです。
/// バージョンや著作権表示はプロジェクトの属性から持ってくるので、
/// ここには同じ文字列を二度書かないようにしてあります。
/// </summary>
public partial class AboutWindow : Window
{
    private static readonly Assembly Self = typeof(AboutWindow).Assembly;

    public AboutWindow()
    {
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>呼び出し側でも使うために公開している作品名です。</summary>
    public static string ProductName =>
        Self.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

    /// <summary>
    /// Prefers the informational version and falls back to the assembly version number; if both are
    /// absent, the text ends after the label.
    /// </summary>
    public static string Version =>
        $"バージョン {Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Self.GetName().Version?.ToString()}";

    public static string Copyright =>
        Self.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

    public static string SiteUrl => "https://distributor.example/";

    private void OnSiteRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        e.Handled = true;

        if (WebPage.TryOpen(e.Uri.AbsoluteUri) is { } error)
        {
            SiteError.Text = $"配布元を開けませんでした: {error}";
            SiteError.Visibility = Visibility.Visible;
        }
    }
}
