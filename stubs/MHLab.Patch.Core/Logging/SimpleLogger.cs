// Stand-in for MHLab.Patch.Core: a logger writing timestamped lines to a file.
using MHLab.Patch.Core.IO;

namespace MHLab.Patch.Core.Logging;

public interface ILogger {
    void Debug(string message);
    void Info(string message);
    void Warning(string message);
    void Error(Exception exception, string message);
}

public class SimpleLogger : ILogger {
    private readonly string _filePath;
    private readonly bool _debugMode;
    private readonly object _lock = new();

    public SimpleLogger(FileSystem fileSystem, string filePath, bool debugMode) {
        _filePath = filePath;
        _debugMode = debugMode;
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
    }

    public void Debug(string message) {
        if (_debugMode) {
            Write("DEBUG", message);
        }
    }

    public void Info(string message) => Write("INFO", message);

    public void Warning(string message) => Write("WARNING", message);

    public void Error(Exception exception, string message) =>
        Write("ERROR", exception == null ? message : $"{message}{Environment.NewLine}{exception}");

    private void Write(string level, string message) {
        lock (_lock) {
            File.AppendAllText(_filePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
        }
    }
}
