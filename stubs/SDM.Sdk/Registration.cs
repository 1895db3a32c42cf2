// Stand-in for the host SDK's SDM.Plugin.SDK.Registration (not served): registration markers and
// the singleton alias extension.
using Microsoft.Extensions.DependencyInjection;

namespace SDM.Plugin.SDK.Registration;

/// <summary>标记由宿主自动注册的类型。</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AutoRegisterAttribute : Attribute
{
}

/// <summary>标记按自身类型注册为单例。</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute : Attribute
{
}

/// <summary>标记按 T 注册为单例。</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class SingletonAttribute<T> : Attribute
{
}

public static class RegistrationExtensions
{
    /// <summary>TService 解析为已注册的 TImpl 单例本身。</summary>
    public static IServiceCollection AddSingletonAlias<TService, TImpl>(this IServiceCollection services)
        where TService : class
        where TImpl : class, TService
        => services.AddSingleton<TService>(sp => sp.GetRequiredService<TImpl>());
}
