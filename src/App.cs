/*
 * Starts the WPF application in one of two modes. When the arguments carry an update-apply
 * request, it applies the update and exits with code 0 or 1 without opening any window. Otherwise
 * it schedules update cleanup, allows only one running instance through a named mutex, logs
 * unhandled UI exceptions to disk, and opens the main window. Closing that window disposes the
 * shared services and shuts the app down.
 */
using System;
using System.IO;
using System.Windows;
using ObneTix.App.Services;
using ObneTix.App.Views;

namespace ObneTix.App
{
    // 启动:命令行参数 → 应用更新;单实例;未处理异常落盘。
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the owned mutex stays referenced for the whole process; a
        /// second launch gets first == false and exits.
        /// </summary>
        private static System.Threading.Mutex? _single;
        private AppServices? _services;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (UpdateApplier.IsApplyRequest(e.Args))
            {
                var success = UpdateApplier.TryApply(e.Args, out var message);
                if (!success) MessageBox.Show(message, "ObneTix 更新失败", MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 1 on failure and 0 on success; the return skips all normal startup.
                Shutdown(success ? 0 : 1);
                return;
            }

            UpdateApplier.ScheduleCleanup(e.Args);
            _single = new System.Threading.Mutex(true, @"Local\ObneTix.SingleInstance", out var first);
            if (!first)
            {
                MessageBox.Show("ObneTix 已经在运行了。", "ObneTix", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            DispatcherUnhandledException += OnUnhandled;
            _services = new AppServices();
            var window = new MainWindow(_services);
            // Closing the main window is what ends the app; the services are disposed once and
            // nulled so a repeated call finds nothing.
            window.Closed += (_, _) =>
            {
                _services?.Dispose();
                _services = null;
                Shutdown();
            };
            MainWindow = window;
            window.Show();
        }

        // 任何没接住的异常都落盘,不让用户只看到“它自己消失了”。
        private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Logging failures are swallowed so the message box and shutdown below still run.
            try
            {
                Directory.CreateDirectory(AppPaths.LocalData);
                File.AppendAllText(AppPaths.CrashLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {e.Exception}{Environment.NewLine}{Environment.NewLine}");
            }
            catch (Exception) { }
            MessageBox.Show("程序遇到问题需要关闭。\n\n" + e.Exception.Message, "ObneTix", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled replaces WPF's default crash with an orderly Shutdown
            // after the log and message.
            e.Handled = true;
            Shutdown();
        }
    }
}
