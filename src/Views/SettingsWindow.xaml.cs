/*
 * Hosts the settings dialog over a SettingsViewModel built from the live settings, with every edit
 * made on its Draft.
 */
using System.Windows;
using Microsoft.Win32;
using ObneTix.App.ViewModels;

namespace ObneTix.App.Views;

public partial class SettingsWindow : ChromeWindow
{
    private readonly SettingsViewModel _vm;

    public SettingsWindow(AppSettings live)
    {
        InitializeComponent();
        _vm = new SettingsViewModel(live);
        DataContext = _vm;
    }

    private void OnPickFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择下载目录",
            InitialDirectory = _vm.Draft.DownloadDir
        };
        if (dialog.ShowDialog(this) == true)
            _vm.Draft.DownloadDir = dialog.FolderName;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Apply runs before DialogResult is set, because setting it closes the dialog; OnCancel
        // closes without calling Apply.
        _vm.Apply();
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
