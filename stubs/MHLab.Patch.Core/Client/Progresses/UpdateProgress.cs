// Stand-in for MHLab.Patch.Core: the progress a step reports.
namespace MHLab.Patch.Core.Client.Progresses;

public class UpdateProgress {
    public long TotalSteps { get; set; }
    public long CurrentSteps { get; set; }
    public string StepMessage { get; set; }
}
