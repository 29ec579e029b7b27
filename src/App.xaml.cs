/*
 * Starts the app by showing the main window, then passes any command-line paths to its view model.
 * Every unhandled dispatcher exception is logged and marked handled. Before the window has loaded,
 * the error ends the app with a message box; afterwards, the view model reports it.
 */
using System.Windows;
using RenameFine.App.Services;
using RenameFine.App.ViewModels;
using RenameFine.Core;

namespace RenameFine.App;

public partial class App : Application
{
    /// <summary>
    /// Set by the window's Loaded event, and decides whether an error is treated as fatal.
    /// </summary>
    private bool _windowShown;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;

        var window = new MainWindow();

        // 画面に何らかの理由で表示しきれなくても、例外を黙って終了させない。
        window.Loaded += (_, _) => _windowShown = true;
        window.Show();

        if (e.Args.Length > 0 && window.DataContext is MainViewModel viewModel)
            await viewModel.LoadPathsAsync(e.Args);
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;

        ErrorLog.Write(e.Exception);

        if (!_windowShown)
        {
            MessageBox.Show(
                $"起動できませんでした。\n{e.Exception.GetBaseException().Message}\n\n詳しい記録は次の場所に残しました。\n{RenamePaths.ErrorLogFilePath}",
                AboutWindow.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);

            Shutdown();
            return;
        }

        if (MainWindow?.DataContext is MainViewModel vm)
            vm.ReportUnexpectedError(e.Exception);
    }
}
