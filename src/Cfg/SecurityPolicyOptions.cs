namespace Plugin.Platform.Security.Cfg;

/// <summary>
/// 安全策略（Security.json 的 Policy 节）。
/// </summary>
public sealed class SecurityPolicyOptions
{
    /// <summary>启动时自动登录管理员（仅调试用）。</summary>
    public bool DebugAutoLogin { get; set; }

    /// <summary>空闲自动登出阈值（分钟）；小于等于 0 表示关闭。</summary>
    public int IdleTimeoutMinutes { get; set; }

    /// <summary>登出前倒计时提醒秒数；0 表示不提醒。</summary>
    public int IdleWarningSeconds { get; set; }

    /// <summary>密码最大存活天数；小于等于 0 表示不强制改密。</summary>
    public int PasswordMaxAgeDays { get; set; }
}
