// Stand-in for MHLab.Patch.Core: the state of one update and the runner of its steps.
using MHLab.Patch.Core.Client.IO;
using MHLab.Patch.Core.Client.Localization;
using MHLab.Patch.Core.Client.Progresses;
using MHLab.Patch.Core.IO;
using MHLab.Patch.Core.Logging;
using MHLab.Patch.Core.Serializing;

namespace MHLab.Patch.Core.Client;

public class UpdatingContext {
    private const string SettingsOverrideFileName = "settings_override.json";

    private readonly IProgress<UpdateProgress> _progress;
    private readonly List<string> _dirtyReasons = new();
    private readonly List<object> _dirtyArgs = new();

    public ILauncherSettings Settings { get; }
    public FileSystem FileSystem { get; } = new();
    public ILogger Logger { get; set; }
    public ISerializer Serializer { get; set; }
    public IUpdaterLocalizedMessages LocalizedMessages { get; set; }
    public IDownloader Downloader { get; set; }
    public UpdateRunner Runner { get; } = new();

    internal string LatestVersion { get; private set; }
    internal BuildDefinition LatestBuild { get; private set; }
    internal string VersionFilePath => Path.Combine(Settings.GetGamePath(), "version");

    public UpdatingContext(ILauncherSettings settings, IProgress<UpdateProgress> progress) {
        Settings = settings;
        _progress = progress;
    }

    public void OverrideSettings<T>(Action<ILauncherSettings, T> apply) {
        var path = Path.Combine(Settings.RootPath, SettingsOverrideFileName);
        if (File.Exists(path)) {
            apply(Settings, Serializer.Deserialize<T>(File.ReadAllText(path)));
        }
    }

    public void RegisterUpdateStep(IUpdater step) => Runner.Steps.Add(step);

    /// <summary>Fetches the builds index and the file list of the latest build.</summary>
    public void Initialize() {
        LatestVersion = Download<BuildsIndex>(Settings.GetRemoteBuildsIndexUrl()).AvailableBuilds.Last();
        LatestBuild = GetBuild(LatestVersion);
    }

    public void Update() => Runner.Run();

    /// <summary>True once a step replaced the launcher's own files, which are the reasons.</summary>
    public bool IsDirty(out List<string> reasons, out List<object> args) {
        reasons = _dirtyReasons;
        args = _dirtyArgs;
        return reasons.Count > 0;
    }

    public bool LocalVersionExists() => File.Exists(VersionFilePath);

    internal BuildDefinition GetBuild(string version) =>
        Download<BuildDefinition>($"{Settings.RemoteUrl}Builds/build_{version}.json");

    internal T Download<T>(string url) => Serializer.Deserialize<T>(Downloader.DownloadString(url));

    internal void SetDirty(IEnumerable<string> reasons) => _dirtyReasons.AddRange(reasons);

    internal void ReportProgress(long current, long total, string message) =>
        _progress.Report(new UpdateProgress { CurrentSteps = current, TotalSteps = total, StepMessage = message });
}

public class UpdateRunner {
    internal readonly List<IUpdater> Steps = new();

    public event EventHandler<IUpdater> PerformedStep;

    internal void Run() {
        foreach (var step in Steps) {
            step.Update();
            PerformedStep?.Invoke(this, step);
        }
    }
}
