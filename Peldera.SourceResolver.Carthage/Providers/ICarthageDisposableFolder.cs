namespace Peldera.SourceResolver.Carthage.Providers;

/// <summary>Temporary folders of one resolution, deleted together when the tree is built.</summary>
public interface ICarthageDisposableFolder
{
    void AddFolder(string path);
    void DisposeAll();
}
