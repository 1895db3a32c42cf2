// Stand-in for the host's SDM.UI.Foundation.Mvvm (not served): property change notification and
// fire-and-forget work for UI commands.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace SDM.UI.Foundation.Mvvm;

/// <summary>属性变更通知基类。</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>值变化时赋值并通知，返回是否变化。</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>UI 异步工作的启动与异常上报。</summary>
public static class AsyncUi
{
    /// <summary>启动工作而不等待；工作抛出的异常经 ReportException 上报。</summary>
    public static void FireAndForget(Func<Task> work, string context) => _ = RunAsync(work, context);

    public static void ReportException(string context, Exception ex)
        => Trace.WriteLine($"[ERROR] {context}: {ex}");

    private static async Task RunAsync(Func<Task> work, string context)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            ReportException(context, ex);
        }
    }
}
