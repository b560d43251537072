/*
 * Sets up the world for a single test. The constructor creates the server's branch folders and
 * users.json, starts LauncherServer on ServerUrl, points every region URL and the login URL at
 * that server, and loads the user config from settings.json in the launcher folder. CreateContext
 * wires an UpdatingContext the way the window does. Dispose stops the server and deletes the temp
 * folder, so each test creates its own instance in a using statement.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Config.Net;
using FENVOMEX.Launcher.Wpf.Downloaders;
using FENVOMEX.Launcher.Wpf.Localization;
using FENVOMEX.Launcher.Wpf.Serializing;
using FENVOMEX.Launcher.Wpf.Utilities;
using MHLab.Patch.Core.Client;
using MHLab.Patch.Core.Client.Progresses;
using MHLab.Patch.Core.Logging;

namespace FENVOMEX.Launcher.Wpf.Tests;

/// <summary>
/// A temp folder holding the launcher's folder and the stand-in server's data, the server on a free
/// loopback port, and the launcher's region and account addresses pointed at it.
/// </summary>
public sealed class LauncherEnvironment : IDisposable {
    private readonly LauncherServer.LauncherServer _server;

    /// <summary>
    /// Every instance gets its own new temp subfolder. The launcher folder and the server data are
    /// kept apart inside it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
    public string LauncherFolder => Path.Combine(Root, "launcher");
    public string Data => Path.Combine(Root, "data");
    public string ServerUrl { get; } = $"http://127.0.0.1:{FreePort()}/";
    public IUserConfig Config { get; }

    public LauncherEnvironment() {
        Directory.CreateDirectory(Path.Combine(Data, "patcher", "Updater"));
        Directory.CreateDirectory(Path.Combine(Data, "dev", "Updater"));
        // These are the accounts the tests log in with: ada has the staff role and bob the user
        // role.
        Write("users.json", """[{"username": "ada", "password": "secret", "role": "staff"}, {"username": "bob", "password": "pw", "role": "user"}]""");
        _server = new LauncherServer.LauncherServer(Data, new Uri(ServerUrl).Port);
        _server.Start();
        // All four regions point at the live branch, so any Download_Region from 0 to 3 reaches
        // this server. Tests overwrite single entries to make a region unreachable.
        var live = ServerUrl + "patcher/";
        RegionDetector.RegionURLs = [live, live, live, live];
        Auth.LoginUrl = ServerUrl + "login";
        // This is the same settings.json that the region step writes to.
        Config = new ConfigurationBuilder<IUserConfig>().UseJsonFile(Path.Combine(LauncherFolder, "settings.json")).Build();
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free loopback port. The listener is stopped right away
    /// so the port can be handed to the server or left unused, in which case connections to it are
    /// refused.
    /// </summary>
    public static int FreePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The path is relative to the server's data folder. Missing parent folders are created, and an
    /// existing file is overwritten.
    /// </summary>
    public void Write(string dataPath, string text) {
        var path = Path.Combine(Data, dataPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>The context as MainWindow.CreateSettings and MainWindow.Initialize build it.</summary>
    public UpdatingContext CreateContext(string branch = "patcher/", string gameFolder = "Game", string username = "", string token = null) {
        // The remote URL is the configured region's URL with "patcher/" replaced by the branch.
        // For example, ServerUrl + "patcher/" with branch "dev/" becomes ServerUrl + "dev/".
        ILauncherSettings settings = new LauncherSettings {
            RemoteUrl = RegionDetector.RegionURLs[Config.Download_Region].Replace("patcher/", branch),
            GameFolderName = gameFolder,
            PatchDownloadAttempts = 3,
            RootPath = LauncherFolder
        };
        var context = new UpdatingContext(settings, new Progress<UpdateProgress>());
        context.Logger = new SimpleLogger(context.FileSystem, settings.GetLogsFilePath(), settings.DebugMode);
        context.Serializer = new JsonSerializer();
        context.LocalizedMessages = new EnglishUpdaterLocalizedMessages();
        // An empty username with a null token means no credentials, which the dev branch rejects.
        context.Downloader = new SmartDownloaderWithCredentials(context, username, token);
        // Steps are registered in this order: region detection, the launcher's self-update,
        // repair, then the game update.
        context.RegisterUpdateStep(new RegionDetector(context, Config));
        context.RegisterUpdateStep(new PatcherUpdater(context));
        context.RegisterUpdateStep(new Repairer(context));
        context.RegisterUpdateStep(new Updater(context));
        return context;
    }

    public void Dispose() {
        // The server is disposed before its data folder is deleted.
        _server.Dispose();
        Directory.Delete(Root, true);
    }
}
