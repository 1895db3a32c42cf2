// Stand-in for the host's SDM.UI.Foundation.Localization (not served): text lookup in the string
// resources of registered assemblies, falling back to the default text.
using System.Reflection;
using System.Resources;

namespace SDM.UI.Foundation.Localization;

/// <summary>本地化服务。</summary>
public interface ILocalizationService
{
    void RegisterResourceProviders(string name, Assembly assembly);

    string GetText(string key, string defaultText);
}

/// <summary>宿主实现：登记程序集内的 .resources 资源，供 Loc 查找。</summary>
public sealed class LocalizationService : ILocalizationService
{
    public void RegisterResourceProviders(string name, Assembly assembly)
    {
        var managers = assembly.GetManifestResourceNames()
            .Where(n => n.EndsWith(".resources", StringComparison.Ordinal))
            .Select(n => new ResourceManager(n[..^".resources".Length], assembly))
            .ToList();
        lock (Loc.Providers) Loc.Providers[name] = managers;
    }

    public string GetText(string key, string defaultText) => Loc.T(key, defaultText);
}

/// <summary>静态文本查找：没有资源含此键时返回默认文本。</summary>
public static class Loc
{
    internal static readonly Dictionary<string, List<ResourceManager>> Providers = new();

    public static string T(string key, string defaultText)
    {
        lock (Providers)
        {
            foreach (var manager in Providers.Values.SelectMany(m => m))
            {
                if (manager.GetString(key) is { } text)
                    return text;
            }
        }

        return defaultText;
    }
}
