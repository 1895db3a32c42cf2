/*
 * Asks the signed-in user for their password to take on a target role for a limited time. The
 * three-argument constructor fills the read-only user and role boxes and a localized minutes hint.
 * Elevate stores the typed password as it stands and closes with a true result, and Cancel closes
 * with false. The caller reads Password after ShowDialog returns true.
 */
using System;
using System.Windows;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Security.Views;

/// <summary>
/// 临时提权输入 Dialog。由 <see cref="ElevationService.ElevateAsync"/> 内部使用,
/// 界面层不直接依赖本类型(GUI_SUP_REQ_23)。
/// </summary>
public partial class TemporaryPrivilegeDialog : ThemedWindow
{
    public TemporaryPrivilegeDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => PasswordBox.Focus();
    }

    public TemporaryPrivilegeDialog(string currentUsername, string targetRole, TimeSpan duration)
        : this()
    {
        CurrentUsername = currentUsername;
        TargetRole = targetRole;
        Duration = duration;

        CurrentUserBox.Text = currentUsername;
        TargetRoleBox.Text = targetRole;

        var hintTemplate = Loc.T("Security.ElevationDurationHint", "提权将于 {0} 分钟后自动失效");
        // Minutes are rounded to a whole number. For example, 29.6 shows 30, and 2.5 shows 2
        // because Math.Round sends halves to the even neighbour.
        DurationHintText.Text = string.Format(hintTemplate, (int)Math.Round(duration.TotalMinutes));
    }

    /// <summary>当前登录用户名,对话框打开时设置。</summary>
    public string CurrentUsername { get; private set; } = string.Empty;

    /// <summary>目标角色,对话框打开时设置。</summary>
    public string TargetRole { get; private set; } = string.Empty;

    /// <summary>提权有效时长,对话框打开时设置。</summary>
    public TimeSpan Duration { get; private set; }

    /// <summary>用户输入的当前密码。</summary>
    public string? Password { get; private set; }

    private void OnElevateClick(object sender, RoutedEventArgs e)
    {
        Password = PasswordBox.Password;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
