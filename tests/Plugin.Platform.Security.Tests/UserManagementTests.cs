/*
 * Drives UserManagementViewModel's commands against TestHost's real user store and audit trail.
 * Adding, editing and deleting users, and cancelling unsaved work, are each checked in the store,
 * in the view model's Users list, on a fresh login screen and in the audit rows. CreateViewModel
 * passes the same EventAggregator for two parameters and null for two others.
 */
using Plugin.Platform.Security.Models;
using Plugin.Platform.Security.Services;
using Plugin.Platform.Security.ViewModels;
using Xunit;

namespace Plugin.Platform.Security.Tests;

public sealed class UserManagementTests
{
    private static UserManagementViewModel CreateViewModel(TestHost host)
        => new(host.Session, host.Users, new UserPermissionService(), host.Events, null, host.Audit, null, host.Events);

    [Fact]
    public async Task AddEditAndDelete_AreStoredAndAudited()
    {
        using var host = await TestHost.StartAsync();
        // The admin login makes the add audited under admin.
        await host.Session.LoginWithPolicyAsync("admin", "admin");
        var vm = CreateViewModel(host);

        // AddUserCommand creates and selects a new row. The store changes only on Save.
        vm.AddUserCommand.Execute(null);
        vm.SelectedUser!.Username = "lead1";
        vm.SelectedUser.DisplayName = "Line Lead";
        vm.Password = "pw1";
        vm.SaveCommand.Execute(null);

        // A new account gets the Operator role.
        Assert.Contains(host.Users.GetUsers(), u => u.Username == "lead1" && u.Role == "Operator");
        Assert.Contains(vm.Users, u => u.Username == "lead1");
        // A new login screen lists the saved account.
        using (var screen = new UserLoginViewModel(host.Session, host.Users))
            Assert.Contains(screen.AvailableUsers, u => u.Username == "lead1");
        // Logging in as lead1 shows that the Password property was stored with the account.
        await host.Session.LogoutAsync();
        Assert.Equal(LoginAttemptStatus.Success, (await host.Session.LoginWithPolicyAsync("lead1", "pw1")).Status);

        vm.SelectedUser = vm.Users.Single(u => u.Username == "lead1");
        vm.SelectedUser.DisplayName = "Shift Lead";
        // Saving without setting Password keeps the old one, as the next login with pw1 shows.
        vm.SaveCommand.Execute(null);
        Assert.Equal("Shift Lead", host.Users.FindUser("lead1")!.DisplayName);
        Assert.Equal(LoginAttemptStatus.Success, (await host.Session.LoginWithPolicyAsync("lead1", "pw1")).Status);

        vm.SelectedUser = vm.Users.Single(u => u.Username == "lead1");
        vm.DeleteUserCommand.Execute(null);
        Assert.Null(host.Users.FindUser("lead1"));
        Assert.DoesNotContain(vm.Users, u => u.Username == "lead1");

        // lead1 is logged in by then, so Update and Delete are audited under lead1, not admin.
        Assert.Contains("User.Add:admin:Success", await host.AuditActionsAsync("User.Add"));
        Assert.Contains("User.Update:lead1:Success", await host.AuditActionsAsync("User.Update"));
        Assert.Contains("User.Delete:lead1:Success", await host.AuditActionsAsync("User.Delete"));
    }

    [Fact]
    public async Task Cancel_DropsAnUnsavedNewAccountAndUnsavedEdits()
    {
        using var host = await TestHost.StartAsync();
        var vm = CreateViewModel(host);

        // No one is logged in here.
        vm.AddUserCommand.Execute(null);
        vm.SelectedUser!.Username = "ghost";
        // An unsaved new row cannot be deleted.
        Assert.False(vm.DeleteUserCommand.CanExecute(null));
        // Cancel drops the unsaved row.
        vm.CancelCommand.Execute(null);

        vm.SelectedUser = vm.Users.Single();
        vm.SelectedUser.DisplayName = "changed";
        // Cancel on a saved row restores its stored values and clears the selection.
        vm.CancelCommand.Execute(null);

        Assert.Null(vm.SelectedUser);
        Assert.Equal(["admin"], vm.Users.Select(u => u.Username));
        Assert.NotEqual("changed", vm.Users.Single().DisplayName);
        Assert.Equal(["admin"], host.Users.GetUsers().Select(u => u.Username));
        // Nothing was saved, so no User.Add row exists.
        Assert.Empty(await host.AuditActionsAsync("User.Add"));
    }
}
