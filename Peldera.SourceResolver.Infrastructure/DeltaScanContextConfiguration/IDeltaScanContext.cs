/*
 * Holds a DeltaScanInfo that is readable and replaceable through one property.
 */
using Peldera.SourceResolver.Infrastructure.DeltaScan;
namespace Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration;

public interface IDeltaScanContext
{
    DeltaScanInfo DeltaScanInfo { get; set; }
}
