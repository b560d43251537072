// Stand-in for MHLab.Patch.Core: the launcher's settings and the values an override file may change.
namespace MHLab.Patch.Core.Client;

public interface ILauncherSettings {
    string RemoteUrl { get; set; }
    string GameFolderName { get; set; }
    int PatchDownloadAttempts { get; set; }
    string AppDataPath { get; set; }
    string RootPath { get; set; }
    bool DebugMode { get; set; }
    bool PatcherUpdaterSafeMode { get; set; }

    string GetGamePath() => Path.Combine(RootPath, GameFolderName);
    string GetLogsDirectoryPath() => Path.Combine(RootPath, "Logs");
    string GetLogsFilePath() => Path.Combine(GetLogsDirectoryPath(), "launcher.log");
    string GetRemoteBuildsIndexUrl() => RemoteUrl + "Builds/builds_index.json";
}

public class LauncherSettings : ILauncherSettings {
    public string RemoteUrl { get; set; }
    public string GameFolderName { get; set; }
    public int PatchDownloadAttempts { get; set; }
    public string AppDataPath { get; set; }
    public string RootPath { get; set; }
    public bool DebugMode { get; set; }
    public bool PatcherUpdaterSafeMode { get; set; }
}

public class SettingsOverride {
    public bool DebugMode { get; set; }
    public bool PatcherUpdaterSafeMode { get; set; }
}

/// <summary>Names an executable to run in place of the launcher after a self-update.</summary>
public class UpdaterSafeModeDefinition {
    public string ExecutableToRun { get; set; }
}
