/*
 * Supplies fixed English text for each message in IUpdaterLocalizedMessages, one read-only
 * property per entry, for the launcher and the update steps to show.
 */
using MHLab.Patch.Core.Client.Localization;

namespace FENVOMEX.Launcher.Wpf.Localization;

public class EnglishUpdaterLocalizedMessages : IUpdaterLocalizedMessages {
    public string UpdateRestartNeeded => "The launcher has been updated and will now restart.";
    /// <summary>
    /// Unlike UpdateRestartNeeded, this text asks the user to start the launcher again themselves
    /// instead of announcing a restart.
    /// </summary>
    public string RegionRestartNeeded => "The download region has changed. Please start the launcher again.";
    public string LogsFileNotWritable => "The launcher cannot write into its folder. Run it from a folder you can write to.";
    public string NotAvailableNetwork => "No network is available. Check your connection.";
    public string NotAvailableServers => "Our servers are not responding. Wait a few minutes and retry.";
    public string UpdateProcessProgressing => "Updating...";
    public string UpdateProcessCompleted => "Up to date. Ready to play!";
    public string UpdateProcessFailed => "The update failed. Check the logs for details.";
    public string UpdatingLauncher => "Updating the launcher...";
    public string RepairingFiles => "Downloading game files...";
    public string RemovingObsoleteFiles => "Removing old game files...";
}
