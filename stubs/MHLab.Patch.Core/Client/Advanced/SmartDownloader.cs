// Stand-in for MHLab.Patch.Core: HTTP downloads with retries and optional Basic credentials.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MHLab.Patch.Core.Client.IO;

namespace MHLab.Patch.Core.Client.Advanced;

public class SmartDownloader : IDownloader {
    private static readonly HttpClient Client = new();

    protected readonly UpdatingContext Context;

    public NetworkCredential Credentials { get; set; }
    public DownloadSpeedMeter DownloadSpeedMeter { get; } = new();

    public event EventHandler DownloadComplete;

    public SmartDownloader(UpdatingContext context) => Context = context;

    public string DownloadString(string url) => Encoding.UTF8.GetString(DownloadData(url));

    public void DownloadFile(string url, string filePath) {
        var data = DownloadData(url);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        File.WriteAllBytes(filePath, data);
    }

    /// <summary>
    /// Sends the request with HttpClient's synchronous Send, so a caller on a UI thread can't
    /// deadlock, and tries again up to the settings' PatchDownloadAttempts in all.
    /// </summary>
    public virtual byte[] DownloadData(string url) {
        for (var attempt = 1; ; attempt++) {
            try {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (Credentials != null) {
                    var pair = Encoding.UTF8.GetBytes($"{Credentials.UserName}:{Credentials.Password}");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(pair));
                }
                using var response = Client.Send(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                using var body = response.Content.ReadAsStream();
                using var data = new MemoryStream();
                var buffer = new byte[81920];
                int read;
                while ((read = body.Read(buffer)) > 0) {
                    data.Write(buffer, 0, read);
                    DownloadSpeedMeter.AddReceivedBytes(read);
                }
                DownloadComplete?.Invoke(this, EventArgs.Empty);
                return data.ToArray();
            }
            catch (HttpRequestException) when (attempt < Context.Settings.PatchDownloadAttempts) {
            }
        }
    }
}
