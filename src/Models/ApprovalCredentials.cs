namespace Plugin.Platform.Security.Models;

/// <summary>
/// 双人复核审批人凭据。
/// </summary>
public sealed record TwoPersonApprovalCredentials(string ApproverUsername, string ApproverPassword);

/// <summary>
/// 临时提权的密码凭据。
/// </summary>
public sealed record TemporaryPrivilegeCredentials(string Password);
