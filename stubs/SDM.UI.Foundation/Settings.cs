// Stand-in for the host's SDM.UI.Foundation.Settings (not served): setting view definitions and
// their registrations, kept in the service collection for the host to read.
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Operation;

namespace SDM.UI.Foundation.Settings;

/// <summary>设置页定义。</summary>
public sealed class SettingViewDef
{
    public string SettingId { get; init; } = string.Empty;

    public string SettingName { get; init; } = string.Empty;

    public string NameKey { get; init; } = string.Empty;

    public string Icon { get; init; } = string.Empty;

    public int Order { get; init; }

    public string SectionId { get; init; } = string.Empty;

    public OperationMode MinOperationMode { get; init; }
}

/// <summary>设置页与其视图工厂。</summary>
public sealed record SettingViewRegistration(SettingViewDef Definition, Func<IServiceProvider, object> Factory);

/// <summary>组合设置页（成员由 CompositeAppMemberRegistration 加入）。</summary>
public sealed record CompositeSettingsPageRegistration(SettingViewDef Definition);

/// <summary>组合设置页的一个配置成员。</summary>
public sealed record CompositeAppMemberRegistration(Type OptionsType, string PageSettingId, string TitleKey, int Order);

public static class SettingsRegistrationExtensions
{
    public static IServiceCollection RegisterSettingView(
        this IServiceCollection services, SettingViewDef definition, Func<IServiceProvider, object> factory)
        => services.AddSingleton(new SettingViewRegistration(definition, factory));

    public static IServiceCollection RegisterCompositeSettingsPage(this IServiceCollection services, SettingViewDef definition)
        => services.AddSingleton(new CompositeSettingsPageRegistration(definition));

    public static IServiceCollection RegisterCompositeAppMember<TOptions>(
        this IServiceCollection services, string pageSettingId, string titleKey, int order)
        => services.AddSingleton(new CompositeAppMemberRegistration(typeof(TOptions), pageSettingId, titleKey, order));
}
