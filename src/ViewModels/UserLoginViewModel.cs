/*
 * Drives a login screen. It lists the enabled local users with a preselected name, and it logs in
 * by password or by card through the session service. Its busy flag disables both login commands
 * while an attempt runs. When a login reports that the password must change, it shows a change
 * dialog, changes the password and logs in again. The displayed session state comes from the
 * session service and refreshes on its SessionChanged event, on the UI thread. Dispose detaches
 * that handler.
 */
using SDM.UI.Foundation.Mvvm;
using Plugin.Platform.Security.Models;
using Plugin.Platform.Security.Services;
using Plugin.Platform.Security.Views;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Localization;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Plugin.Platform.Security.ViewModels
{
    /// <summary>
    /// 用户登录 ViewModel
    /// </summary>
    public sealed class UserLoginViewModel : ObservableObject, IDisposable
    {
        private readonly UserSessionService _sessionService;
        private readonly MachineUserService _userService;
        /// <summary>
        /// The localization service is optional; GetText falls back to the built-in default texts
        /// when it is absent.
        /// </summary>
        private readonly ILocalizationService? _localizationService;

        private bool _isLoading;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _cardNumber = string.Empty;
        private string _errorMessage = string.Empty;

        public UserLoginViewModel(
            UserSessionService sessionService,
            MachineUserService userService,
            ILocalizationService? localizationService = null)
        {
            _sessionService = sessionService;
            _userService = userService;
            _localizationService = localizationService;
            // The list is created before LoadAvailableUsers runs below, because that method fills
            // it in place.
            AvailableUsers = new ObservableCollection<LoginUserOption>();

            // Both login commands are disabled while a login runs; the IsLoading setter raises
            // their CanExecuteChanged so the UI re-queries this.
            LoginCommand = new SimpleCommand(
                async _ => await LoginAsync(),
                _ => !_isLoading);

            CardLoginCommand = new SimpleCommand(
                async _ => await CardLoginAsync(),
                _ => !_isLoading);

            // Logout has no can-execute check, so it stays enabled even during a login.
            LogoutCommand = new SimpleCommand(
                async _ => await LogoutAsync());

            LoadAvailableUsers();

            // 监听会话变化
            _sessionService.SessionChanged += OnSessionChanged;
        }

        /// <summary>
        /// Unsubscribing stops the session service from calling back into, and holding a reference
        /// to, this view model.
        /// </summary>
        public void Dispose() => _sessionService.SessionChanged -= OnSessionChanged;

        private void OnSessionChanged(object? sender, EventArgs e)
        {
            RefreshLoginStateOnUiThread();
        }

        /// <summary>
        /// SessionChanged may be raised off the UI thread. In that case the refresh is queued on
        /// the dispatcher without waiting. If there is no application dispatcher, or this is
        /// already its thread, it runs inline.
        /// </summary>
        private void RefreshLoginStateOnUiThread()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                _ = dispatcher.BeginInvoke(new Action(RefreshLoginState));
                return;
            }

            RefreshLoginState();
        }

        /// <summary>
        /// The user list is reloaded only when logged out. All five session properties are then
        /// re-announced, because they read the service directly and have no fields of their own.
        /// </summary>
        private void RefreshLoginState()
        {
            if (!_sessionService.IsLoggedIn)
            {
                LoadAvailableUsers();
            }

            OnPropertyChanged(nameof(IsLoggedIn));
            OnPropertyChanged(nameof(IsNotLoggedIn));
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(RoleName));
            OnPropertyChanged(nameof(LoginTimeText));
        }

        #region Properties

        /// <summary>登录命令</summary>
        public ICommand LoginCommand { get; }

        /// <summary>刷卡登录命令</summary>
        public ICommand CardLoginCommand { get; }

        /// <summary>注销命令</summary>
        public ICommand LogoutCommand { get; }

        public ObservableCollection<LoginUserOption> AvailableUsers { get; }

        /// <summary>
        /// Card login is always offered.
        /// </summary>
        public bool IsCardLoginAvailable => true;

        /// <summary>是否已登录</summary>
        public bool IsLoggedIn => _sessionService.IsLoggedIn;

        public bool IsNotLoggedIn => !_sessionService.IsLoggedIn;

        /// <summary>当前用户显示名</summary>
        public string DisplayName => _sessionService.CurrentUser?.DisplayName ?? _sessionService.CurrentUser?.Username ?? string.Empty;

        /// <summary>当前用户角色</summary>
        public string RoleName
        {
            get
            {
                // Only the first role is shown, translated by GetRoleDisplayName.
                var roles = _sessionService.CurrentUser?.Roles;
                if (roles == null || roles.Count == 0) return string.Empty;
                return GetRoleDisplayName(roles[0]);
            }
        }

        /// <summary>登录时间</summary>
        public string LoginTimeText => _sessionService.CurrentUser?.LoginTime.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;

        /// <summary>
        /// 用户名
        /// </summary>
        public string Username
        {
            get => _username;
            // Null becomes empty, so LoginAsync's blank check sees a string; the other setters
            // store values as given.
            set => SetProperty(ref _username, value ?? string.Empty);
        }

        /// <summary>
        /// 密码
        /// </summary>
        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        /// <summary>
        /// 卡号
        /// </summary>
        public string CardNumber
        {
            get => _cardNumber;
            set => SetProperty(ref _cardNumber, value);
        }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// 是否正在加载
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // Re-evaluates both login commands only when the value actually changes, so their
                // buttons are greyed out while a login is running.
                if (SetProperty(ref _isLoading, value))
                {
                    (LoginCommand as SimpleCommand)?.RaiseCanExecuteChanged();
                    (CardLoginCommand as SimpleCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        #endregion

        /// <summary>
        /// 加载可选择的本地用户列表（仅未禁用的用户）。
        /// </summary>
        public void LoadAvailableUsers()
        {
            // The current name is captured before the list is rebuilt, so the earlier choice can
            // be restored afterwards.
            var previous = _username;
            // Disabled users are left out, and the rest are ordered by Id, which decides the final
            // fallback choice.
            var users = _userService.GetUsers()
                .Where(u => !u.IsDisabled)
                .OrderBy(u => u.Id)
                .Select(u => new LoginUserOption(u.Username, u.DisplayName))
                .ToList();

            AvailableUsers.Clear();
            foreach (var user in users)
            {
                AvailableUsers.Add(user);
            }

            // With no selectable users, the name is cleared so no stale user stays selected.
            if (AvailableUsers.Count == 0)
            {
                Username = string.Empty;
                return;
            }

            // The earlier choice is kept when it matches case-insensitively, taking the list's
            // spelling: a previous "ADMIN" with "admin" listed becomes "admin".
            if (!string.IsNullOrWhiteSpace(previous)
                && AvailableUsers.Any(u => string.Equals(u.Username, previous, StringComparison.OrdinalIgnoreCase)))
            {
                Username = AvailableUsers.First(u => string.Equals(u.Username, previous, StringComparison.OrdinalIgnoreCase)).Username;
                return;
            }

            // Otherwise "admin" is preferred if present, else the user with the lowest Id.
            var admin = AvailableUsers.FirstOrDefault(u => string.Equals(u.Username, "admin", StringComparison.OrdinalIgnoreCase));
            Username = admin?.Username ?? AvailableUsers[0].Username;
        }

        private async Task LoginAsync()
        {
            // Only the user name is required; an empty password is passed on to the service as is.
            if (string.IsNullOrWhiteSpace(_username))
            {
                ErrorMessage = GetText("Security.LoginErrorUserNameRequired", "请选择用户名");
                return;
            }

            ErrorMessage = string.Empty;
            // The busy flag is set before the first await, and the finally block resets it on
            // every path.
            IsLoading = true;

            try
            {
                var result = await _sessionService.LoginWithPolicyAsync(_username, _password);
                switch (result.Status)
                {
                    // On success the typed password is cleared. A required password change goes to
                    // the dialog flow. Any other status shows the service's detail or a generic
                    // credentials error.
                    case LoginAttemptStatus.Success:
                        Password = string.Empty;
                        ErrorMessage = string.Empty;
                        break;
                    case LoginAttemptStatus.PasswordChangeRequired:
                        // Awaited inside the try, so the commands stay disabled through the dialog
                        // and its errors reach the catch.
                        await HandlePasswordChangeRequiredAsync(result.Detail);
                        break;
                    default:
                        ErrorMessage = result.Detail ?? GetText("Security.LoginErrorInvalidCredentials", "用户名或密码错误");
                        break;
                }
            }
            catch (Exception ex)
            {
                AsyncUi.ReportException("UserLogin.Login", ex);
                ErrorMessage = FormatText("Security.LoginErrorFailed", "登录失败: {0}", ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// 处理密码到期/需强制改密登录时的改密流程。
        /// </summary>
        private async Task HandlePasswordChangeRequiredAsync(string? prompt)
        {
            // The service's prompt is preferred over the default text. ShowDialog is modal, so the
            // flow pauses until the user closes the dialog.
            var dialog = new ChangePasswordDialog(_username, prompt ?? GetText("Security.PasswordExpiredPrompt", "密码已过期，请设置新密码"));
            // A cancel or close, false or null, leaves the user logged out and shows the prompt as
            // the error.
            if (dialog.ShowDialog() != true)
            {
                ErrorMessage = prompt ?? GetText("Security.PasswordExpiredPrompt", "密码已过期，请设置新密码");
                return;
            }

            // The old password is the one just typed, and a null new password becomes empty.
            var changeResult = await _sessionService.ChangeExpiredPasswordAsync(_username, _password, dialog.NewPassword ?? string.Empty);
            if (!changeResult.Success)
            {
                ErrorMessage = changeResult.ErrorMessage ?? GetText("Security.StatusOperationFailed", "操作失败");
                return;
            }

            // A second login is needed because changing the password does not itself log the user
            // in.
            var loginResult = await _sessionService.LoginWithPolicyAsync(_username, dialog.NewPassword ?? string.Empty);
            if (loginResult.Status == LoginAttemptStatus.Success)
            {
                Password = string.Empty;
                ErrorMessage = string.Empty;
            }
            else
            {
                ErrorMessage = loginResult.Detail ?? GetText("Security.LoginErrorInvalidCredentials", "用户名或密码错误");
            }
        }

        private async Task CardLoginAsync()
        {
            // Trimming makes a whitespace-only card number count as empty.
            var cardNumber = (_cardNumber ?? string.Empty).Trim();
            if (cardNumber.Length == 0)
            {
                ErrorMessage = GetText("Security.CardEmpty", "卡号不能为空");
                return;
            }

            ErrorMessage = string.Empty;
            IsLoading = true;

            try
            {
                var result = await _sessionService.LoginByCardAsync(cardNumber);
                if (result.Success)
                {
                    ErrorMessage = string.Empty;
                }
                else
                {
                    ErrorMessage = FormatText(
                        "Security.CardLoginFailed",
                        "刷卡登录失败: {0}",
                        result.ErrorMessage ?? string.Empty);
                }
            }
            catch (Exception ex)
            {
                AsyncUi.ReportException("UserLogin.CardLogin", ex);
                ErrorMessage = FormatText("Security.CardLoginFailed", "刷卡登录失败: {0}", ex.Message);
            }
            finally
            {
                // The card field is cleared after success, failure or exception alike, so the next
                // swipe starts empty.
                CardNumber = string.Empty;
                IsLoading = false;
            }
        }

        private async Task LogoutAsync()
        {
            // Nothing here refreshes the displayed state; that happens only through
            // OnSessionChanged.
            await _sessionService.LogoutAsync();
        }

        private string GetText(string key, string defaultValue)
        {
            // With no service, or a null result from it, the default text is used.
            return _localizationService?.GetText(key, defaultValue) ?? defaultValue;
        }

        private string FormatText(string key, string defaultFormat, params object[] args)
        {
            // The localized text is used as the format: with no service, key
            // "Security.LoginErrorFailed", default "登录失败: {0}" and argument "timeout" give "登录失败:
            // timeout".
            return string.Format(GetText(key, defaultFormat), args);
        }

        /// <summary>
        /// Role codes match case-sensitively, and an unknown code is shown unchanged.
        /// </summary>
        private string GetRoleDisplayName(string role) => role switch
        {
            "Admin" => GetText("Security.RoleAdmin", "管理员"),
            "Vendor" => GetText("Security.RoleVendor", "厂商管理员"),
            "EE" => GetText("Security.RoleEE", "电气工程师"),
            "PE" => GetText("Security.RolePE", "工艺工程师"),
            "Operator" => GetText("Security.RoleOperator", "操作员"),
            "Inspector" => GetText("Security.RoleInspector", "检验员"),
            _ => role
        };

        /// <summary>
        /// 简单命令实现
        /// </summary>
        internal sealed class SimpleCommand : ICommand
        {
            private readonly Func<object?, Task> _execute;
            private readonly Func<object?, bool>? _canExecute;

            public SimpleCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public event EventHandler? CanExecuteChanged;

            /// <summary>
            /// A command built without a predicate is always executable.
            /// </summary>
            public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

            public void Execute(object? parameter)
            {
                try
                {
                    // Execute returns without waiting for the task; this catch sees only
                    // exceptions thrown synchronously by the FireAndForget call itself.
                    AsyncUi.FireAndForget(() => _execute(parameter), "UserLogin.Command");
                }
                catch (Exception ex)
                {
                    AsyncUi.ReportException("UserLogin.Command", ex);
                }
            }

            /// <summary>
            /// Raised by the IsLoading setter so bound buttons re-query CanExecute.
            /// </summary>
            public void RaiseCanExecuteChanged()
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 登录页用户名下拉只显示这些基本字段。
        /// </summary>
        public sealed record LoginUserOption(string Username, string DisplayName)
        {
            /// <summary>
            /// Both names are shown only when the display name is non-blank and differs ordinally,
            /// e.g. "Admin" and "admin" give "Admin (admin)"; otherwise only Username is shown.
            /// </summary>
            public string DisplayText => !string.IsNullOrWhiteSpace(DisplayName)
                && !string.Equals(DisplayName, Username, StringComparison.Ordinal)
                ? $"{DisplayName} ({Username})"
                : Username;

            /// <summary>
            /// A control that renders items through ToString shows DisplayText.
            /// </summary>
            public override string ToString() => DisplayText;
        }
    }
}
