// Stand-in for the host SDK's SDM.Core.Abstractions (not served): logging, storage paths, the
// security service and the audit contract, with small working host implementations.
using System.Diagnostics;
using SDM.Core.Security;

namespace SDM.Core.Abstractions;

/// <summary>日志服务。</summary>
public interface ILogService
{
    void Info(string message);

    void Warn(string message);
}

/// <summary>把日志写到 Trace 的宿主实现。</summary>
public sealed class TraceLogService : ILogService
{
    public void Info(string message) => Trace.WriteLine($"[INFO] {message}");

    public void Warn(string message) => Trace.WriteLine($"[WARN] {message}");
}

/// <summary>存储路径服务。</summary>
public interface IStoragePathService
{
    string GetHistoryPath(string relativePath);
}

/// <summary>以一个基目录为根的宿主实现：历史数据在 History 子目录下。</summary>
public sealed class StoragePathService : IStoragePathService
{
    private readonly string _baseFolder;

    public StoragePathService(string baseFolder) => _baseFolder = baseFolder;

    public string GetHistoryPath(string relativePath) => Path.Combine(_baseFolder, "History", relativePath);
}

/// <summary>当前登录会话。</summary>
public interface ISecurityService
{
    UserInfo? CurrentUser { get; }
}

/// <summary>安全审计结果。</summary>
public enum AuditResult
{
    Success,
    Failure
}

/// <summary>一条安全审计记录。</summary>
public sealed class SecurityAuditEntry
{
    public DateTime Timestamp { get; set; } = DateTime.Now;

    public string Username { get; set; } = string.Empty;

    public string Action { get; set; } = string.Empty;

    public string Target { get; set; } = string.Empty;

    public AuditResult Result { get; set; }

    public string Detail { get; set; } = string.Empty;

    public Dictionary<string, object>? Context { get; set; }

    public string? Justification { get; set; }

    public string? ApproverUsername { get; set; }
}

/// <summary>安全审计服务。</summary>
public interface ISecurityAuditService
{
    void Log(SecurityAuditEntry entry);

    Task<IReadOnlyList<SecurityAuditEntry>> QueryAsync(
        DateTime? from = null,
        DateTime? to = null,
        string? username = null,
        string? action = null,
        int maxCount = 500,
        CancellationToken ct = default);

    (bool IsValid, long? BrokenAtSeq) VerifyChain();
}
