// Stand-in for MHLab.Patch.Core: paths, folders and files of the launcher.
namespace MHLab.Patch.Core.IO;

public record FilePath(string FullPath);

public class FileSystem {
    public FilePath CombinePaths(params string[] paths) => new(Path.GetFullPath(Path.Combine(paths)));

    public void WriteAllTextToFile(string path, string text) => File.WriteAllText(path, text);

    /// <summary>Writes an Internet shortcut to the target into the user's desktop folder.</summary>
    public void EnsureShortcutOnDesktop(FilePath target, string shortcutName) {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        File.WriteAllText(Path.Combine(desktop, shortcutName + ".url"),
            $"[InternetShortcut]\r\nURL={new Uri(target.FullPath).AbsoluteUri}\r\n");
    }
}

public static class FilesManager {
    public static string SanitizePath(string path) => Path.GetFullPath(path);

    /// <summary>True when a file can be created in the folder; a missing folder is created first only when asked.</summary>
    public static bool IsDirectoryWritable(string path, bool createIfMissing) {
        try {
            if (createIfMissing) {
                Directory.CreateDirectory(path);
            }
            using (File.Create(Path.Combine(path, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) {
                return true;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return false;
        }
    }
}

public static class PathsManager {
    public static string Combine(params string[] paths) => Path.Combine(paths);

    public static string GetSpecialPath(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);
}

public static class DirectoriesManager {
    /// <summary>The folder that holds the running executable.</summary>
    public static string GetCurrentDirectory() => AppContext.BaseDirectory;
}
