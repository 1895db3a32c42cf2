using System;
using System.Text.Json.Serialization;

namespace Plugin.Platform.Security.Models;

/// <summary>
/// 本机账户，保存在 Users.json 的 Users 节。
/// </summary>
public sealed class MachineUser
{
    public int Id { get; set; }

    public string Username { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;

    public string CardNumber { get; set; } = string.Empty;

    public bool IsDisabled { get; set; }

    /// <summary>
    /// 密码哈希。Internal so the account grid does not generate a column for it; JsonInclude
    /// keeps it in the users file.
    /// </summary>
    [JsonInclude]
    internal string PasswordHash { get; set; } = string.Empty;

    /// <summary>上一次改密时间；为空表示从未改过。</summary>
    public DateTime? PasswordChangedTime { get; set; }
}
