using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Security.Services;

/// <summary>
/// 用户权限服务，由模块注册并交给用户管理视图模型。
/// </summary>
[Singleton]
public sealed class UserPermissionService
{
}
