// Stand-in for Prism.Modularity (not served): the module contract.
using Prism.Ioc;

namespace Prism.Modularity;

/// <summary>模块：先注册类型，再在容器就绪后初始化。</summary>
public interface IModule
{
    void RegisterTypes(IContainerRegistry containerRegistry);

    void OnInitialized(IContainerProvider containerProvider);
}
