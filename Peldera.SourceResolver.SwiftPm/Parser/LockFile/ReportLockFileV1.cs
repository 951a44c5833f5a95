/*
 * Holds V1 pins in the base Pins property, using an empty list when none are given so Pins is
 * never null.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.SwiftPm.Parser.LockFile
{
    public sealed class ReportLockFileV1 : ReportLockFile
    {
        public ReportLockFileV1(IEnumerable<ReportLockFilePinV1>? pins = null)
        {
            Pins = pins ?? new List<ReportLockFilePinV1>();
        }
    }
}
