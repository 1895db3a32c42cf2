/*
 * Shows a modal auto-logout countdown dialog on the WPF UI thread and reports whether the user
 * chose to continue, with a lock-guarded flag that keeps callers from opening a second dialog.
 */
using System.Windows;
using Plugin.Platform.Security.Views;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Security.Services;

[Singleton]
public sealed class AutoLogoutWarningService
{
    private readonly object _gate = new();
    private bool _open;

    public bool ShowCountdown(int countdownSeconds, WindowsUserActivityReader lastInput)
    {
        lock (_gate)
        {
            // A call that arrives while a dialog is already up returns true at once and shows no
            // second dialog.
            if (_open) return true;
            _open = true;
        }

        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return false;
            if (dispatcher.CheckAccess())
                return ShowCore(countdownSeconds, lastInput);
            // Invoke blocks the calling background thread until the modal dialog closes, then
            // hands back its result.
            return dispatcher.Invoke(() => ShowCore(countdownSeconds, lastInput));
        }
        finally
        {
            lock (_gate) _open = false;
        }
    }

    private static bool ShowCore(int countdownSeconds, WindowsUserActivityReader lastInput)
    {
        var dialog = new AutoLogoutWarningDialog(countdownSeconds, lastInput);
        var owner = Application.Current?.MainWindow;
        if (owner is not null && owner.IsLoaded)
            dialog.Owner = owner;
        return dialog.ShowDialog() == true && dialog.Continued;
    }
}
