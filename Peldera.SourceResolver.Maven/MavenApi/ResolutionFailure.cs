/*
 * Failure entry on a node; its Reason and Details appear in skip warnings.
 */
namespace Peldera.SourceResolver.Maven.MavenApi;

internal class ResolutionFailure
{
    public string Reason { get; set; }
    public ResolutionFailureCode Code { get; set; }
    public string Details { get; set; }
}
