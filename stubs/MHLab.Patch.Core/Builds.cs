// Stand-in for MHLab.Patch.Core: the patch server's answers, as shared/DESIGN.md lays them out.
namespace MHLab.Patch.Core;

public class BuildsIndex {
    public List<string> AvailableBuilds { get; set; } = new();
}

public class BuildDefinition {
    public List<BuildFileDefinition> Files { get; set; } = new();
}

public class BuildFileDefinition {
    public string RelativePath { get; set; }
    public long Size { get; set; }
    public string Hash { get; set; }
}
