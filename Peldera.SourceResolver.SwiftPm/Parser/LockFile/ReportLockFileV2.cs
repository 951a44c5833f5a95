/*
 * Holds V2 pins in the base Pins property, using an empty list when none are given so Pins is
 * never null.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.SwiftPm.Parser.LockFile
{
    public sealed class ReportLockFileV2 : ReportLockFile
    {
        public ReportLockFileV2(IEnumerable<ReportLockFilePinV2>? pins = null)
        {
            Pins = pins ?? new List<ReportLockFilePinV2>();
        }
    }
}
