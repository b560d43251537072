namespace FENVOMEX.Launcher.Wpf.Utilities;

/// <summary>The download regions, in the order of the window's selector and of RegionDetector.RegionURLs from 1.</summary>
public enum Region {
    EU,
    US_West,
    US_East
}
