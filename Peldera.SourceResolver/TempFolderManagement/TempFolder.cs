using Peldera.Infra;

namespace Peldera.SourceResolver.TempFolderManagement;

/// <summary>
/// The folder a scan writes its temporary files to (the project context's TemporaryFilesPath): one per
/// execution id below the system's temporary folder, removed when the scan ends.
/// </summary>
public static class TempFolder
{
    public static string Create(string internalExecutionId)
    {
        Ensure.NotNullOrWhitespace(nameof(internalExecutionId), internalExecutionId);

        var path = Path.Combine(Path.GetTempPath(), internalExecutionId);

        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception exception)
        {
            throw new TempFolderCreationException(path, exception);
        }

        return path;
    }

    public static void Delete(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }
}
