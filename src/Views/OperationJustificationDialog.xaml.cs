/*
 * Asks for a reason before a high-impact command runs. The view keeps a live length counter and
 * enables OK only once the trimmed text reaches ten characters. It reaches its view model only
 * through DataContext, so OK and Cancel do nothing unless that is an
 * OperationJustificationDialogViewModel. The view model gets the permission code and command name
 * from Prism parameters. It returns the trimmed reason under "justification" with OK, or just
 * Cancel, through RequestClose.
 */
using System.Windows;
using System.Windows.Controls;
using Prism.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Security.Views;

/// <summary>
/// 高影响操作"执行理由"输入 Dialog。由 <see cref="ISecurityDialogs.PromptForJustificationAsync"/>
/// 内部适配调用(GUI_SUP_REQ_24),ISupervisionPage 不直接依赖本类型。
/// </summary>
public partial class OperationJustificationDialog : UserControl
{
    /// <summary>
    /// Counted after trimming, so leading and trailing spaces never help reach the minimum.
    /// </summary>
    private const int MinLength = 10;

    public OperationJustificationDialog()
    {
        InitializeComponent();
        // Fills the counter before any input, since TextChanged has not fired yet.
        UpdateCounter(string.Empty);
    }

    private void OnJustificationChanged(object sender, TextChangedEventArgs e)
    {
        var text = JustificationBox.Text ?? string.Empty;
        UpdateCounter(text);
        // Only outer whitespace is removed: "   abc   " counts as 3 and leaves OK disabled, while
        // "a b c d e " counts as 9.
        OkButton.IsEnabled = text.Trim().Length >= MinLength;
    }

    private void UpdateCounter(string text)
    {
        var length = text.Trim().Length;
        var template = Loc.T("Security.JustificationCounter", "{0} / 最少 {1} 字符");
        CounterText.Text = string.Format(template, length, MinLength);
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OperationJustificationDialogViewModel viewModel)
        {
            viewModel.Confirm(JustificationBox.Text?.Trim() ?? string.Empty);
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OperationJustificationDialogViewModel viewModel)
        {
            viewModel.Cancel();
        }
    }
}

/// <summary>
/// 执行理由对话框 ViewModel,通过 Prism <see cref="IDialogAware"/> 接收操作信息,
/// 确认/取消后经 <see cref="IDialogAware.RequestClose"/> 回传结果。
/// </summary>
internal sealed class OperationJustificationDialogViewModel : ObservableObject, IDialogAware
{
    private string _title = string.Empty;
    private string _commandInfo = string.Empty;

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string CommandInfo
    {
        get => _commandInfo;
        private set => SetProperty(ref _commandInfo, value);
    }

    public DialogCloseListener RequestClose { get; }

    public bool CanCloseDialog() => true;

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // If a key is absent, the out variable keeps its default and renders as empty text. A
        // command name without a code shows as "Name  ()".
        parameters.TryGetValue<string>("permissionCode", out var code);
        parameters.TryGetValue<string>("commandName", out var name);

        Title = Loc.T("Security.JustificationTitle", "执行理由");
        CommandInfo = $"{name}  ({code})";
    }

    public void OnDialogClosed()
    {
    }

    internal void Confirm(string justification)
    {
        var parameters = new DialogParameters
        {
            { "justification", justification }
        };
        // The reason rides back to the opener as a dialog parameter alongside the OK result.
        RequestClose.Invoke(parameters, ButtonResult.OK);
    }

    internal void Cancel() => RequestClose.Invoke(ButtonResult.Cancel);
}
