/*
 * Wires the security plugin into the host by registering its services, view models, navigation
 * entries, settings pages and a runtime participant. Registrations are collected in a
 * ServiceCollection and then populated into the Prism container, after which the Prism-only view
 * and dialog registrations are added. At runtime, SecurityRuntimeParticipant connects the idle
 * monitor to session logout and ensures the users file exists. It then optionally logs in
 * automatically when the Security.json policy enables DebugAutoLogin.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Security.Cfg;
using Plugin.Platform.Security.Services;
using Plugin.Platform.Security.ViewModels;
using Plugin.Platform.Security.Views;
using Prism.Dialogs;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Security;
using SDM.Equipment.Operation;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Navigation;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Settings;
using System;
using System.Threading.Tasks;

namespace Plugin.Platform.Security;

[AutoRegister]
public class SecurityModule : IModule
{
    /// <summary>
    /// Prism calls this after RegisterTypes. If the localization service resolves to null, resource
    /// registration is skipped rather than failing module start.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        var loc = containerProvider.Resolve<ILocalizationService>();
        if (loc == null) return;
        loc.RegisterResourceProviders("Security", typeof(SecurityModule).Assembly);
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Everything added to this collection, including what ConfigureManual adds, only reaches
        // the container through the Populate call below. Any registration added to it after
        // Populate would be lost.
        var sc = new ServiceCollection();
        sc.AddSingleton<AutoLogoutWarningService>();
        sc.AddSingleton<DefaultEngineeringPasswordService>();
        // Each alias line pairs an interface with the concrete singleton registered on the line
        // before it.
        sc.AddSingletonAlias<IEngineeringPasswordService, DefaultEngineeringPasswordService>();
        sc.AddSingleton<MachineUserService>();
        sc.AddSingletonAlias<IUserManagementService, MachineUserService>();
        sc.AddSingleton<SecurityApprovalDialogService>();
        sc.AddSingleton<SecurityOperationAuditService>();
        sc.AddSingletonAlias<ISecurityAuditService, SecurityOperationAuditService>();
        sc.AddSingleton<UserAutoLogoutMonitor>();
        sc.AddSingleton<UserPermissionService>();
        sc.AddSingleton<UserSessionService>();
        sc.AddSingletonAlias<ISecurityService, UserSessionService>();
        sc.AddSingleton<WindowsUserActivityReader>();
        ConfigureManual(sc);
        ((IContainerExtension)containerRegistry).Populate(sc);
        ConfigurePrism(containerRegistry);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        // The participant is exposed both as its concrete type and as ISdmRuntimeParticipant, so
        // the host's runtime can find it.
        services.AddSingleton<SecurityRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, SecurityRuntimeParticipant>();

        // A factory is used so the view model mixes required services, which throw when missing,
        // with optional ones from GetService, which arrive as null when unregistered.
        services.AddSingleton(ctx => new UserManagementViewModel(
            ctx.GetRequiredService<UserSessionService>(),
            ctx.GetRequiredService<MachineUserService>(),
            ctx.GetRequiredService<UserPermissionService>(),
            ctx.GetRequiredService<Prism.Events.IEventAggregator>(),
            ctx.GetService<ILocalizationService>(),
            ctx.GetService<ISecurityAuditService>(),
            ctx.GetService<IDialogService>(),
            ctx.GetService<Prism.Events.IEventAggregator>()));

        services.AddSingleton(ctx => new UserLoginViewModel(
            ctx.GetRequiredService<UserSessionService>(),
            ctx.GetRequiredService<MachineUserService>(),
            ctx.GetService<ILocalizationService>()));

        // ViewId must match the navigation name registered in ConfigurePrism, or selecting this
        // task would not find the view.
        services.AddSingleton(new WorkspaceTaskDefinition
        {
            TaskId = "System.Users",
            WorkspaceId = "Workspace.System",
            ViewId = "User.Management",
            DefaultIntent = "Configure",
            TextKey = "Main.NavUser",
            Icon = "User",
            Order = 30
        });

        // Visible only from Admin operation mode upward. The view is constructed with the
        // UserManagementViewModel singleton resolved from the container.
        services.RegisterSettingView(
            new SettingViewDef
            {
                SettingId = "Security.UserManagement",
                SettingName = Loc.T("Security.UserManagement", "用户管理"),
                Icon = "User",
                Order = 120,
                SectionId = "System",
                MinOperationMode = OperationMode.Admin
            },
            ctx => new UserManagementView(ctx.GetRequiredService<UserManagementViewModel>()));

        // Creates the Engineer-level page that the two members below attach to through a
        // pageSettingId equal to this SettingId.
        services.RegisterCompositeSettingsPage(
            new SettingViewDef
            {
                SettingId = "Composite.System.AccountSecurity",
                SettingName = "账户安全",
                NameKey = "Main.Settings.Composite.AccountSecurity",
                Icon = "Shield",
                Order = 100,
                SectionId = "System",
                MinOperationMode = OperationMode.Engineer
            });

        // Order 10 places the policy options before the elevation options, which use order 20.
        services.RegisterCompositeAppMember<SecurityPolicyOptions>(
            pageSettingId: "Composite.System.AccountSecurity",
            titleKey: "Security.PolicySettingsTitle",
            order: 10);

        services.RegisterCompositeAppMember<SecurityElevationOptions>(
            pageSettingId: "Composite.System.AccountSecurity",
            titleKey: "Security.ElevationSettingsTitle",
            order: 20);
    }

    private void ConfigurePrism(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<UserManagementView, UserManagementViewModel>("User.Management");

        // Dialog callers must use this exact name to open the justification dialog.
        containerRegistry.RegisterDialog<OperationJustificationDialog, OperationJustificationDialogViewModel>(
            "SDM.Dialog.OperationJustification");
    }
}

/// <summary>
/// 安全服务启动参与器。
/// 
/// 职责：
///   1. InitializeAsync：配置空闲监听、确保用户文件存在、DEBUG 自动登录
/// </summary>
internal sealed class SecurityRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly UserSessionService _sessionService;
    private readonly MachineUserService _userService;
    private readonly UserAutoLogoutMonitor _idleMonitor;
    private readonly AutoLogoutWarningService _idleWarning;
    private readonly ICfgFile _cfgFile;
    private readonly ILogService _logger;

    public SecurityRuntimeParticipant(
        UserSessionService sessionService,
        MachineUserService userService,
        UserAutoLogoutMonitor idleMonitor,
        AutoLogoutWarningService idleWarning,
        ICfgFile cfgFile,
        ILogService logger)
    {
        _sessionService = sessionService;
        _userService = userService;
        _idleMonitor = idleMonitor;
        _idleWarning = idleWarning;
        _cfgFile = cfgFile;
        _logger = logger;
        // BestEffort criticality plus the declared dependency on the storage participant describe
        // how the host should treat and order this participant.
        Descriptor = new RuntimeParticipantDescriptor(
            "Plugin.Platform.Security",
            "安全服务",
            RuntimeCriticality.BestEffort,
            new[] { "Plugin.Platform.Storage" });
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(System.Threading.CancellationToken ct)
    {
        // The logout method is passed as the idle-timeout callback, together with the warning
        // service, before any user can log in.
        _idleMonitor.Configure(_sessionService.LogoutForIdleTimeout, _idleWarning);
        // Runs before the debug policy step so an automatic login has a users file to check
        // against.
        _userService.EnsureDefaultUsersFileExists();
        return InitializeDebugPolicyAsync(ct);
    }
    public Task StartAsync(System.Threading.CancellationToken ct)
    {
        // Throws OperationCanceledException if cancellation was already requested; otherwise there
        // is nothing to start.
        ct.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task OnApplicationReadyAsync(System.Threading.CancellationToken ct) => Task.CompletedTask;

    public Task StopAsync(System.Threading.CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Any failure reading the policy leaves debugAutoLogin false, so a missing or broken
    /// Security.json never causes an automatic login. An exception from LoginAsync itself is not
    /// caught here and propagates to the InitializeAsync caller.
    /// </summary>
    private async Task InitializeDebugPolicyAsync(System.Threading.CancellationToken ct)
    {
        var debugAutoLogin = false;
        try
        {
            var policy = _cfgFile.LoadSection<SecurityPolicyOptions>(
                "Security.json",
                "Policy",
                CfgScope.Engineering);
            debugAutoLogin = policy.DebugAutoLogin;
        }
        catch (Exception ex)
        {
            _logger.Warn($"读取 Security:Policy 配置失败，DEBUG 自动登录回退默认值: {ex.Message}");
        }

        if (debugAutoLogin)
        {
            // Runs only when the loaded policy sets DebugAutoLogin, logging in as the admin
            // account.
            await _sessionService.LoginAsync("admin", "admin", ct);
            _logger.Info("DEBUG 模式：已自动登录管理员");
        }

        _logger.Info("安全服务初始化完成");
    }
}
