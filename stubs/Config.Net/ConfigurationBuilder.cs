// Stand-in for the Config.Net library: an interface of properties read from and written to a JSON file.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Config.Net;

public class ConfigurationBuilder<T> where T : class {
    private string _jsonFilePath;

    public ConfigurationBuilder<T> UseJsonFile(string path) {
        _jsonFilePath = path;
        return this;
    }

    public T Build() {
        var config = DispatchProxy.Create<T, JsonFileConfiguration>();
        ((JsonFileConfiguration)(object)config).FilePath = _jsonFilePath;
        return config;
    }
}

/// <summary>
/// Every get reads the property's key from the file (no file or no key: the type's default);
/// every set writes the file at once.
/// </summary>
internal class JsonFileConfiguration : DispatchProxy {
    internal string FilePath;

    protected override object Invoke(MethodInfo method, object[] args) {
        var values = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
        values ??= new JsonObject();
        var key = method.Name.Substring(4);

        if (method.Name.StartsWith("get_")) {
            var type = method.ReturnType;
            return values[key] is JsonNode value ? value.Deserialize(type)
                : type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        values[key] = JsonSerializer.SerializeToNode(args[0], method.GetParameters()[0].ParameterType);
        File.WriteAllText(FilePath, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return null;
    }
}
