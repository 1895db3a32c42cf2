namespace Plugin.Platform.Security.Cfg;

/// <summary>
/// 提权配置，作为账户安全组合设置页的成员注册。
/// </summary>
public sealed class SecurityElevationOptions
{
}
