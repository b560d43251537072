namespace FENVOMEX.Launcher.Wpf;

/// <summary>Values are list positions in the window's selector.</summary>
public enum WindowMode {
    Windowed = 0,
    BorderlessWindow = 1,
    FullScreen = 2
}
