/*
 * Adapts System.Text.Json to the patch library's ISerializer with one shared options instance that
 * indents written JSON and keeps the default case-sensitive property names.
 */
using System.Text.Json;
using MHLab.Patch.Core.Serializing;

namespace FENVOMEX.Launcher.Wpf.Serializing;

public class JsonSerializer : ISerializer {
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string Serialize<T>(T data) => System.Text.Json.JsonSerializer.Serialize(data, Options);

    public T Deserialize<T>(string data) => System.Text.Json.JsonSerializer.Deserialize<T>(data, Options);
}
