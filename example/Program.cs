/*
 * Hosts the security module in a bare WPF window by wiring every step by hand. Host services
 * (config, storage, logging, localization and events) go into the container, and the module then
 * registers its types and initializes. Each runtime participant runs its Initialize, Start and
 * ApplicationReady steps before any view is created. The window stacks the login view above two
 * buttons, and each button builds its view only when clicked. Closing the window stops every
 * participant.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Security;
using Plugin.Platform.Security.ViewModels;
using Plugin.Platform.Security.Views;
using Prism.Events;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Navigation;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Settings;

namespace Security.Example;

/// <summary>
/// 宿主示例：注册宿主服务，加载 SecurityModule，运行其运行时参与器，显示登录视图、用户管理设置页与用户管理工作区任务的导航视图。
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Config files live in data/config beside the executable, and StoragePathService puts
        // history data under data/History.
        var dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
        var hostServices = new ServiceCollection()
            .AddSingleton<ICfgFile>(new JsonCfgFile(Path.Combine(dataFolder, "config")))
            .AddSingleton<IStoragePathService>(new StoragePathService(dataFolder))
            .AddSingleton<ILogService, TraceLogService>()
            .AddSingleton<ILocalizationService, LocalizationService>()
            .AddSingleton<IEventAggregator, EventAggregator>();
        var container = new ServiceProviderContainer();
        // This must run before the first Resolve, because the container builds its service
        // provider once, on the first resolve, from whatever has been added by then.
        container.Populate(hostServices);

        var module = new SecurityModule();
        // RegisterTypes runs before OnInitialized, so the module's registrations exist before its
        // initialization resolves anything.
        module.RegisterTypes(container);
        module.OnInitialized(container);

        // The list is built once so that the Closed handler stops the same participant instances
        // that were started here.
        var participants = container.Resolve<IEnumerable<ISdmRuntimeParticipant>>().ToList();
        foreach (var participant in participants)
        {
            // Each participant finishes all three phases, blocking on this thread, before the next
            // participant begins.
            participant.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
            participant.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
            participant.OnApplicationReadyAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        var app = new Application();
        var loginView = new UserLoginView(container.Resolve<UserLoginViewModel>());
        var usersTask = container.Resolve<WorkspaceTaskDefinition>();
        // The view type is looked up by ViewId and resolved only on click. If the module
        // registered no view under that id, the dictionary indexer throws at click time.
        var openUsersTask = OpenInWindow(usersTask.ViewId, () => container.Resolve(container.Navigation[usersTask.ViewId].View));
        // Single throws if no registration, or more than one, has this setting id.
        var userManagement = container.Resolve<IEnumerable<SettingViewRegistration>>()
            .Single(r => r.Definition.SettingId == "Security.UserManagement");
        var openUserManagement = OpenInWindow(
            userManagement.Definition.SettingName, () => userManagement.Factory(container.Resolve<IServiceProvider>()));

        var window = new Window
        {
            Title = "Plugin.Platform.Security",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            Content = new StackPanel { Children = { loginView, openUserManagement, openUsersTask } }
        };
        // Participants are stopped one at a time, in the order they were started.
        window.Closed += (_, _) =>
        {
            foreach (var participant in participants)
                participant.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        };
        app.Run(window);
    }

    /// <summary>一个按钮：点击时在新窗口中显示 content 创建的内容。</summary>
    private static Button OpenInWindow(string title, Func<object?> content)
    {
        var button = new Button { Content = title, Margin = new Thickness(16) };
        // Every click creates a new window with newly created content.
        button.Click += (_, _) => new Window { Title = title, Width = 800, Height = 500, Content = content() }.Show();
        return button;
    }
}
