using System.Windows.Controls;
using Plugin.Platform.Security.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Platform.Security.Views;

/// <summary>
/// 登录对话框内容(GUI_SUP_REQ_01)。
/// 密码框通过 PasswordChanged 事件同步到 ViewModel.Password,
/// 因为 WPF 的 PasswordBox.Password 不支持数据绑定。
/// </summary>
public partial class UserLoginView : ThemedUserControl
{
    public UserLoginView()
    {
        InitializeComponent();
    }

    public UserLoginView(UserLoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // One-way sync: later changes to viewModel.Password never reach the box. The parameterless
        // constructor attaches no handler at all.
        PasswordBox.PasswordChanged += (_, _) => viewModel.Password = PasswordBox.Password;
    }
}
