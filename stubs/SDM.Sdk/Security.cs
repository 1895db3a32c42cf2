// Stand-in for the host SDK's SDM.Core.Security (not served): the logged-in user and the user
// management contract.
namespace SDM.Core.Security;

/// <summary>已登录用户。</summary>
public sealed class UserInfo
{
    public string Username { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public IReadOnlyList<string> Roles { get; init; } = [];

    public DateTime LoginTime { get; init; }
}

/// <summary>用户管理服务（宿主按此类型解析）。</summary>
public interface IUserManagementService
{
}
