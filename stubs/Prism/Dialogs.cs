// Stand-in for Prism.Dialogs (not served): dialog parameters, results and the close listener that
// a dialog host attaches to a dialog view model.
using System.Collections;
using System.Reflection;

namespace Prism.Dialogs;

/// <summary>对话框服务（宿主提供）。</summary>
public interface IDialogService
{
}

public enum ButtonResult
{
    None,
    OK,
    Cancel
}

public interface IDialogParameters
{
    bool TryGetValue<T>(string key, out T value);
}

public sealed class DialogParameters : IDialogParameters, IEnumerable<KeyValuePair<string, object>>
{
    private readonly Dictionary<string, object> _values = new();

    public void Add(string key, object value) => _values.Add(key, value);

    public bool TryGetValue<T>(string key, out T value)
    {
        if (_values.TryGetValue(key, out var raw) && raw is T typed)
        {
            value = typed;
            return true;
        }

        value = default!;
        return false;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>对话框视图模型。</summary>
public interface IDialogAware
{
    DialogCloseListener RequestClose { get; }

    bool CanCloseDialog();

    void OnDialogOpened(IDialogParameters parameters);

    void OnDialogClosed();
}

/// <summary>
/// 对话框关闭请求：Invoke 转到宿主用 Attach 接上的回调；未接上时不做任何事。
/// </summary>
public readonly struct DialogCloseListener
{
    private readonly Action<IDialogParameters, ButtonResult>? _callback;

    public DialogCloseListener(Action<IDialogParameters, ButtonResult> callback) => _callback = callback;

    public void Invoke(ButtonResult result) => Invoke(new DialogParameters(), result);

    public void Invoke(IDialogParameters parameters, ButtonResult result) => _callback?.Invoke(parameters, result);

    /// <summary>
    /// The view model's RequestClose is a get-only auto property, so the host writes its backing
    /// field.
    /// </summary>
    public static void Attach(IDialogAware dialog, Action<IDialogParameters, ButtonResult> callback)
    {
        var field = dialog.GetType().GetField("<RequestClose>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException($"{dialog.GetType().Name} has no RequestClose auto property.");
        field.SetValue(dialog, new DialogCloseListener(callback));
    }
}
