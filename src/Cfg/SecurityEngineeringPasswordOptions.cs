namespace Plugin.Platform.Security.Cfg;

/// <summary>
/// 工程密码配置（Security.json 的 EngineeringPassword 节）。
/// </summary>
public sealed class SecurityEngineeringPasswordOptions
{
    /// <summary>工程密码哈希；为空表示未设置。</summary>
    public string? PasswordHash { get; set; }
}
