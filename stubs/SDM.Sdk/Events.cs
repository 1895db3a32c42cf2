// Stand-in for the host SDK's SDM.Core.Events (not served): the login state payload.
using SDM.Core.Security;

namespace SDM.Core.Events;

/// <summary>登录状态变化：User 为空表示登出。</summary>
public sealed class LoginStateChangedEvent
{
    public UserInfo? User { get; init; }
}
