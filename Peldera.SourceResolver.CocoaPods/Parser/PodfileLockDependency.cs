/*
 * One pod read from a lock file. Children holds unique child names. The parameterless constructor
 * makes a nameless placeholder meaning "no pending pod".
 */
namespace Peldera.SourceResolver.CocoaPods.Parser;

internal sealed class PodfileLockDependency
{
    public readonly string Name;
    public readonly string Version;
    public readonly bool IsDirect;
        
    public readonly ICollection<string> Children = new HashSet<string>();
    
    public PodfileLockDependency()
    {
    }

    public PodfileLockDependency(string name, string version, bool isDirect)
    {
        Name = name;
        Version = version;
        IsDirect = isDirect;
    }
}
