/*
 * Checks idle logout. UserAutoLogoutMonitor is polled by hand against TestActivityReader's fake
 * millisecond ticks, and the pure rules in UserAutoLogoutRules and PasswordExpiryRules are called
 * directly. The background timer is off, so each PollForTests call is the only time the monitor
 * reads the ticks and may end the session. Tests move Reader.Now and Reader.LastInput to set the
 * idle time. OneMinute sets a one-minute timeout with no warning, so a poll past the limit logs
 * out at once.
 */
using Plugin.Platform.Security.Cfg;
using Plugin.Platform.Security.Services;
using SDM.Core.Abstractions;
using Xunit;

namespace Plugin.Platform.Security.Tests;

public sealed class IdleLogoutTests
{
    private static readonly SecurityPolicyOptions OneMinute = new() { IdleTimeoutMinutes = 1, IdleWarningSeconds = 0 };

    [Fact]
    public async Task IdleUser_IsLoggedOutOnceWhenTheTimeoutIsReached()
    {
        using var host = await TestHost.StartAsync(OneMinute);
        await host.Session.LoginWithPolicyAsync("admin", "admin");

        // LastInput stays 0. Measured from it, idle would already pass a minute, so idle is
        // counted from the login here. 59,999 ms is one short of the limit.
        host.Reader.Now += 59_999;
        host.Monitor.PollForTests();
        Assert.True(host.Session.IsLoggedIn);

        // One more millisecond reaches exactly 60,000 ms and logs out, so the limit is inclusive.
        host.Reader.Now += 1;
        host.Monitor.PollForTests();
        Assert.False(host.Session.IsLoggedIn);

        // A later poll with no one logged in writes no second IdleLogout row.
        host.Reader.Now += 120_000;
        host.Monitor.PollForTests();
        Assert.Equal(["User.IdleLogout:admin:Success"], await host.AuditActionsAsync("User.IdleLogout"));
    }

    [Fact]
    public async Task InputAfterLogin_KeepsTheSessionAndPollsAfterLogoutDoNothing()
    {
        using var host = await TestHost.StartAsync(OneMinute);
        await host.Session.LoginWithPolicyAsync("admin", "admin");

        // Input comes 50 s after the login tick, so at 70 s the idle time is only 20 s.
        host.Reader.LastInput = host.Reader.Now + 50_000;
        host.Reader.Now += 70_000;
        host.Monitor.PollForTests();
        Assert.True(host.Session.IsLoggedIn);

        await host.Session.LogoutAsync();
        // After an explicit logout, even ten idle minutes write no IdleLogout row.
        host.Reader.Now += 600_000;
        host.Monitor.PollForTests();
        Assert.Empty(await host.AuditActionsAsync("User.IdleLogout"));
    }

    [Fact]
    public async Task LoginDuringTheCountdown_IsNotEndedWhenTheCountdownCloses()
    {
        using var host = await TestHost.StartAsync(new SecurityPolicyOptions { IdleTimeoutMinutes = 1, IdleWarningSeconds = 10 });
        // The countdown dialog can't open here, so the monitor warns and ends the countdown; the
        // user logs in again meanwhile.
        var log = new WarnLog(() => host.Session.LoginWithPolicyAsync("admin", "admin").Wait());
        // A second monitor uses WarnLog, so its first Warn call logs the user in again. The host's
        // own monitor is not polled in this test.
        using var monitor = new UserAutoLogoutMonitor(host.Reader, host.Cfg, log, host.Events) { DisableBackgroundTimer = true };
        // A timeout ends the session through the session's LogoutForIdleTimeout.
        monitor.Configure(host.Session.LogoutForIdleTimeout, new AutoLogoutWarningService());
        await host.Session.LoginWithPolicyAsync("admin", "admin");

        // 50 s idle against a 60 s timeout with a 10 s warning reaches the warning point.
        host.Reader.Now += 50_000;
        monitor.PollForTests();
        // The login made during the countdown survives, and no idle logout is audited.
        Assert.True(host.Session.IsLoggedIn);
        Assert.Empty(await host.AuditActionsAsync("User.IdleLogout"));
    }

    [Fact]
    public void Evaluate_IsOffWithoutLoginOrTimeoutAndWarnsOnceBeforeTimingOut()
    {
        var minute = TimeSpan.FromMinutes(1);
        // The arguments, as the cases use them, are: logged in, idle time, timeout minutes,
        // warning seconds, and whether the warning is already shown. A logged-out user or a
        // timeout of 0 minutes gives None.
        Assert.Equal(UserAutoLogoutDecision.None, UserAutoLogoutRules.Evaluate(false, minute, 1, 0, false));
        Assert.Equal(UserAutoLogoutDecision.None, UserAutoLogoutRules.Evaluate(true, minute, 0, 0, false));
        // At the full minute, the decision is Timeout even while the warning shows.
        Assert.Equal(UserAutoLogoutDecision.Timeout, UserAutoLogoutRules.Evaluate(true, minute, 1, 10, true));
        Assert.Equal(UserAutoLogoutDecision.None, UserAutoLogoutRules.Evaluate(true, TimeSpan.FromSeconds(59), 1, 0, false));
        // With a 10 s warning, 49 s is still quiet and 50 s (60 minus 10) enters the warning.
        Assert.Equal(UserAutoLogoutDecision.None, UserAutoLogoutRules.Evaluate(true, TimeSpan.FromSeconds(49), 1, 10, false));
        Assert.Equal(UserAutoLogoutDecision.EnterWarning, UserAutoLogoutRules.Evaluate(true, TimeSpan.FromSeconds(50), 1, 10, false));
        // Once the warning shows, a later idle time below the timeout gives None again, so the
        // warning is entered only once.
        Assert.Equal(UserAutoLogoutDecision.None, UserAutoLogoutRules.Evaluate(true, TimeSpan.FromSeconds(55), 1, 10, true));
    }

    [Fact]
    public void Ticks_AreComparedAcrossThe32BitWrap()
    {
        // 1,000 ticks before the 32-bit counter wraps to 0.
        const uint beforeWrap = uint.MaxValue - 999;
        // Tick 500 after the wrap is 1,500 ms later than beforeWrap, so it is newer. The reverse
        // is not newer, and neither is an equal tick.
        Assert.True(UserAutoLogoutRules.TickIsNewer(500, beforeWrap));
        Assert.False(UserAutoLogoutRules.TickIsNewer(beforeWrap, 500));
        Assert.False(UserAutoLogoutRules.TickIsNewer(7, 7));
        // Input before the wrap, floor older still: idle counts from the input, across the wrap.
        Assert.Equal(TimeSpan.FromMilliseconds(3_000), UserAutoLogoutRules.ComputeIdle(2_000, beforeWrap, beforeWrap - 5_000));
        // The floor newer than the last input wins.
        Assert.Equal(TimeSpan.FromMilliseconds(1_500), UserAutoLogoutRules.ComputeIdle(2_000, beforeWrap, 500));
    }

    [Fact]
    public void ResolveWarningSeconds_IsClampedBelowTheTimeout()
    {
        // A 0-minute timeout or a negative warning gives 0 warning seconds.
        Assert.Equal(0, UserAutoLogoutRules.ResolveWarningSeconds(0, 30));
        Assert.Equal(0, UserAutoLogoutRules.ResolveWarningSeconds(1, -5));
        Assert.Equal(30, UserAutoLogoutRules.ResolveWarningSeconds(1, 30));
        // 900 s does not fit under a 600 s timeout, so it is cut to one second below it: 599.
        Assert.Equal(599, UserAutoLogoutRules.ResolveWarningSeconds(10, 900));
    }

    [Fact]
    public void PasswordExpiry_IsOffAtZeroDaysCountsNeverChangedAsExpiredAndKeepsTheLimitValid()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0);
        // The arguments are last change, maximum days and now. 0 days turns expiry off, and a
        // password never changed counts as expired once a limit is set.
        Assert.False(PasswordExpiryRules.IsExpired(null, 0, now));
        Assert.True(PasswordExpiryRules.IsExpired(null, 90, now));
        // Exactly 90 days old is still valid, and one tick older is expired.
        Assert.False(PasswordExpiryRules.IsExpired(now.AddDays(-90), 90, now));
        Assert.True(PasswordExpiryRules.IsExpired(now.AddDays(-90).AddTicks(-1), 90, now));
    }

    /// <summary>
    /// Info is dropped, and each Warn runs the given action.
    /// </summary>
    private sealed class WarnLog(Action onWarn) : ILogService
    {
        public void Info(string message) { }

        public void Warn(string message) => onWarn();
    }
}
