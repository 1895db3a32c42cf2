// Stand-in for the host SDK's SDM.Plugin.SDK (not served): runtime participants and the
// engineering password contract.
namespace SDM.Plugin.SDK;

/// <summary>启动失败对宿主的影响程度。</summary>
public enum RuntimeCriticality
{
    BestEffort
}

/// <summary>运行时参与器的描述。</summary>
public sealed record RuntimeParticipantDescriptor(
    string Id,
    string Name,
    RuntimeCriticality Criticality,
    IReadOnlyList<string> Dependencies);

/// <summary>宿主按顺序调用的运行时参与器。</summary>
public interface ISdmRuntimeParticipant
{
    RuntimeParticipantDescriptor Descriptor { get; }

    Task InitializeAsync(CancellationToken ct);

    Task StartAsync(CancellationToken ct);

    Task OnApplicationReadyAsync(CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}

/// <summary>工程密码服务（宿主按此类型解析）。</summary>
public interface IEngineeringPasswordService
{
}
