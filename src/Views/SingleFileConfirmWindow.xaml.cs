/*
 * Confirmation dialog for a single download that lets the user change its destination folder. The
 * caller keeps the view model it passed in and reads its values after ShowDialog returns true.
 */
using System.Windows;
using Microsoft.Win32;
using ObneTix.App.ViewModels;

namespace ObneTix.App.Views;

public partial class SingleFileConfirmWindow : ChromeWindow
{
    private readonly SingleFileConfirmViewModel _viewModel;

    public SingleFileConfirmWindow(SingleFileConfirmViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void OnPickFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择本次下载目录",
            InitialDirectory = _viewModel.DestinationDir
        };
        // Only a confirmed pick replaces DestinationDir, so cancelling the folder picker leaves it
        // unchanged.
        if (dialog.ShowDialog(this) == true)
            _viewModel.DestinationDir = dialog.FolderName;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
