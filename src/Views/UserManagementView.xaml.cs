/*
 * Lists accounts in a grid and opens a modal UserEditDialog over the same view model, both for
 * adding and for editing. Add runs AddUserCommand when it is allowed, yet opens the dialog either
 * way. A double-click opens it only for the left button, a grid with a selected row, and a view
 * model whose SelectedUser is set.
 */
using System.Windows;
using System.Windows.Input;
using Plugin.Platform.Security.ViewModels;
using SDM.UI.Foundation;
using Syncfusion.UI.Xaml.Grid;

namespace Plugin.Platform.Security.Views;

/// <summary>
/// 用户管理界面(GUI_ADM_REQ_17/19/20/21/22/23)。账户 GRID + "添加用户"按钮;
/// 双击账户行弹出 <see cref="UserEditDialog"/> 编辑该用户。
/// </summary>
public partial class UserManagementView : ThemedUserControl
{
    public UserManagementView()
    {
        InitializeComponent();
    }

    public UserManagementView(UserManagementViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>添加用户(GUI_ADM_REQ_17):转入 Add 模式并弹出编辑 Dialog。</summary>
    private void OnAddUser(object sender, RoutedEventArgs e)
    {
        if (DataContext is not UserManagementViewModel viewModel)
        {
            return;
        }

        if (viewModel.AddUserCommand.CanExecute(null))
        {
            viewModel.AddUserCommand.Execute(null);
        }

        ShowUserEditDialog(viewModel);
    }

    /// <summary>双击账户行(GUI_ADM_REQ_19):在已选用户上弹出编辑 Dialog。</summary>
    private void OnUserDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left
            || sender is not SfDataGrid { SelectedItem: not null }
            || DataContext is not UserManagementViewModel viewModel
            || viewModel.SelectedUser is null)
        {
            return;
        }

        ShowUserEditDialog(viewModel);
        // Marking the event handled stops the double-click from routing on to other handlers.
        e.Handled = true;
    }

    private void ShowUserEditDialog(UserManagementViewModel viewModel)
    {
        var dialog = new UserEditDialog(viewModel)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }
}
