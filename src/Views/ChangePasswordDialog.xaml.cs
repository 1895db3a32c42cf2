/*
 * Collects a new password twice in a modal window that shows the given username and prompt. Empty
 * or mismatched input shows a localized error and keeps the window open. NewPassword is set only
 * when both entries match, so the caller reads it after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Security.Views;

/// <summary>
/// 修改密码对话框:强制改密(GUI_SUP_REQ_02)与管理员重置(GUI_ADM_REQ_21)窗口。
/// </summary>
public partial class ChangePasswordDialog : ThemedWindow
{
    public ChangePasswordDialog(string username, string prompt)
    {
        InitializeComponent();
        UsernameText.Text = username;
        PromptText.Text = prompt;
        // The handler runs on Loaded, so typing starts in the new-password box as soon as the
        // window appears.
        Loaded += (_, _) => NewPasswordBox.Focus();
    }

    /// <summary>获取用户确认的新密码(对话框成功返回后有效)。</summary>
    public string? NewPassword { get; private set; }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        var newPassword = NewPasswordBox.Password;
        if (string.IsNullOrEmpty(newPassword))
        {
            ShowError(Loc.T("Security.OpNewPasswordRequired", "新密码不能为空"));
            return;
        }

        // An ordinal comparison needs an exact character match, so "abc" and "ABC" are rejected as
        // a mismatch.
        if (!string.Equals(newPassword, ConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            ShowError(Loc.T("Security.StatusPasswordMismatch", "两次输入的密码不一致"));
            return;
        }

        NewPassword = newPassword;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
