/*
 * Dialog over a FilePickerViewModel that reports through DialogResult: confirm gives true and
 * cancel gives false. The folder button writes the chosen path back into the view model's
 * destination.
 */
using System.Windows;
using ObneTix.App.ViewModels;
using Microsoft.Win32;

namespace ObneTix.App.Views
{
    public partial class FilePickerWindow : ChromeWindow
    {
        public FilePickerWindow(FilePickerViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;
        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

        // 选择本次下载的目标目录。
        private void OnPickFolder(object sender, RoutedEventArgs e)
        {
            // Does nothing if the DataContext is not a picker view model.
            if (DataContext is not FilePickerViewModel vm) return;
            var dialog = new OpenFolderDialog { Title = "选择本次下载目录", InitialDirectory = vm.DestinationDir };
            // A cancelled folder dialog leaves DestinationDir unchanged.
            if (dialog.ShowDialog(this) == true) vm.DestinationDir = dialog.FolderName;
        }
    }
}
