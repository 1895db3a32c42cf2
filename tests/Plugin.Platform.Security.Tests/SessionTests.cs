/*
 * Checks UserSessionService over a started TestHost. The cases are password and card login, the
 * forced change of an expired password, logout, the users file and auto login made at start-up,
 * and the login screen's input checks. Outcomes are read from the session's state, from
 * SessionChanged, from the LoginStateChangedEvent published on the event aggregator, and from
 * audit rows rendered by AuditActionsAsync as action:user:result.
 */
using Plugin.Platform.Security.Cfg;
using Plugin.Platform.Security.Models;
using Plugin.Platform.Security.Services;
using Plugin.Platform.Security.ViewModels;
using Prism.Events;
using SDM.Core.Events;
using Xunit;

namespace Plugin.Platform.Security.Tests;

public sealed class SessionTests
{
    /// <summary>
    /// Adds an Operator account whose password is set through MachineUserService.SetPassword.
    /// </summary>
    private static void AddUser(TestHost host, string username, string password, bool disabled = false, string card = "")
    {
        var user = new MachineUser { Username = username, Role = "Operator", IsDisabled = disabled, CardNumber = card };
        MachineUserService.SetPassword(user, password);
        host.Users.AddUser(user);
    }

    [Fact]
    public async Task PasswordLogin_LogsAdminInAndRefusesWrongPasswordAndDisabledAccount()
    {
        using var host = await TestHost.StartAsync();
        AddUser(host, "op1", "pw", disabled: true);
        var published = new List<LoginStateChangedEvent>();
        // Subscribing after start-up means only events from this test's logins are counted.
        host.Events.GetEvent<PubSubEvent<LoginStateChangedEvent>>().Subscribe(published.Add);
        var changes = 0;
        host.Session.SessionChanged += (_, _) => changes++;

        // Both failures come before the admin login. The single change and the single event
        // counted later show that failed attempts publish nothing.
        var wrong = await host.Session.LoginWithPolicyAsync("admin", "nope");
        var disabled = await host.Session.LoginWithPolicyAsync("op1", "pw");
        Assert.Equal(LoginAttemptStatus.InvalidCredentials, wrong.Status);
        Assert.Equal(LoginAttemptStatus.AccountDisabled, disabled.Status);
        Assert.False(string.IsNullOrEmpty(wrong.Detail));
        Assert.False(string.IsNullOrEmpty(disabled.Detail));
        Assert.False(host.Session.IsLoggedIn);

        // The username match ignores case, but the session carries the stored "admin".
        var ok = await host.Session.LoginWithPolicyAsync("ADMIN", "admin");

        Assert.Equal(LoginAttemptStatus.Success, ok.Status);
        Assert.Equal("admin", host.Session.CurrentUser!.Username);
        // The built-in admin holds the single role Admin.
        Assert.Equal(["Admin"], host.Session.CurrentUser.Roles);
        Assert.Equal(1, changes);
        Assert.Equal("admin", Assert.Single(published).User!.Username);
        var audit = await host.AuditActionsAsync("User.Login");
        // Failed attempts are audited under the name tried, including the disabled op1.
        Assert.Contains("User.Login:admin:Success", audit);
        Assert.Contains("User.Login:admin:Failure", audit);
        Assert.Contains("User.Login:op1:Failure", audit);
    }

    [Fact]
    public async Task ExpiredPassword_MustBeChangedThenOnlyTheNewPasswordLogsIn()
    {
        // With a 90-day limit, admin's password has never been changed, so it counts as expired.
        using var host = await TestHost.StartAsync(new SecurityPolicyOptions { PasswordMaxAgeDays = 90 });

        var first = await host.Session.LoginWithPolicyAsync("admin", "admin");
        Assert.Equal(LoginAttemptStatus.PasswordChangeRequired, first.Status);
        // PasswordChangeRequired does not log the user in.
        Assert.False(host.Session.IsLoggedIn);

        // The old password has to be right for the change.
        var badOld = await host.Session.ChangeExpiredPasswordAsync("admin", "wrong", "N3w-pass");
        Assert.False(badOld.Success);
        Assert.NotNull(badOld.ErrorMessage);

        var changed = await host.Session.ChangeExpiredPasswordAsync("admin", "admin", "N3w-pass");
        Assert.True(changed.Success);
        // A successful change still leaves no one logged in. Afterwards the old password is
        // refused and the new one logs in.
        Assert.False(host.Session.IsLoggedIn);
        Assert.Equal(LoginAttemptStatus.InvalidCredentials, (await host.Session.LoginWithPolicyAsync("admin", "admin")).Status);
        Assert.Equal(LoginAttemptStatus.Success, (await host.Session.LoginWithPolicyAsync("admin", "N3w-pass")).Status);
        Assert.Contains("User.PasswordChange:admin:Success", await host.AuditActionsAsync("User.PasswordChange"));
    }

    [Fact]
    public async Task CardLogin_KnownCardLogsItsAccountInAndUnknownCardFails()
    {
        using var host = await TestHost.StartAsync();
        AddUser(host, "op1", "pw", card: "C-100");

        // An unknown card fails with a message and starts no session.
        var unknown = await host.Session.LoginByCardAsync("C-999");
        Assert.False(unknown.Success);
        Assert.False(string.IsNullOrEmpty(unknown.ErrorMessage));
        Assert.False(host.Session.IsLoggedIn);

        // A known card logs in the account that holds it, with no password.
        Assert.True((await host.Session.LoginByCardAsync("C-100")).Success);
        Assert.Equal("op1", host.Session.CurrentUser!.Username);
    }

    [Fact]
    public async Task Logout_ClearsTheSessionAndPublishesNoUser()
    {
        using var host = await TestHost.StartAsync();
        await host.Session.LoginWithPolicyAsync("admin", "admin");
        // Subscribing after the login means only the logout is captured.
        var published = new List<LoginStateChangedEvent>();
        host.Events.GetEvent<PubSubEvent<LoginStateChangedEvent>>().Subscribe(published.Add);
        var changes = 0;
        host.Session.SessionChanged += (_, _) => changes++;

        await host.Session.LogoutAsync();

        Assert.False(host.Session.IsLoggedIn);
        Assert.Null(host.Session.CurrentUser);
        Assert.Equal(1, changes);
        // Logout publishes an event whose User is null.
        Assert.Null(Assert.Single(published).User);
        Assert.Contains("User.Logout:admin:Success", await host.AuditActionsAsync("User.Logout"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Start_CreatesTheUsersFileAndAutoLogsInOnlyWithDebugAutoLogin(bool debugAutoLogin)
    {
        // DebugAutoLogin alone decides whether start-up logs in. The users file with its single
        // admin is created either way.
        using var host = await TestHost.StartAsync(new SecurityPolicyOptions { DebugAutoLogin = debugAutoLogin });

        Assert.True(File.Exists(Path.Combine(host.Folder, "cfg", "Users.json")));
        Assert.Equal("admin", Assert.Single(host.Users.GetUsers()).Username);
        Assert.Equal(debugAutoLogin, host.Session.IsLoggedIn);
    }

    [Fact]
    public async Task LoginScreen_ListsEnabledAccountsSelectsAdminAndRejectsBlankInput()
    {
        using var host = await TestHost.StartAsync();
        AddUser(host, "op1", "pw");
        AddUser(host, "op2", "pw", disabled: true);
        // The screen is built after op1 and op2 are added and is disposed at the end of the test.
        using var screen = new UserLoginViewModel(host.Session, host.Users);

        // The disabled op2 is left out, and admin is preselected.
        Assert.Equal(["admin", "op1"], screen.AvailableUsers.Select(u => u.Username));
        Assert.Equal("admin", screen.Username);

        // A blank username is rejected with 请选择用户名 and no login is attempted.
        screen.Username = string.Empty;
        screen.LoginCommand.Execute(null);
        Assert.Equal("请选择用户名", screen.ErrorMessage);

        // A whitespace-only card number counts as empty.
        screen.CardNumber = "   ";
        screen.CardLoginCommand.Execute(null);
        Assert.Equal("卡号不能为空", screen.ErrorMessage);
        Assert.False(host.Session.IsLoggedIn);
    }
}
