using System;

namespace Plugin.Platform.Security.Services;

/// <summary>
/// 空闲自动登出判定结果。
/// </summary>
public enum UserAutoLogoutDecision
{
    /// <summary>
    /// 本轮无操作。
    /// </summary>
    None,

    /// <summary>
    /// 进入超时前倒计时提醒阶段。
    /// </summary>
    EnterWarning,

    /// <summary>
    /// 超时：强制登出。
    /// </summary>
    Timeout
}

/// <summary>
/// 空闲自动登出的纯决策规则（不含 Win32 / 定时器）：判定超时、推进活跃底线、回绕安全的 tick 比较。
/// 设计要点：
/// 1. 系统 tick 是 32 位、约 49.7 天回绕；统一采用
///    "空闲时长 = 当前 tick 与最近活跃 tick 之差（无符号模运算）"，在回绕后仍正确。
/// 2. "手动触发一次活跃"通过底线推进实现：底线 tick 按 uint32 模运算与活跃 tick 比较
///    （更新的 tick = 模距离更近）；底线之前发生的系统输入不再影响计算。
/// </summary>
public static class UserAutoLogoutRules
{
    /// <summary>
    /// 判定自动登出决策：未登录或阈值非正不处理；进入倒计时窗口先告警；达到阈值超时。
    /// </summary>
    /// <param name="isLoggedIn">当前是否处于登录态。</param>
    /// <param name="idle">当前累计空闲时长（ComputeIdle 已按 tick 模运算给出）。</param>
    /// <param name="idleTimeoutMinutes">超时阈值（分钟）；小于等于 0 表示功能关闭。</param>
    /// <param name="idleWarningSeconds">超时前倒计时提醒秒数；0 表示不提醒。</param>
    /// <param name="warningActive">是否已处于已提醒阶段。</param>
    public static UserAutoLogoutDecision Evaluate(
        bool isLoggedIn,
        TimeSpan idle,
        int idleTimeoutMinutes,
        int idleWarningSeconds,
        bool warningActive)
    {
        if (!isLoggedIn || idleTimeoutMinutes <= 0)
        {
            return UserAutoLogoutDecision.None;
        }

        var timeout = TimeSpan.FromMinutes(idleTimeoutMinutes);
        if (idle >= timeout)
        {
            return UserAutoLogoutDecision.Timeout;
        }

        // With 1 minute and 90 s of warning, the window is clamped to 59 s, so the warning starts
        // at 1 s idle.
        var warningWindow = TimeSpan.FromSeconds(Math.Clamp(idleWarningSeconds, 0, (int)timeout.TotalSeconds - 1));
        // Zero warning means no warning phase; the Timeout branch handles expiry.
        if (warningWindow <= TimeSpan.Zero)
        {
            return UserAutoLogoutDecision.None;
        }

        // warningActive stops EnterWarning from being raised again on every tick while the
        // countdown is showing.
        if (!warningActive && idle >= timeout - warningWindow)
        {
            return UserAutoLogoutDecision.EnterWarning;
        }

        return UserAutoLogoutDecision.None;
    }

    /// <summary>
    /// 由系统 tick 与最近活跃 tick 计算空闲时长（tick 为无符号 32 位毫秒，回绕安全）。
    /// </summary>
    /// <param name="currentTick">当前系统 tick（GetTickCount）。</param>
    /// <param name="lastInputTick">最近系统输入 tick（LASTINPUTINFO.dwTime）。</param>
    /// <param name="activityFloorTick">最近底线 tick（手动活跃推进）。</param>
    public static TimeSpan ComputeIdle(uint currentTick, uint lastInputTick, uint activityFloorTick)
    {
        // The later of the system input and the floor counts as the last activity; the floor only
        // ever moves idle time forward toward zero.
        var latestActivity = TickIsNewer(lastInputTick, activityFloorTick)
            ? lastInputTick
            : activityFloorTick;

        // 模运算：当前 tick 恒为 >= latestActivity 的"无回绕"时距（uint 减法在 uint 域内回绕即正确语义）
        var deltaTicks = unchecked(currentTick - latestActivity);
        return TimeSpan.FromMilliseconds(deltaTicks);
    }

    /// <summary>
    /// 判断 tick a 是否比 tick b 更新（按 uint32 回绕感知）。
    /// 相等返回 false（等值时二者等价，沿用 b 不改变语义）。
    /// </summary>
    public static bool TickIsNewer(uint a, uint b)
    {
        if (a == b)
        {
            return false;
        }

        // uint 减法在 uint 域内回绕即正确模距离；更新的 tick 模距离更近（回绕区间严格小于 2^31）
        return unchecked(a - b) < unchecked(b - a);
    }

    /// <summary>
    /// 计算实际生效的提醒时长（秒）：idleWarningSeconds 限制在 [0, 超时秒数 - 1] 之间。
    /// idleTimeoutMinutes &lt;= 0 或超时时长 &lt;= 1 秒表示功能关闭或超时太短不值得提醒 → 返回 0（不发起倒计时）。
    /// </summary>
    public static int ResolveWarningSeconds(int idleTimeoutMinutes, int idleWarningSeconds)
    {
        if (idleTimeoutMinutes <= 0)
        {
            // 功能关闭，没有提前量可言
            return 0;
        }
        // Any positive minute count gives at least 60 s, so the check that follows cannot trigger
        // for valid input; 10 minutes with 900 s of warning clamps to 599.
        var timeoutSeconds = idleTimeoutMinutes * 60;
        if (timeoutSeconds <= 1)
        {
            // 超时太短，没有提前量可言
            return 0;
        }

        return Math.Clamp(idleWarningSeconds, 0, timeoutSeconds - 1);
    }
}
