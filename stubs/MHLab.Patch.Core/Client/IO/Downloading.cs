// Stand-in for MHLab.Patch.Core: what a downloader offers, the speed meter it feeds and the network checks.
using System.Net.NetworkInformation;
using MHLab.Patch.Core.Utilities;

namespace MHLab.Patch.Core.Client.IO;

public interface IDownloader {
    DownloadSpeedMeter DownloadSpeedMeter { get; }

    event EventHandler DownloadComplete;

    string DownloadString(string url);
    void DownloadFile(string url, string filePath);
}

/// <summary>Counts the bytes received; each Tick turns those since the last one into bytes per second.</summary>
public class DownloadSpeedMeter {
    private long _bytesSinceTick;
    private DateTime _lastTick = DateTime.UtcNow;

    public long DownloadSpeed { get; private set; }
    public string FormattedDownloadSpeed => FormatUtility.FormatSizeDecimal(DownloadSpeed) + "/s";

    public void AddReceivedBytes(long bytes) => Interlocked.Add(ref _bytesSinceTick, bytes);

    public void Tick() {
        var now = DateTime.UtcNow;
        var seconds = (now - _lastTick).TotalSeconds;
        _lastTick = now;
        var bytes = Interlocked.Exchange(ref _bytesSinceTick, 0);
        DownloadSpeed = seconds > 0 ? (long)(bytes / seconds) : 0;
    }
}

public interface INetworkChecker {
    bool IsNetworkAvailable();
    bool IsRemoteServiceAvailable(string url, out Exception exception);
}

public class NetworkChecker : INetworkChecker {
    private static readonly HttpClient Client = new();

    public bool IsNetworkAvailable() => NetworkInterface.GetIsNetworkAvailable();

    /// <summary>True when the server answers at all, an error status included.</summary>
    public bool IsRemoteServiceAvailable(string url, out Exception exception) {
        exception = null;
        try {
            Client.Send(new HttpRequestMessage(HttpMethod.Head, url)).Dispose();
            return true;
        }
        catch (Exception e) {
            exception = e;
            return false;
        }
    }
}
