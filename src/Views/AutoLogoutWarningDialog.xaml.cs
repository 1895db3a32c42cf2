/*
 * Shows a logout countdown and ends the dialog with a result. The constructor records the
 * last-input tick, and a one-second timer compares each new reading against it. Newer input ends
 * with Continued true, and reaching zero ends with false; the continue button also ends with true.
 */
using System.Windows;
using System.Windows.Threading;
using Plugin.Platform.Security.Services;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Security.Views;

/// <summary>空闲警告：倒计时期间若检测到键鼠活动可取消自动退出（与系统锁定区分）。</summary>
public partial class AutoLogoutWarningDialog : ThemedWindow
{
    private readonly WindowsUserActivityReader _lastInput;
    private readonly uint _inputTickAtOpen;
    private readonly DispatcherTimer _timer;
    private int _remainingSeconds;

    public AutoLogoutWarningDialog(int countdownSeconds, WindowsUserActivityReader lastInput)
    {
        InitializeComponent();
        _lastInput = lastInput;
        // Clamped so a zero or negative countdown still lasts one tick.
        _remainingSeconds = Math.Max(1, countdownSeconds);
        _inputTickAtOpen = lastInput.GetLastInputTick();
        UpdateMessage();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTimerTick;
        // The timer starts only once the window is shown and stops when it closes.
        Loaded += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>true：用户选择继续/或检测到新输入（应重置计时器）；false：确认退出</summary>
    public bool Continued { get; private set; }

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        Continued = true;
        DialogResult = true;
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        // Input is checked before the decrement, so activity during the last second still cancels
        // logout.
        if (UserAutoLogoutRules.TickIsNewer(_lastInput.GetLastInputTick(), _inputTickAtOpen))
        {
            Continued = true;
            DialogResult = true;
            return;
        }

        // With 3 seconds, the ticks show 2 and then 1, and the third tick reaches 0 and closes
        // with false.
        _remainingSeconds--;
        if (_remainingSeconds <= 0)
        {
            Continued = false;
            DialogResult = false;
            return;
        }

        UpdateMessage();
    }

    private void UpdateMessage()
    {
        var fmt = Loc.T("Security.IdleTimeoutMessage", "因长时间无操作，将在 {0} 秒后退出登录");
        MessageText.Text = string.Format(fmt, _remainingSeconds);
    }
}
