namespace ImageResolver.Domain.Models;

public class InputFilesToScan
{
    /// <summary>Dockerfiles, relative to the scanned folder.</summary>
    public List<string> AnalyzedDockerfiles { get; set; }

    /// <summary>Files giving build arguments (Dockerfiles, .env, the build-args settings file), relative to the scanned folder.</summary>
    public List<string> AnalyzedSettingsFiles { get; set; }

    public IEnumerable<string> AnalyzeDockerComposeFiles { get; set; } = new List<string>();
    public IEnumerable<string> AnalyzeHelmFiles { get; set; } = new List<string>();
}
