// Stand-in for MHLab.Patch.Core: small helpers the launcher calls.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using MHLab.Patch.Core.Serializing;

namespace MHLab.Patch.Core.Utilities;

public static class ApplicationStarter {
    public static void StartApplication(string filePath, string arguments) =>
        Process.Start(new ProcessStartInfo(filePath, arguments) { WorkingDirectory = Path.GetDirectoryName(filePath) });
}

public static class PrivilegesSetter {
    public static void EnsureExecutePrivileges(string filePath) {
        if (!OperatingSystem.IsWindows()) {
            File.SetUnixFileMode(filePath, File.GetUnixFileMode(filePath)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }
    }
}

public static class Debugger {
    public static string GenerateDebugReport<T>(T settings, string additionalInfo, ISerializer serializer) {
        var report = new StringBuilder();
        report.AppendLine($"Time: {DateTime.Now:O}");
        report.AppendLine($"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        report.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription}");
        report.AppendLine("Settings:");
        report.AppendLine(serializer.Serialize(settings));
        report.AppendLine(additionalInfo);
        return report.ToString();
    }
}

public static class FormatUtility {
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>A byte count in powers of 1000, e.g. 1500000 gives "1.50 MB".</summary>
    public static string FormatSizeDecimal(long bytes) {
        double size = bytes;
        var unit = 0;
        while (size >= 1000 && unit < Units.Length - 1) {
            size /= 1000;
            unit++;
        }
        return $"{size:0.00} {Units[unit]}";
    }
}
