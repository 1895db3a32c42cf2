// Stand-in for Prism.Ioc (not served): the container interfaces and a container that hands
// registrations on to Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

/// <summary>解析已注册的服务。</summary>
public interface IContainerProvider
{
    T Resolve<T>();
}

/// <summary>注册导航视图与对话框。</summary>
public interface IContainerRegistry
{
    void RegisterForNavigation<TView, TViewModel>(string name);

    void RegisterDialog<TView, TViewModel>(string name);
}

/// <summary>同时可注册与解析的容器。</summary>
public interface IContainerExtension : IContainerProvider, IContainerRegistry
{
    void Populate(IServiceCollection services);
}

/// <summary>
/// 基于 Microsoft.Extensions.DependencyInjection 的容器：首次解析时建立服务提供者，
/// 导航与对话框按名称记录视图与视图模型类型，供宿主创建。
/// </summary>
public sealed class ServiceProviderContainer : IContainerExtension
{
    private readonly IServiceCollection _services = new ServiceCollection();
    private ServiceProvider? _provider;

    public Dictionary<string, (Type View, Type ViewModel)> Navigation { get; } = new();

    public Dictionary<string, (Type View, Type ViewModel)> Dialogs { get; } = new();

    public void Populate(IServiceCollection services)
    {
        foreach (var descriptor in services)
            _services.Add(descriptor);
    }

    public void RegisterForNavigation<TView, TViewModel>(string name)
    {
        Navigation[name] = (typeof(TView), typeof(TViewModel));
        _services.AddTransient(typeof(TView));
    }

    public void RegisterDialog<TView, TViewModel>(string name)
    {
        Dialogs[name] = (typeof(TView), typeof(TViewModel));
        _services.AddTransient(typeof(TView));
        _services.AddTransient(typeof(TViewModel));
    }

    /// <summary>未注册的服务返回 null。</summary>
    public T Resolve<T>() => (T)Resolve(typeof(T))!;

    /// <summary>
    /// Registrations added after the first Resolve never reach the provider built here, and an
    /// unregistered interface resolves to null. Prism's containers accept later registrations and
    /// throw in that case.
    /// </summary>
    public object? Resolve(Type type) => (_provider ??= _services.BuildServiceProvider()).GetService(type);
}
