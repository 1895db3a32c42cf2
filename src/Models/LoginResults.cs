namespace Plugin.Platform.Security.Models;

/// <summary>
/// 登录尝试的结果状态。
/// </summary>
public enum LoginAttemptStatus
{
    Success,
    PasswordChangeRequired,
    InvalidCredentials,
    AccountDisabled
}

/// <summary>
/// 登录尝试结果；Detail 为给用户看的说明。
/// </summary>
public sealed record LoginAttemptResult(LoginAttemptStatus Status, string? Detail = null);

/// <summary>
/// 刷卡登录与改密的结果。
/// </summary>
public sealed record SecurityOperationResult(bool Success, string? ErrorMessage = null);
