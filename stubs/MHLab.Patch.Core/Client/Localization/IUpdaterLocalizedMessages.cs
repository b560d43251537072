// Stand-in for MHLab.Patch.Core: the texts the launcher and the update steps show.
namespace MHLab.Patch.Core.Client.Localization;

public interface IUpdaterLocalizedMessages {
    string UpdateRestartNeeded { get; }
    string RegionRestartNeeded { get; }
    string LogsFileNotWritable { get; }
    string NotAvailableNetwork { get; }
    string NotAvailableServers { get; }
    string UpdateProcessProgressing { get; }
    string UpdateProcessCompleted { get; }
    string UpdateProcessFailed { get; }
    string UpdatingLauncher { get; }
    string RepairingFiles { get; }
    string RemovingObsoleteFiles { get; }
}
