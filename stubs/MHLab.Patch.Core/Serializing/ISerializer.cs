// Stand-in for MHLab.Patch.Core: the serializer the context reads the server's answers with.
namespace MHLab.Patch.Core.Serializing;

public interface ISerializer {
    string Serialize<T>(T data);
    T Deserialize<T>(string data);
}
