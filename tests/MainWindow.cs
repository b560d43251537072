namespace FENVOMEX.Launcher.Wpf;

/// <summary>Stands in for the window's static EnhancedLogging, which the downloader reads.</summary>
public partial class MainWindow {
    public static bool EnhancedLogging { get; set; }
}
