/*
 * Shows one modal dialog per sensitive-operation request and turns a confirmed dialog into a
 * credentials record. Any other dialog result produces null, so the caller treats a closed or
 * cancelled dialog as a refusal.
 */
using Plugin.Platform.Security.Models;
using Plugin.Platform.Security.Views;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Security.Services;

/// <summary>
/// 安全敏感操作审批对话框服务。各弹一个受控对话框并返回用户输入；取消时返回 null。
/// </summary>
[Singleton]
public sealed class SecurityApprovalDialogService
{
    /// <summary>
    /// 请求双人复核审批。取消返回 null，否则返回最终审批人凭据。
    /// </summary>
    internal TwoPersonApprovalCredentials? RequestTwoPersonApproval(string permissionCode)
    {
        var dialog = new TwoPersonApprovalDialog(permissionCode);
        // ShowDialog returns a nullable bool, and only true counts as confirmed, so false and null
        // both yield null; a missing username or password becomes an empty string instead of null.
        return dialog.ShowDialog() == true
            ? new TwoPersonApprovalCredentials(dialog.ApproverUsername ?? string.Empty, dialog.ApproverPassword ?? string.Empty)
            : null;
    }

    /// <summary>
    /// 请求临时提权审批（目标角色已由调用方校验过）。取消返回 null，否则返回密码凭据。
    /// </summary>
    internal TemporaryPrivilegeCredentials? RequestTemporaryPrivilege(string currentUsername, string targetRole, System.TimeSpan duration)
    {
        var dialog = new TemporaryPrivilegeDialog(currentUsername, targetRole, duration);
        // Follows the same confirmation rule as the two-person request, with a missing password
        // mapped to an empty string.
        return dialog.ShowDialog() == true
            ? new TemporaryPrivilegeCredentials(dialog.Password ?? string.Empty)
            : null;
    }
}
