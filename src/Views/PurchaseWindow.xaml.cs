/*
 * Shows a purchase dialog backed by a PurchaseViewModel and closes with a true result when the
 * view model raises Paid.
 */
using ObneTix.App.Services;
using ObneTix.App.ViewModels;

namespace ObneTix.App.Views;

/// <summary>购买对话框：支付完成后自动关闭。</summary>
public partial class PurchaseWindow : ChromeWindow
{
    private readonly PurchaseViewModel _vm;
    private bool _closed;

    public PurchaseWindow(AppServices services, string? alert = null)
    {
        InitializeComponent();
        _vm = new PurchaseViewModel(services.Api) { Alert = alert ?? "" };
        DataContext = _vm;
        _vm.Paid += OnPaid;
        Closed += (_, _) => { _closed = true; _vm.Stop(); };
    }

    private void OnPaid()
    {
        // Ignores Paid once the window has closed, since a closed window no longer takes a dialog
        // result.
        if (_closed) return;
        DialogResult = true;
    }
}
