/*
 * Login dialog that builds its own LoginViewModel from the shared API and token store and starts
 * it on construction. It closes with DialogResult true when the view model raises LoggedIn.
 * OpenUrl is shared with the main window for opening links in the default browser.
 */
using System;
using System.Diagnostics;
using System.Windows;
using ObneTix.App.Services;
using ObneTix.App.ViewModels;

namespace ObneTix.App.Views
{
    public partial class LoginWindow : ChromeWindow
    {
        private readonly LoginViewModel _vm;
        /// <summary>
        /// Set on close so a late LoggedIn does not assign DialogResult on a window that is already
        /// closed.
        /// </summary>
        private bool _closed;

        public LoginWindow(AppServices services)
        {
            InitializeComponent();
            _vm = new LoginViewModel(services.Api, services.TokenStore);
            DataContext = _vm;
            _vm.LoggedIn += OnLoggedIn;
            _vm.OpenUrlRequested += OpenUrl;
            _vm.Start();
            // On close, the view model is stopped and the URL handler unhooked; LoggedIn stays
            // subscribed and is guarded by _closed instead.
            Closed += (_, _) => { _closed = true; _vm.OpenUrlRequested -= OpenUrl; _vm.Stop(); };
        }

        private void OnLoggedIn()
        {
            if (!_closed) DialogResult = true;
        }

        internal static void OpenUrl(string url)
        {
            // If the shell cannot open the URL, the user is shown it to visit by hand.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { MessageBox.Show("无法打开浏览器，请手动访问：\n" + url, "ObneTix", MessageBoxButton.OK, MessageBoxImage.Information); }
        }
    }
}
