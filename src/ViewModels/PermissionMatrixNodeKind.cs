namespace Plugin.Platform.Security.ViewModels;

/// <summary>
/// 权限矩阵行的种类。
/// </summary>
public enum PermissionMatrixNodeKind
{
    Permission,
    Group
}
