/*
 * Main window that turns MainViewModel request events into dialogs and shell actions, and owns the
 * tray icon and the periodic update check. The view model raises events such as sign-in, file
 * picking or quota alerts. The handlers here show modal windows and pass the results back to the
 * view model. Closing takes two passes: the first Closing is cancelled while work is stopped
 * asynchronously, then _forceClose lets a second Close through. Startup work runs once in Loaded,
 * and the update timer follows the AutoCheckUpdate setting.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObneTix.App.Models;
using ObneTix.App.Services;
using ObneTix.App.ViewModels;
using WinForms = System.Windows.Forms;

namespace ObneTix.App.Views
{
    public partial class MainWindow : ChromeWindow
    {
        private readonly AppServices _services;
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// The timer runs only while AutoCheckUpdate is on; it is started in OnLoaded and started
        /// or stopped after settings are saved.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(6) };
        private WinForms.NotifyIcon? _tray;
        /// <summary>
        /// _loaded keeps OnLoaded from running twice; _checkingUpdate stops timer and menu checks
        /// from overlapping.
        /// </summary>
        private bool _trayHintShown, _loaded, _checkingUpdate;
        /// <summary>
        /// _closing marks shutdown in progress; _exitRequested skips the active-work prompt;
        /// _forceClose lets the second Close go through.
        /// </summary>
        private bool _closing, _exitRequested, _forceClose;
        private bool _purchaseOpen;
        /// <summary>
        /// Holds the last non-forced version the user was shown; silent checks skip it, while
        /// manual checks show it again.
        /// </summary>
        private string _skippedVersion = "";

        public MainWindow(AppServices services)
        {
            _services = services;
            _viewModel = new MainViewModel(services);
            InitializeComponent();
            DataContext = _viewModel;
            _viewModel.SignInRequested += OnSignIn;
            _viewModel.PickFilesRequested += OnPickFiles;
            _viewModel.ConfirmFileRequested += OnConfirmFile;
            _viewModel.SettingsRequested += OnSettings;
            _viewModel.UpdateRequested += OnUpdate;
            _viewModel.PurchaseRequested += OnPurchase;
            _viewModel.QuotaAlertRequested += OnQuotaAlert;
            _viewModel.SignOutRequested += OnSignOut;
            _viewModel.OpenUrlRequested += LoginWindow.OpenUrl;
            _viewModel.OpenFolderRequested += OpenFolder;
            _viewModel.PropertyChanged += OnViewModelChanged;
            Loaded += OnLoaded;
            Closing += OnClosing;
            // Timer checks are silent: "up to date", timeouts and API errors show nothing.
            _updateTimer.Tick += async (_, _) => await CheckUpdateAsync(silentWhenCurrent: true);
            SetUpTray();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Initialization and the first update check happen once, even if Loaded is raised
            // again.
            if (_loaded) return;
            _loaded = true;
            await _viewModel.InitializeAsync();
            // The first check runs at once; the timer's first tick comes six hours later.
            if (_viewModel.Settings.AutoCheckUpdate)
            {
                _updateTimer.Start();
                await CheckUpdateAsync(silentWhenCurrent: true);
            }
        }

        private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only ActiveCount changes matter here; with no TaskbarItemInfo set, nothing is
            // updated.
            if (e.PropertyName != nameof(MainViewModel.ActiveCount)) return;
            if (TaskbarItemInfo is { } info)
                info.ProgressState = _viewModel.ActiveCount > 0
                    ? System.Windows.Shell.TaskbarItemProgressState.Indeterminate
                    : System.Windows.Shell.TaskbarItemProgressState.None;
        }

        private void OnUserMenu(object sender, RoutedEventArgs e) => DropDown(sender);

        private static void DropDown(object sender)
        {
            // Anything other than a Button with a ContextMenu is ignored; the menu opens directly
            // below the button.
            if (sender is not Button { ContextMenu: { } menu } button) return;
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private async void OnSignIn()
        {
            var login = new LoginWindow(_services) { Owner = this };
            // Sign-in is completed only when the login dialog returned true, which happens after
            // LoggedIn.
            if (login.ShowDialog() == true) await _viewModel.CompleteSignInAsync();
        }

        private async void OnPurchase() => await OpenPurchaseAsync(null);
        /// <summary>
        /// Called from a synchronous event, so the task is discarded rather than awaited.
        /// </summary>
        private void OnQuotaAlert(string message) => _ = OpenPurchaseAsync(message);

        // 配额提示原样交给购买窗口。
        private async System.Threading.Tasks.Task OpenPurchaseAsync(string? alert)
        {
            // Stops a second purchase window, for example a quota alert arriving while one is
            // already open; the finally clears the flag even if the refresh throws.
            if (_purchaseOpen) return;
            _purchaseOpen = true;
            try
            {
                var purchase = new PurchaseWindow(_services, alert) { Owner = this };
                if (purchase.ShowDialog() == true) await _viewModel.RefreshAfterPurchaseAsync();
            }
            finally { _purchaseOpen = false; }
        }

        private void OnPickFiles(FilePickerViewModel picker)
        {
            // A request can arrive while the window is hidden in the tray or minimized; restoring
            // it first gives the modal dialog a visible owner.
            if (!IsVisible || WindowState == WindowState.Minimized) Restore();
            var dialog = new FilePickerWindow(picker) { Owner = this };
            // The task id and source fingerprint go back unchanged with the picked files and
            // destination; cancelling tells the view model the selection was dropped.
            if (dialog.ShowDialog() == true)
                _viewModel.AddDownloads(picker.TaskId, picker.SourceFingerprint, picker.Picked, picker.DestinationDir);
            else
                _viewModel.SelectionCancelled();
        }

        private void OnConfirmFile(SingleFileConfirmViewModel confirmation)
        {
            if (!IsVisible || WindowState == WindowState.Minimized) Restore();
            var dialog = new SingleFileConfirmWindow(confirmation) { Owner = this };
            if (dialog.ShowDialog() == true)
                _viewModel.AddDownloads(confirmation.TaskId, confirmation.SourceFingerprint, new[] { confirmation.File }, confirmation.DestinationDir);
            else
                _viewModel.SelectionCancelled();
        }

        private void OnSettings()
        {
            var dialog = new SettingsWindow(_viewModel.Settings) { Owner = this };
            // Only an OK result saves, after which the timer follows the saved AutoCheckUpdate
            // flag.
            if (dialog.ShowDialog() != true) return;
            try
            {
                _viewModel.SaveSettings();
                if (_viewModel.Settings.AutoCheckUpdate) _updateTimer.Start();
                else _updateTimer.Stop();
            }
            catch (Exception ex)
            {
                // A failed save shows a warning and leaves the timer as it was.
                System.Windows.MessageBox.Show(this, "设置未能保存：\n" + ex.Message, "下载设置", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// A manual check reports "up to date", timeouts and API errors, and ignores the skipped
        /// version.
        /// </summary>
        private async void OnUpdate() => await CheckUpdateAsync(false);

        private async System.Threading.Tasks.Task CheckUpdateAsync(bool silentWhenCurrent)
        {
            if (_checkingUpdate) return;
            _checkingUpdate = true;
            try
            {
                // Caps the check at 45 seconds; the cancellation lands in the
                // OperationCanceledException catch.
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(45));
                var update = await _services.Updates.CheckAsync(timeout.Token);
                // The window may have started closing during the await; in that case no dialog is
                // shown.
                if (_closing) return;
                if (update is null)
                {
                    if (!silentWhenCurrent)
                        System.Windows.MessageBox.Show(this, "已经是最新版本。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Example: after the user dismisses non-forced version X, timer checks returning X
                // stay silent, while a newer version Y opens the dialog again.
                if (silentWhenCurrent && string.Equals(_skippedVersion, update.Newversion, StringComparison.Ordinal)) return;
                // For a forced update (Enforce == 1), _exitRequested is set before the dialog so a
                // later close skips the active-work prompt; forced versions are never recorded as
                // skipped.
                if (update.Enforce == 1) _exitRequested = true;
                new UpdateWindow(update, _services.Updates) { Owner = this }.ShowDialog();
                if (update.Enforce != 1) _skippedVersion = update.Newversion;
            }
            catch (OperationCanceledException)
            {
                if (!_closing && !silentWhenCurrent)
                    System.Windows.MessageBox.Show(this, "检查更新超时，请稍后重试。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (ApiException ex)
            {
                if (!_closing && !silentWhenCurrent)
                    System.Windows.MessageBox.Show(this, ex.Message, "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { _checkingUpdate = false; }
        }

        private async void OnSignOut()
        {
            var result = System.Windows.MessageBox.Show(this,
                "退出登录会清空当前下载队列，但磁盘上的断点文件会保留。确定退出吗？",
                "退出登录", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.OK) await _viewModel.SignOutLocalAsync();
        }

        private void OpenFolder(string directory)
        {
            try
            {
                // The directory is created first, so a download folder not used yet still opens;
                // UseShellExecute hands the path to the shell.
                Directory.CreateDirectory(directory);
                Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
            }
            catch (Exception)
            { System.Windows.MessageBox.Show(this, "打不开这个目录：\n" + directory, "ObneTix", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void SetUpTray()
        {
            var menu = new WinForms.ContextMenuStrip();
            menu.Items.Add("显示主窗口", null, (_, _) => Restore());
            menu.Items.Add(new WinForms.ToolStripSeparator());
            // Tray exit sets _exitRequested, so OnClosing goes straight to shutdown without the
            // active-work prompt.
            menu.Items.Add("退出迅盘", null, (_, _) => { _exitRequested = true; Close(); });
            _tray = new WinForms.NotifyIcon
            {
                Icon = BuildIcon(),
                Text = "迅盘",
                Visible = true,
                ContextMenuStrip = menu
            };
            _tray.DoubleClick += (_, _) => Restore();
            // Minimizing hides to the tray only when MinimizeToTray is set; the three-second
            // balloon hint appears once per run.
            StateChanged += (_, _) =>
            {
                if (WindowState != WindowState.Minimized || !_viewModel.Settings.MinimizeToTray) return;
                Hide();
                if (!_trayHintShown)
                {
                    _trayHintShown = true;
                    _tray.ShowBalloonTip(3000, "迅盘继续在后台下载", "双击托盘图标回到主窗口。", WinForms.ToolTipIcon.None);
                }
            };
        }

        private void Restore()
        {
            Show();
            // The window is shown before its state is reset, so a hidden, minimized window comes
            // back at normal size and is then brought to the front.
            WindowState = WindowState.Normal;
            Activate();
        }

        private async void OnClosing(object? sender, CancelEventArgs e)
        {
            // Second pass, reached through the Close in the finally below: the tray icon is
            // removed and the close proceeds.
            if (_forceClose)
            {
                DisposeTray();
                return;
            }
            // The first pass always cancels because StopAsync cannot finish inside this handler;
            // the cancel takes effect before the first await returns control.
            e.Cancel = true;
            // Repeated close requests during shutdown are ignored.
            if (_closing) return;
            if (!_exitRequested && _viewModel.HasActiveWork)
            {
                // Yes hides to the tray with work still running, Cancel keeps the window, and No
                // falls through to a full exit.
                var answer = System.Windows.MessageBox.Show(this, "仍有任务在处理。选择“是”最小化到托盘继续；选择“否”退出并保留断点；选择“取消”留在窗口。", "迅盘", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Yes) { Hide(); return; }
                if (answer == MessageBoxResult.Cancel) return;
            }
            _closing = true;
            _updateTimer.Stop();
            // An InvalidOperationException from Hide or Close is ignored so the remaining shutdown
            // steps still run.
            try { Hide(); } catch (InvalidOperationException) { }
            try { await _viewModel.StopAsync(); }
            finally
            {
                // The finally runs even if StopAsync throws, so the tray is removed and the second
                // Close is still attempted.
                _forceClose = true;
                DisposeTray();
                try { Close(); } catch (InvalidOperationException) { }
            }
        }

        private void DisposeTray()
        {
            // Returns once the icon is disposed, so both close paths can call it.
            if (_tray is null) return;
            // The icon is hidden first so it leaves the notification area at once.
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }

        // 把应用图标渲染成 32px 位图，经 GDI 取 HICON 给托盘。
        private static System.Drawing.Icon BuildIcon()
        {
            // Both resources come from application resources, and FindResource throws if either is
            // missing.
            var geometry = (Geometry)System.Windows.Application.Current.FindResource("IcoBolt");
            var brush = (Brush)System.Windows.Application.Current.FindResource("Cyan");
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var bounds = geometry.Bounds;
                // Fits the longer side to 26 px and centres it at (16,16). Example: bounds 0..52
                // by 0..40 give scale 0.5 and a translation of (3,6), so the shape covers 3..29 by
                // 6..26.
                var scale = 26 / Math.Max(bounds.Width, bounds.Height);
                dc.PushTransform(new TranslateTransform(16 - (bounds.X + bounds.Width / 2) * scale, 16 - (bounds.Y + bounds.Height / 2) * scale));
                // The outer translate applies after the inner scale, so the geometry is scaled
                // first and then moved; the two Pops undo both.
                dc.PushTransform(new ScaleTransform(scale, scale));
                dc.DrawGeometry(brush, null, geometry);
                dc.Pop();
                dc.Pop();
            }
            // At 96 DPI one unit equals one pixel, so the 32-unit layout above fills the 32×32
            // bitmap.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder
            {
                Frames = { System.Windows.Media.Imaging.BitmapFrame.Create(bitmap) }
            };
            using var stream = new MemoryStream();
            // The PNG round trip through memory turns the WPF bitmap into a GDI Bitmap with its
            // alpha intact.
            encoder.Save(stream);
            stream.Position = 0;
            using var raster = new System.Drawing.Bitmap(stream);
            var handle = raster.GetHicon();
            // The clone does not rely on the GetHicon handle, so that handle can be destroyed
            // right after.
            try { return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(handle).Clone(); }
            finally { NativeMethods.DestroyIcon(handle); }
        }
    }
}
