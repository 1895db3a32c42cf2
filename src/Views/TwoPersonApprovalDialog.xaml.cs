/*
 * Collects a second person's username and password for the permission code passed in, which is
 * shown in a box. Approve stores both values and closes with a true result, and Deny closes with
 * false. The caller reads ApproverUsername and ApproverPassword only after ShowDialog returns
 * true.
 */
using System.Windows;
using SDM.UI.Foundation;

namespace Plugin.Platform.Security.Views;

/// <summary>
/// 双人授权(门禁解锁/暂停)的第二人审批 Dialog。由主任办理弹出,输入具备 permission.approve
/// 的授权审批人账号与密码,完成本次受控操作的二人确认(GUI_SUP_REQ_17)。
/// </summary>
public partial class TwoPersonApprovalDialog : ThemedWindow
{
    public TwoPersonApprovalDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => UsernameBox.Focus();
    }

    public TwoPersonApprovalDialog(string permissionCode)
        : this()
    {
        PermissionCode = permissionCode;
        PermissionCodeBox.Text = permissionCode;
    }

    /// <summary>待审批的权限编码(门禁解锁/暂停)。</summary>
    public string PermissionCode { get; private set; } = string.Empty;

    /// <summary>授权审批人账号,办理成功后有效。</summary>
    public string? ApproverUsername { get; private set; }

    /// <summary>授权审批人密码,办理成功后有效。</summary>
    public string? ApproverPassword { get; private set; }

    private void OnApproveClick(object sender, RoutedEventArgs e)
    {
        // Only the username is trimmed; the password keeps any spaces exactly as typed.
        ApproverUsername = UsernameBox.Text?.Trim();
        ApproverPassword = PasswordBox.Password;
        DialogResult = true;
    }

    private void OnDenyClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
