/*
 * Shows update information through an UpdateViewModel. When the update is enforced, the window
 * cannot be dismissed except by quitting the app. However the window closes, it calls the view
 * model's Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObneTix.App.Models;
using ObneTix.App.Services;
using ObneTix.App.ViewModels;

namespace ObneTix.App.Views;

public partial class UpdateWindow : ChromeWindow
{
    private readonly UpdateViewModel _viewModel;
    // 强更版不可被关闭（无标题栏按钮 + Esc/Alt+F4 屏蔽），仅"退出程序"按钮可放行。
    private bool _allowClose;

    public UpdateWindow(VersionInfo info, UpdateService updates)
    {
        InitializeComponent();
        _viewModel = new UpdateViewModel(info, updates);
        DataContext = _viewModel;

        if (_viewModel.Enforced)
        {
            ShowClose = false;
            LaterBtn.Content = "退出程序";
            LaterBtn.Visibility = Visibility.Visible;
            PreviewKeyDown += SwallowEscape;
            Closing += (_, e) => e.Cancel = !_allowClose;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.Cancel();
        base.OnClosed(e);
    }

    private static void SwallowEscape(object sender, KeyEventArgs e)
    {
        // WPF reports Alt+F4 as Key.System with SystemKey F4, so both that and Escape are marked
        // handled.
        if (e.Key == Key.Escape || (e.Key == Key.System && e.SystemKey == Key.F4))
            e.Handled = true;
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Enforced)
        {
            // 强更版没有"稍后安装"，这里只剩"退出程序"
            _allowClose = true;
            Application.Current.Shutdown();
        }
        else DialogResult = false; // 用户主动忽略
    }
}
