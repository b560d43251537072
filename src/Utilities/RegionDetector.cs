using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using MHLab.Patch.Core.Client;

namespace FENVOMEX.Launcher.Wpf.Utilities;

/// <summary>
/// The first update step: while no region is chosen, stores in Download_Region the quickest region
/// whose server answers, which the next start uses as it would a manual choice.
/// </summary>
public class RegionDetector : IUpdater {
    /// <summary>Live branch roots: 0 is used while no region is chosen, 1 + (int)Region for each region.</summary>
    public static string[] RegionURLs = {
        "https://patch.fenvomex.com/patcher/",
        "https://eu.patch.fenvomex.com/patcher/",
        "https://us-west.patch.fenvomex.com/patcher/",
        "https://us-east.patch.fenvomex.com/patcher/"
    };

    private readonly UpdatingContext _context;
    private readonly IUserConfig _config;

    public RegionDetector(UpdatingContext context, IUserConfig config) {
        _context = context;
        _config = config;
    }

    public void Update() {
        if (_config.Download_Region != 0) {
            return;
        }
        var quickest = TimeSpan.MaxValue;
        foreach (var region in Enum.GetValues<Region>()) {
            var index = (int)region + 1;
            var watch = Stopwatch.StartNew();
            try {
                _context.Downloader.DownloadString(RegionURLs[index] + "Builds/builds_index.json");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) {
                continue;
            }
            if (watch.Elapsed < quickest) {
                quickest = watch.Elapsed;
                _config.Download_Region = index;
            }
        }
    }
}
