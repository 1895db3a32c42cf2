/*
 * Keeps local accounts as one list in a section of the Users.json config file. Every call reads
 * the whole list again, so each change is a read-modify-write of the full list. Passwords are
 * stored as EngineeringPasswordHasher hashes. SetPassword only changes the object, and AddUser or
 * UpdateUser persist it. Usernames match without regard to case, and ids are assigned here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Platform.Security.Models;
using SDM.Core.Cfg;
using SDM.Core.Security;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Security.Services;

/// <summary>
/// 本机账户服务：账户保存在工程作用域 Users.json 的 Users 节，每次读取都从文件加载。
/// 用户名查找不区分大小写。
/// </summary>
[Singleton]
[Singleton<IUserManagementService>]
public sealed class MachineUserService : IUserManagementService
{
    private const string UsersFile = "Users.json";
    private const string UsersSection = "Users";

    private readonly ICfgFile _cfgFile;

    public MachineUserService(ICfgFile cfgFile)
    {
        _cfgFile = cfgFile;
    }

    /// <summary>
    /// 用户文件中没有账户时写入默认管理员 admin / admin。
    /// </summary>
    public void EnsureDefaultUsersFileExists()
    {
        // Only the account count is checked, so a file holding any account at all, even a disabled
        // one, is left unchanged.
        if (GetUsers().Count > 0) return;

        var admin = new MachineUser { Id = 1, Username = "admin", DisplayName = "管理员", Role = "Admin" };
        // The change time stays empty, so an enabled password policy asks for a change on first use.
        admin.PasswordHash = EngineeringPasswordHasher.Hash("admin");
        SaveUsers([admin]);
    }

    public List<MachineUser> GetUsers()
        => _cfgFile.LoadSection<List<MachineUser>>(UsersFile, UsersSection, CfgScope.Engineering);

    /// <summary>
    /// If two saved names differ only in case, the first one in the file wins.
    /// </summary>
    public MachineUser? FindUser(string username)
        => GetUsers().FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    public static bool VerifyPassword(MachineUser user, string password)
        => EngineeringPasswordHasher.Verify(password, user.PasswordHash);

    /// <summary>写入新密码哈希与改密时间（尚未保存）。</summary>
    public static void SetPassword(MachineUser user, string password)
    {
        user.PasswordHash = EngineeringPasswordHasher.Hash(password);
        user.PasswordChangedTime = DateTime.Now;
    }

    /// <summary>新增账户，分配下一个 Id。</summary>
    public void AddUser(MachineUser user)
    {
        var users = GetUsers();
        // The next id is one above the current highest. For example, ids 1, 2 and 5 give 6; if 6
        // is deleted, the next added account gets 6 again.
        user.Id = users.Count == 0 ? 1 : users.Max(u => u.Id) + 1;
        users.Add(user);
        SaveUsers(users);
    }

    /// <summary>按 Id 替换已有账户。</summary>
    public void UpdateUser(MachineUser user)
    {
        var users = GetUsers();
        var index = users.FindIndex(u => u.Id == user.Id);
        // An id that is not in the file is ignored, and nothing is written.
        if (index < 0) return;
        users[index] = user;
        SaveUsers(users);
    }

    /// <summary>按 Id 删除账户，返回是否删除了账户。</summary>
    public bool DeleteUser(int id)
    {
        var users = GetUsers();
        // Every entry with this id is removed. When none match, the method returns false without
        // writing the file.
        if (users.RemoveAll(u => u.Id == id) == 0) return false;
        SaveUsers(users);
        return true;
    }

    private void SaveUsers(List<MachineUser> users)
        => _cfgFile.SaveSection(UsersFile, UsersSection, users, CfgScope.Engineering);
}
