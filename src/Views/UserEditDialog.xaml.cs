/*
 * Edits a user through the UserManagementViewModel handed in by the caller, which becomes the
 * form's DataContext. Each password keystroke is copied into the view model's Password. Delete and
 * Cancel run the matching command only when it can execute, then close the window either way.
 */
using System.Windows;
using Plugin.Platform.Security.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Platform.Security.Views;

/// <summary>
/// 用户编辑 Dialog,对应已有用户修改(GUI_ADM_REQ_19)与阻断原因(GUI_ADM_REQ_22)。
/// 通用账密表单之上叠加管理员独有的修改人/修改原因授权管理。
/// </summary>
public partial class UserEditDialog : ThemedWindow
{
    public UserEditDialog(UserManagementViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        PasswordBox.PasswordChanged += (_, _) => viewModel.Password = PasswordBox.Password;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserManagementViewModel viewModel && viewModel.DeleteUserCommand.CanExecute(null))
        {
            viewModel.DeleteUserCommand.Execute(null);
        }

        // Closes even when DeleteUserCommand could not run, so nothing tells the user that no
        // deletion happened.
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserManagementViewModel viewModel && viewModel.CancelCommand.CanExecute(null))
        {
            viewModel.CancelCommand.Execute(null);
        }

        Close();
    }
}
