namespace Peldera.SourceResolver.Unity;

/// <summary> Marker type for assembly scanning/registration of Unity services. </summary>
public interface IAssemblyAnchor
{
}
