/*
 * Watches for user inactivity while someone is logged in and forces a logout after the configured
 * idle time. A one-second timer calls OnTick, which reads the policy, computes idle time through
 * UserAutoLogoutRules and decides whether to do nothing, show a countdown or time out. Login
 * events, or direct calls to NotifyLoggedIn and NotifyLoggedOut, start and stop the timer and
 * reset the shared flags under _gate. Configure must run before any tick has an effect. The
 * countdown dialog and the timeout callback run outside the lock, and a session generation number
 * stops a stale countdown from ending a newer session.
 */
using System;
using System.Threading;
using System.Windows;
using Plugin.Platform.Security.Cfg;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Plugin.SDK.Registration;
using Prism.Events;
using SDM.Core.Events;

namespace Plugin.Platform.Security.Services;

/// <summary>
/// 登录空闲监视服务：周期性比较系统输入 tick 与活跃底线，空闲超出
/// Security:Policy IdleTimeoutMinutes 后触发超时回调（强制登出）。仅登录态生效；
/// 登录/登出时复位活跃底线与未完结的超时请求，避免重登后立刻误判或锁死。
/// </summary>
[Singleton]
public sealed class UserAutoLogoutMonitor : IDisposable
{
    private readonly WindowsUserActivityReader _lastInput;
    private readonly ICfgFile _cfgFile;
    private readonly ILogService _logger;
    private readonly IDisposable? _loginSubscription;
    private readonly object _gate = new();

    private Timer? _timer;
    /// <summary>
    /// Input older than this tick is ignored. It is set at login and again when the user dismisses
    /// the countdown.
    /// </summary>
    private uint _activityFloorTick;
    /// <summary>
    /// True only while logged in and no timeout has fired; OnTick returns early when it is false.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Keeps the countdown from opening again on each tick while it is shown.
    /// </summary>
    private bool _warningActive;
    /// <summary>
    /// Ensures the timeout callback runs at most once until the next login or logout resets it.
    /// </summary>
    private bool _timeoutRequested;
    /// <summary>Bumped at every login and logout, so a countdown can tell that its session ended.</summary>
    private int _sessionGeneration;
    private Action? _onIdleTimeout;
    private AutoLogoutWarningService? _warningPresenter;

    /// <summary>
    /// 构造监视服务（构造期订阅登录/登出事件，复位活跃底线与超时标志）。
    /// </summary>
    public UserAutoLogoutMonitor(
        WindowsUserActivityReader lastInput,
        ICfgFile cfgFile,
        ILogService logger,
        IEventAggregator? eventBus = null)
    {
        _lastInput = lastInput;
        _cfgFile = cfgFile;
        _logger = logger;
        // The event bus is optional. Without it, the caller must call NotifyLoggedIn and
        // NotifyLoggedOut directly.
        _loginSubscription = eventBus?.GetEvent<PubSubEvent<LoginStateChangedEvent>>()
            .Subscribe(OnLoginStateChanged);
    }

    /// <summary>
    /// 配置超时回调与提醒服务（仅 Configure 之后监视才真正生效）。
    /// </summary>
    /// <param name="onIdleTimeout">空闲超时回调（强退登出）。</param>
    /// <param name="warningPresenter">超时前倒计时提醒服务。</param>
    public void Configure(Action onIdleTimeout, AutoLogoutWarningService warningPresenter)
    {
        lock (_gate)
        {
            _onIdleTimeout = onIdleTimeout ?? throw new ArgumentNullException(nameof(onIdleTimeout));
            _warningPresenter = warningPresenter ?? throw new ArgumentNullException(nameof(warningPresenter));
        }
    }

    /// <summary>
    /// 登录/登出状态变化回调：登录复位活跃底线并启动监视，登出停止监视。
    /// </summary>
    private void OnLoginStateChanged(LoginStateChangedEvent e)
    {
        // A null user means logout.
        if (e.User != null)
        {
            NotifyLoggedIn();
        }
        else
        {
            NotifyLoggedOut();
        }
    }

    /// <summary>
    /// 登录态开始：复位活跃底线与超时标志，启动定时监视。
    /// </summary>
    public void NotifyLoggedIn()
    {
        lock (_gate)
        {
            // Resetting the floor to now means any inactivity before login does not count toward
            // the timeout.
            _activityFloorTick = _lastInput.GetCurrentTick();
            _warningActive = false;
            _timeoutRequested = false;
            _running = true;
            _sessionGeneration++;
            // Tests set DisableBackgroundTimer and drive ticks through PollForTests instead.
            if (!DisableBackgroundTimer)
            {
                // The timer is created once. Change restarts it after NotifyLoggedOut paused it,
                // with the first tick 1 s later and then one tick per second.
                _timer ??= new Timer(OnTick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                _timer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
        }
    }

    /// <summary>
    /// 登出后停止监视（无登录态则始终不处理，重登时靠 NotifyLoggedIn 复位底线）。
    /// </summary>
    public void NotifyLoggedOut()
    {
        lock (_gate)
        {
            _running = false;
            _warningActive = false;
            _timeoutRequested = false;
            _sessionGeneration++;
            // The timer is paused, not disposed, so the next login can reuse it.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    internal bool DisableBackgroundTimer { get; set; }

    /// <summary>
    /// 测试用轮询入口（等价于一次定时器触发）。
    /// </summary>
    internal void PollForTests() => OnTick(null);

    /// <summary>
    /// 定时检查：计算当前空闲时长，进入提醒窗口时弹出倒计时，超出策略阈值则触发一次超时回调。
    /// </summary>
    private void OnTick(object? _)
    {
        Action? timeoutCallback = null;
        AutoLogoutWarningService? warningPresenter = null;
        var warningSeconds = 0;
        var enteredWarning = false;
        var generation = 0;
        lock (_gate)
        {
            // Nothing happens before Configure, after logout, or once a timeout has been
            // requested.
            if (!_running || _timeoutRequested || _onIdleTimeout == null)
            {
                return;
            }

            // The policy is read on every tick, so configuration changes apply without a restart.
            var policy = ReadPolicy();
            var idle = UserAutoLogoutRules.ComputeIdle(
                _lastInput.GetCurrentTick(), _lastInput.GetLastInputTick(), _activityFloorTick);
            // Passing true is correct here because _running is true only while logged in.
            var verdict = UserAutoLogoutRules.Evaluate(
                true, idle, policy.IdleTimeoutMinutes, policy.IdleWarningSeconds, _warningActive);

            if (verdict == UserAutoLogoutDecision.Timeout)
            {
                // These flags are set inside the lock so later ticks return early and the callback
                // runs once.
                _timeoutRequested = true;
                _running = false;
                timeoutCallback = _onIdleTimeout;
            }
            else if (verdict == UserAutoLogoutDecision.EnterWarning)
            {
                _warningActive = true;
                enteredWarning = true;
                // For example, a 1-minute timeout with 90 warning seconds is clamped to a
                // 59-second countdown.
                warningSeconds = UserAutoLogoutRules.ResolveWarningSeconds(
                    policy.IdleTimeoutMinutes, policy.IdleWarningSeconds);
                warningPresenter = _warningPresenter;
                generation = _sessionGeneration;
            }
        }

        if (timeoutCallback != null)
        {
            InvokeTimeout(timeoutCallback);
            return;
        }

        if (!enteredWarning || warningPresenter == null)
        {
            return;
        }

        if (warningSeconds <= 0)
        {
            // 提醒时长为 0：无提示空间，直接执行超时登出。
            lock (_gate)
            {
                // The lock was released above, so this re-check keeps a concurrent timeout or
                // logout from running the callback a second time.
                if (_timeoutRequested || _onIdleTimeout == null) return;
                _timeoutRequested = true;
                _running = false;
                _warningActive = false;
                timeoutCallback = _onIdleTimeout;
            }
            InvokeTimeout(timeoutCallback);
            return;
        }

        try
        {
            // ShowCountdown may block for the whole countdown; a login or logout during that time
            // clears the flags and bumps the generation, which is checked again below.
            var shouldCancel = warningPresenter.ShowCountdown(warningSeconds, _lastInput);
            // True means the user became active. Moving the floor to now restarts idle time from
            // zero, and clearing _warningActive allows a later countdown.
            if (shouldCancel)
            {
                lock (_gate)
                {
                    _activityFloorTick = _lastInput.GetCurrentTick();
                    _warningActive = false;
                }
                return;
            }
        }
        catch (Exception ex)
        {
            // 提醒对话框异常：保守按超时处理（与登出后果一致）
            _logger.Warn($"空闲超时提醒对话框异常，按超时退出: {ex.Message}");
        }

        lock (_gate)
        {
            // A logout, a new login or a timeout during the countdown has already handled this, so
            // the callback is not run twice and never ends a later session.
            if (_timeoutRequested || generation != _sessionGeneration || _onIdleTimeout == null)
            {
                _warningActive = false;
                return;
            }

            _timeoutRequested = true;
            _running = false;
            _warningActive = false;
            timeoutCallback = _onIdleTimeout;
        }

        InvokeTimeout(timeoutCallback);
    }

    private void InvokeTimeout(Action timeoutCallback)
    {
        try
        {
            // Exceptions are logged and not rethrown, so a failing callback does not escape the
            // timer thread. _timeoutRequested stays true, so there is no retry before the next
            // login.
            timeoutCallback();
        }
        catch (Exception ex)
        {
            _logger.Warn($"空闲超时登出回调失败: {ex.Message}");
        }
    }

    private SecurityPolicyOptions ReadPolicy()
    {
        try
        {
            return _cfgFile.LoadSection<SecurityPolicyOptions>(
                "Security.json", "Policy", CfgScope.Auto);
        }
        catch (Exception ex)
        {
            _logger.Warn($"读取 Security:Policy 失败，空闲监视使用默认值: {ex.Message}");
            // If reading the policy fails, the default options are used for this tick only.
            return new SecurityPolicyOptions();
        }
    }

    /// <summary>
    /// 释放登录事件订阅与定时器。
    /// </summary>
    public void Dispose()
    {
        // Unsubscribing first stops login events from restarting the timer while it is being
        // disposed.
        _loginSubscription?.Dispose();
        lock (_gate)
        {
            _running = false;
            // Disposing the timer also stops future ticks.
            _timer?.Dispose();
            _timer = null;
        }
    }
}
