// Stand-in for the host SDK's SDM.Plugin.SDK.Navigation (not served): workspace tasks.
namespace SDM.Plugin.SDK.Navigation;

/// <summary>工作区导航任务定义。</summary>
public sealed class WorkspaceTaskDefinition
{
    public string TaskId { get; init; } = string.Empty;

    public string WorkspaceId { get; init; } = string.Empty;

    public string ViewId { get; init; } = string.Empty;

    public string DefaultIntent { get; init; } = string.Empty;

    public string TextKey { get; init; } = string.Empty;

    public string Icon { get; init; } = string.Empty;

    public int Order { get; init; }
}
