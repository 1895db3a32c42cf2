/*
 * Drives the account list and edit form on top of MachineUserService. The list is refilled from
 * the users file at construction and after every Save, Delete or Cancel, so edits exist only on
 * the listed objects until they are saved. Add appends an unsaved account and enters add mode, and
 * Save then chooses AddUser or UpdateUser by that mode. Each saved change is audited under the
 * logged-in user's name, or "system" when no one is logged in.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Platform.Security.Models;
using Plugin.Platform.Security.Services;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SimpleCommand = Plugin.Platform.Security.ViewModels.UserLoginViewModel.SimpleCommand;

namespace Plugin.Platform.Security.ViewModels;

/// <summary>
/// 用户管理 ViewModel：账户列表、新增/编辑保存、删除与取消，每次保存的变更写审计。
/// </summary>
public sealed class UserManagementViewModel : ObservableObject
{
    private readonly UserSessionService _sessionService;
    private readonly MachineUserService _userService;
    private readonly ISecurityAuditService? _auditService;

    private MachineUser? _selectedUser;
    private bool _isAddMode;

    public UserManagementViewModel(
        UserSessionService sessionService,
        MachineUserService userService,
        UserPermissionService permissionService,
        IEventAggregator eventAggregator,
        ILocalizationService? localizationService,
        ISecurityAuditService? auditService,
        IDialogService? dialogService,
        IEventAggregator? optionalEventAggregator)
    {
        _sessionService = sessionService;
        _userService = userService;
        _auditService = auditService;

        AddUserCommand = new SimpleCommand(_ => Run(AddUser));
        // Save needs a selected account. Delete also needs add mode to be off, so an unsaved new
        // account cannot be deleted and can only be dropped by Cancel.
        SaveCommand = new SimpleCommand(_ => Run(Save), _ => _selectedUser != null);
        DeleteUserCommand = new SimpleCommand(_ => Run(Delete), _ => _selectedUser != null && !_isAddMode);
        CancelCommand = new SimpleCommand(_ => Run(Reload));

        Reload();
    }

    public ObservableCollection<MachineUser> Users { get; } = new();

    /// <summary>表格与编辑表单共用的当前账户；新增模式下是尚未保存的新账户。</summary>
    public MachineUser? SelectedUser
    {
        get => _selectedUser;
        set => SetProperty(ref _selectedUser, value);
    }

    /// <summary>编辑表单中输入的新密码；为空表示不修改密码。</summary>
    public string Password { get; set; } = string.Empty;

    public ICommand AddUserCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand DeleteUserCommand { get; }

    public ICommand CancelCommand { get; }

    private void AddUser()
    {
        _isAddMode = true;
        // The password is cleared so that text typed for the previously selected account is not
        // applied to the new one.
        Password = string.Empty;
        // The new account joins the list so the grid can select it; Cancel's reload removes it.
        var user = new MachineUser { Role = "Operator" };
        // The new account's Id stays 0 until AddUser assigns the next one.
        Users.Add(user);
        SelectedUser = user;
    }

    private void Save()
    {
        var user = _selectedUser;
        if (user == null) return;

        // An empty password leaves the hash as it was. A new account saved this way keeps the
        // empty default hash.
        if (!string.IsNullOrEmpty(Password))
            MachineUserService.SetPassword(user, Password);

        if (_isAddMode)
            _userService.AddUser(user);
        else
            _userService.UpdateUser(user);

        // The audit has to run before Reload, because Reload clears _isAddMode, and that flag
        // picks the action name.
        Audit(_isAddMode ? "User.Add" : "User.Update", user.Username);
        Reload();
    }

    private void Delete()
    {
        var user = _selectedUser;
        // An audit entry is written only when the file actually lost an account.
        if (user != null && _userService.DeleteUser(user.Id))
            Audit("User.Delete", user.Username);
        Reload();
    }

    /// <summary>
    /// Reloading from the users file leaves add mode and drops edits that were never saved.
    /// </summary>
    private void Reload()
    {
        _isAddMode = false;
        Password = string.Empty;
        // Clearing the selection makes the CanExecute checks of Save and Delete false.
        SelectedUser = null;
        Users.Clear();
        foreach (var user in _userService.GetUsers())
            Users.Add(user);
    }

    private void Audit(string action, string username)
        => _auditService?.Log(new SecurityAuditEntry
        {
            Username = _sessionService.CurrentUser?.Username ?? "system",
            Action = action,
            Target = username,
            Result = AuditResult.Success,
            Detail = $"账户 {username}"
        });

    /// <summary>
    /// The action runs before any task exists, so an exception thrown by the action escapes Run
    /// directly and is not carried in the returned task.
    /// </summary>
    private static Task Run(Action action)
    {
        action();
        return Task.CompletedTask;
    }
}
