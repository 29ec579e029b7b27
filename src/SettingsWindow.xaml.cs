using System.Windows;

namespace RenameFine.App;

/// <summary>
/// 設定を変える小さなウィンドウです。DataContext には呼び出し側が SettingsViewModel を渡し、
/// OK のときだけ結果を読みます。
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
