// Stand-in for the host SDK's SDM.Core.Cfg (not served): sectioned configuration files, with a
// host implementation over JSON files in one folder.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SDM.Core.Cfg;

/// <summary>配置作用域。</summary>
public enum CfgScope
{
    Auto,
    Engineering
}

/// <summary>按文件与分节读写配置。</summary>
public interface ICfgFile
{
    /// <summary>读取一节；文件或分节不存在时返回新对象。</summary>
    T LoadSection<T>(string file, string section, CfgScope scope = CfgScope.Auto) where T : new();

    void SaveSection<T>(string file, string section, T value, CfgScope scope = CfgScope.Auto);
}

/// <summary>
/// 宿主实现：每个配置文件是目录下的一个 JSON 对象，每节一个属性。Auto 与 Engineering 读写同一文件。
/// </summary>
public sealed class JsonCfgFile : ICfgFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _folder;
    private readonly object _gate = new();

    public JsonCfgFile(string folder) => _folder = folder;

    public T LoadSection<T>(string file, string section, CfgScope scope = CfgScope.Auto) where T : new()
    {
        lock (_gate)
        {
            var node = ReadFile(file)[section];
            return node is null ? new T() : node.Deserialize<T>(Options) ?? new T();
        }
    }

    public void SaveSection<T>(string file, string section, T value, CfgScope scope = CfgScope.Auto)
    {
        lock (_gate)
        {
            var root = ReadFile(file);
            root[section] = JsonSerializer.SerializeToNode(value, Options);
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, file), root.ToJsonString(Options));
        }
    }

    private JsonObject ReadFile(string file)
    {
        var path = Path.Combine(_folder, file);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject() : new JsonObject();
    }
}
