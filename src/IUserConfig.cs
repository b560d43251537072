namespace FENVOMEX.Launcher.Wpf;

/// <summary>
/// The launcher's settings, read from and written to settings.json through Config.Net.
/// </summary>
public interface IUserConfig {
    bool EnhancedLogging { get; set; }
    bool Remember_Me { get; set; }
    bool OldDrawSystem { get; set; }
    bool OldPostProcessFX { get; set; }
    bool UseLowQualityRendering { get; set; }
    bool Force_PC { get; set; }

    /// <summary>Index into RegionDetector.RegionURLs: 0 until a region is chosen or detected.</summary>
    int Download_Region { get; set; }
    int Branch { get; set; }
    int Resolution_X { get; set; }
    int Resolution_Y { get; set; }
    int RefreshRate { get; set; }

    string MonitorName { get; set; }
    string Username { get; set; }
    /// <summary>Encrypted with DataStore.EncryptString.</summary>
    string Password { get; set; }

    WindowMode WindowMode { get; set; }
}
