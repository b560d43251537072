// Stand-in for MHLab.Patch.Core: the update steps that bring the launcher and the game to the server's files.
using System.Security.Cryptography;

namespace MHLab.Patch.Core.Client;

public interface IUpdater {
    void Update();
}

/// <summary>Brings the launcher's own files to the server's Updater/ list and marks the context dirty with them.</summary>
public class PatcherUpdater : IUpdater {
    private readonly UpdatingContext _context;

    public PatcherUpdater(UpdatingContext context) => _context = context;

    public void Update() {
        var remoteRoot = _context.Settings.RemoteUrl + "Updater/";
        var index = _context.Download<BuildDefinition>(remoteRoot + "updater_index.json");
        _context.SetDirty(FilesFetcher.Fetch(_context, index.Files, remoteRoot, _context.Settings.RootPath,
            _context.LocalizedMessages.UpdatingLauncher, moveAside: true));
    }
}

/// <summary>Downloads every file of the latest build that is missing from the game folder or differs.</summary>
public class Repairer : IUpdater {
    private readonly UpdatingContext _context;

    public Repairer(UpdatingContext context) => _context = context;

    public void Update() => FilesFetcher.Fetch(_context, _context.LatestBuild.Files,
        $"{_context.Settings.RemoteUrl}Builds/{_context.LatestVersion}/", _context.Settings.GetGamePath(),
        _context.LocalizedMessages.RepairingFiles, moveAside: false);
}

/// <summary>Deletes the files the installed build listed and the latest does not, then records the latest version.</summary>
public class Updater : IUpdater {
    private readonly UpdatingContext _context;

    public Updater(UpdatingContext context) => _context = context;

    public void Update() {
        var gamePath = _context.Settings.GetGamePath();
        var installed = _context.LocalVersionExists() ? File.ReadAllText(_context.VersionFilePath) : _context.LatestVersion;
        if (installed != _context.LatestVersion) {
            var kept = _context.LatestBuild.Files.Select(file => file.RelativePath).ToHashSet();
            var obsolete = _context.GetBuild(installed).Files.Where(file => !kept.Contains(file.RelativePath)).ToList();
            for (var i = 0; i < obsolete.Count; i++) {
                _context.ReportProgress(i, obsolete.Count, _context.LocalizedMessages.RemovingObsoleteFiles);
                File.Delete(Path.Combine(gamePath, obsolete[i].RelativePath));
            }
        }
        Directory.CreateDirectory(gamePath);
        File.WriteAllText(_context.VersionFilePath, _context.LatestVersion);
    }
}

internal static class FilesFetcher {
    /// <summary>
    /// Downloads each listed file that is missing from the local root or differs in size or hash,
    /// reporting the bytes done; a file in use can't be overwritten, so moveAside renames it first.
    /// </summary>
    internal static List<string> Fetch(UpdatingContext context, List<BuildFileDefinition> files, string remoteRoot,
        string localRoot, string message, bool moveAside) {
        var outdated = files.Where(file => !IsUpToDate(Path.Combine(localRoot, file.RelativePath), file)).ToList();
        long total = outdated.Sum(file => file.Size), done = 0;
        foreach (var file in outdated) {
            context.ReportProgress(done, total, message);
            var localPath = Path.Combine(localRoot, file.RelativePath);
            if (moveAside && File.Exists(localPath)) {
                File.Move(localPath, localPath + ".old", true);
            }
            context.Downloader.DownloadFile(remoteRoot + file.RelativePath, localPath);
            done += file.Size;
        }
        context.ReportProgress(total, total, message);
        return outdated.Select(file => file.RelativePath).ToList();
    }

    private static bool IsUpToDate(string path, BuildFileDefinition file) {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) {
            return false;
        }
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream)) == file.Hash;
    }
}
