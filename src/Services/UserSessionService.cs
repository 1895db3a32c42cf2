/*
 * Holds the single current session in memory and builds it from accounts read through
 * MachineUserService. A password login checks the hash, then the disabled flag, then the password
 * age from Security.json's Policy section, but the age check runs only for LoginWithPolicyAsync.
 * Card logins skip the password and age checks. Every success and every refusal is audited.
 * Starting or ending a session publishes LoginStateChangedEvent with the new user (null after
 * logout) and then raises SessionChanged. The async methods run synchronously and return completed
 * tasks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Platform.Security.Cfg;
using Plugin.Platform.Security.Models;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Events;
using SDM.Core.Security;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Security.Services;

/// <summary>
/// 登录会话服务：密码/刷卡登录、到期强制改密、登出与空闲登出。
/// 每次登录/登出发布 LoginStateChangedEvent、触发 SessionChanged 并写审计。
/// </summary>
[Singleton]
[Singleton<ISecurityService>]
public sealed class UserSessionService : ISecurityService
{
    private readonly MachineUserService _userService;
    private readonly ICfgFile _cfgFile;
    private readonly ISecurityAuditService _auditService;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Null means no one is logged in. A new login overwrites this directly, with no logout audit
    /// for the previous user.
    /// </summary>
    private UserInfo? _currentUser;

    public UserSessionService(
        MachineUserService userService,
        ICfgFile cfgFile,
        ISecurityAuditService auditService,
        IEventAggregator eventAggregator)
    {
        _userService = userService;
        _cfgFile = cfgFile;
        _auditService = auditService;
        _eventAggregator = eventAggregator;
    }

    public event EventHandler? SessionChanged;

    public UserInfo? CurrentUser => _currentUser;

    public bool IsLoggedIn => _currentUser != null;

    /// <summary>
    /// 按密码策略登录：密码到期时返回 PasswordChangeRequired，不登录。
    /// </summary>
    public Task<LoginAttemptResult> LoginWithPolicyAsync(string username, string password)
        => Task.FromResult(Login(username, password, applyExpiryPolicy: true));

    /// <summary>
    /// 不检查密码到期的登录（DEBUG 自动登录使用）。
    /// </summary>
    public Task<LoginAttemptResult> LoginAsync(string username, string password, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Login(username, password, applyExpiryPolicy: false));
    }

    /// <summary>
    /// 校验旧密码后保存新密码与改密时间；不登录。
    /// </summary>
    public Task<SecurityOperationResult> ChangeExpiredPasswordAsync(string username, string oldPassword, string newPassword)
    {
        var user = _userService.FindUser(username);
        // An unknown username gets the same refusal as a wrong old password.
        if (user == null || !MachineUserService.VerifyPassword(user, oldPassword))
            return Task.FromResult(Fail(username, "User.PasswordChange", "旧密码错误"));
        // The new password is checked only after the old one has been verified, so an empty new
        // password with a wrong old password is reported as a wrong old password.
        if (string.IsNullOrEmpty(newPassword))
            return Task.FromResult(Fail(username, "User.PasswordChange", "新密码不能为空"));

        MachineUserService.SetPassword(user, newPassword);
        // UpdateUser reads the file again and replaces the account by id, which saves the new hash
        // and change time.
        _userService.UpdateUser(user);
        Audit(user.Username, "User.PasswordChange", AuditResult.Success, "密码已修改");
        return Task.FromResult(new SecurityOperationResult(true));
    }

    /// <summary>
    /// 以卡号登录未禁用的账户。
    /// </summary>
    public Task<SecurityOperationResult> LoginByCardAsync(string cardNumber)
    {
        // The card number must match exactly, case included. Accounts with no card number are
        // skipped, so an empty scan matches nothing. The first match in file order wins.
        var user = _userService.GetUsers().FirstOrDefault(u =>
            !u.IsDisabled && !string.IsNullOrEmpty(u.CardNumber) && u.CardNumber == cardNumber);
        if (user == null)
            return Task.FromResult(Fail(cardNumber, "User.CardLogin", "未找到该卡号对应的可用账户"));

        StartSession(user, "User.CardLogin");
        return Task.FromResult(new SecurityOperationResult(true));
    }

    public Task LogoutAsync()
    {
        EndSession("User.Logout");
        return Task.CompletedTask;
    }

    /// <summary>
    /// 空闲超时登出（由空闲监视回调）。
    /// </summary>
    public void LogoutForIdleTimeout() => EndSession("User.IdleLogout");

    private LoginAttemptResult Login(string username, string password, bool applyExpiryPolicy)
    {
        var user = _userService.FindUser(username);
        // The password is checked before the disabled flag, so a disabled account is reported as
        // disabled only when the correct password is given.
        if (user == null || !MachineUserService.VerifyPassword(user, password))
            return Refuse(username, LoginAttemptStatus.InvalidCredentials, "用户名或密码错误");
        if (user.IsDisabled)
            return Refuse(username, LoginAttemptStatus.AccountDisabled, "账户已禁用");

        if (applyExpiryPolicy)
        {
            // The policy is read again on every login with the default scope. A missing file or
            // section gives a new options object, whose PasswordMaxAgeDays is 0.
            var policy = _cfgFile.LoadSection<SecurityPolicyOptions>("Security.json", "Policy");
            if (PasswordExpiryRules.IsExpired(user.PasswordChangedTime, policy.PasswordMaxAgeDays, DateTime.Now))
                return Refuse(username, LoginAttemptStatus.PasswordChangeRequired, "密码已过期，请设置新密码");
        }

        StartSession(user, "User.Login");
        return new LoginAttemptResult(LoginAttemptStatus.Success);
    }

    private void StartSession(MachineUser user, string action)
    {
        // The session copies the account's single role as its only entry in Roles.
        _currentUser = new UserInfo
        {
            Username = user.Username,
            DisplayName = user.DisplayName,
            Roles = [user.Role],
            LoginTime = DateTime.Now
        };
        Audit(user.Username, action, AuditResult.Success, "登录成功");
        OnSessionChanged();
    }

    private void EndSession(string action)
    {
        // Exchange reads and clears the user in one step, so concurrent logout calls audit and
        // notify at most once. A logout with no session does nothing.
        var user = Interlocked.Exchange(ref _currentUser, null);
        if (user == null) return;

        Audit(user.Username, action, AuditResult.Success, "已登出");
        OnSessionChanged();
    }

    private void OnSessionChanged()
    {
        // The payload is the user at this moment, which is null when called from EndSession.
        // Subscribers of the published event run before SessionChanged handlers.
        _eventAggregator.GetEvent<PubSubEvent<LoginStateChangedEvent>>()
            .Publish(new LoginStateChangedEvent { User = _currentUser });
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private LoginAttemptResult Refuse(string username, LoginAttemptStatus status, string detail)
    {
        // Every refusal is audited as User.Login, including refusals from LoginAsync.
        Audit(username, "User.Login", AuditResult.Failure, detail);
        return new LoginAttemptResult(status, detail);
    }

    private SecurityOperationResult Fail(string username, string action, string message)
    {
        Audit(username, action, AuditResult.Failure, message);
        return new SecurityOperationResult(false, message);
    }

    private void Audit(string username, string action, AuditResult result, string detail)
        => _auditService.Log(new SecurityAuditEntry
        {
            Username = username,
            Action = action,
            Target = "Session",
            Result = result,
            Detail = detail
        });
}
