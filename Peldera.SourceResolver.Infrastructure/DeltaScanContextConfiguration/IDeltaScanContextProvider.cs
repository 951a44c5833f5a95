/*
 * Gets, replaces or initializes the delta-scan context this provider holds.
 */
namespace Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration;

public interface IDeltaScanContextProvider
{
    IDeltaScanContext GetDeltaScanContext();
    void SetDeltaScanContext(IDeltaScanContext deltaScanContext);
    void InitializeDeltaScanContext();
}
