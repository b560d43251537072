using System;
using System.Net;
using MHLab.Patch.Core.Client;
using MHLab.Patch.Core.Client.Advanced;

namespace FENVOMEX.Launcher.Wpf.Downloaders;

/// <summary>
/// With a token (staff on the Dev branch) every request carries username and token as its Basic
/// credentials. While MainWindow.EnhancedLogging is on, each request's address and outcome is logged.
/// </summary>
public class SmartDownloaderWithCredentials : SmartDownloader {
    public SmartDownloaderWithCredentials(UpdatingContext context, string username, string token) : base(context) {
        if (token != null) {
            Credentials = new NetworkCredential(username, token);
        }
    }

    public override byte[] DownloadData(string url) {
        if (!MainWindow.EnhancedLogging) {
            return base.DownloadData(url);
        }
        try {
            var data = base.DownloadData(url);
            Context.Logger.Info($"Downloaded {url} ({data.Length} bytes).");
            return data;
        }
        catch (Exception e) {
            Context.Logger.Error(e, $"Download of {url} FAILED.");
            throw;
        }
    }
}
