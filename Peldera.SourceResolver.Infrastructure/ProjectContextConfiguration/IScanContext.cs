namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

public interface IScanContext
{
    string ProjectPath { get; }

    /// <summary>
    ///     The path where any temporary files required in the scan can be written, as opposed
    ///     to the root ProjectPath where the downloaded project is located. The directory is
    ///     removed when the scan completes.
    /// </summary>
    string TemporaryFilesPath { get; }
    
    T GetContextValue<T>(string key);

    T GetOrAddContextValue<T>(string key, Func<T> valueFactory);

    T AddOrUpdateContextValue<T>(string key, Func<T> valueFactory, Func<T, T> updateFactory);
}
