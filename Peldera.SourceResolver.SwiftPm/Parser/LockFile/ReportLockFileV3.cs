/*
 * Holds V3 pins in the base Pins property, using an empty list when none are given so Pins is
 * never null.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.SwiftPm.Parser.LockFile
{
    public sealed class ReportLockFileV3 : ReportLockFile
    {
        public ReportLockFileV3(IEnumerable<ReportLockFilePinV3>? pins = null)
        {
            Pins = pins ?? new List<ReportLockFilePinV3>();
        }
    }
}
