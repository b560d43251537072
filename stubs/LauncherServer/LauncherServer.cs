// Stand-in for the game's patch and account server.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LauncherServer;

public class LauncherServer : IDisposable {
    private readonly string data;
    private readonly HttpListener listener = new();
    private readonly ConcurrentDictionary<string, string> staffTokens = new();

    public LauncherServer(string dataFolder, int port) {
        data = Path.GetFullPath(dataFolder);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start() {
        listener.Start();
        Task.Run(Loop);
    }

    public void Dispose() => listener.Close();

    private async Task Loop() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context) {
        (int, byte[]) answer;
        try { answer = Answer(context.Request); }
        catch (IOException) { answer = (404, []); }
        catch { answer = (500, []); }
        context.Response.StatusCode = answer.Item1;
        try { context.Response.Close(answer.Item2, false); } catch { }
    }

    private (int, byte[]) Answer(HttpListenerRequest request) {
        var path = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
        if (request.HttpMethod == "POST" && path == "login") return Login(request);
        var parts = path.Split('/', 2);
        if (parts[0] == "dev" && !IsStaff(request)) return (401, []);
        if (request.HttpMethod != "GET" || parts.Length < 2 || parts[0] is not ("patcher" or "dev")) return (404, []);
        var root = Path.Combine(data, parts[0]);
        var rest = parts[1];
        if (rest == "Builds/builds_index.json") {
            var builds = Directory.GetDirectories(Path.Combine(root, "Builds")).Select(Path.GetFileName).OrderBy(Version.Parse);
            return (200, JsonSerializer.SerializeToUtf8Bytes(new { AvailableBuilds = builds }));
        }
        var version = rest.StartsWith("Builds/build_") && rest.EndsWith(".json") ? rest[13..^5] : null;
        if (Version.TryParse(version, out _)) return (200, Files(Path.Combine(root, "Builds", version)));
        if (rest == "Updater/updater_index.json") return (200, Files(Path.Combine(root, "Updater")));
        var file = Path.GetFullPath(Path.Combine(root, rest));
        if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file)) return (404, []);
        return (200, File.ReadAllBytes(file));
    }

    private static byte[] Files(string folder) => JsonSerializer.SerializeToUtf8Bytes(new {
        Files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order().Select(file => new {
            RelativePath = Path.GetRelativePath(folder, file).Replace('\\', '/'),
            Size = new FileInfo(file).Length,
            Hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)))
        })
    });

    private (int, byte[]) Login(HttpListenerRequest request) {
        var login = JsonSerializer.Deserialize<User>(request.InputStream, JsonSerializerOptions.Web);
        var users = JsonSerializer.Deserialize<User[]>(File.ReadAllBytes(Path.Combine(data, "users.json")), JsonSerializerOptions.Web);
        var user = users.FirstOrDefault(u => u.Username == login.Username && u.Password == login.Password);
        if (user == null) return (401, []);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        if (user.Role == "staff") staffTokens[token] = user.Username;
        return (200, JsonSerializer.SerializeToUtf8Bytes(new { token, role = user.Role }));
    }

    private bool IsStaff(HttpListenerRequest request) {
        try {
            var header = request.Headers["Authorization"];
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..])).Split(':', 2);
            return header.StartsWith("Basic ") && staffTokens.TryGetValue(pair[1], out var name) && name == pair[0];
        } catch {
            return false;
        }
    }

    private record User(string Username, string Password, string Role);
}
