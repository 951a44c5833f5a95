/*
 * Base for parsed lock files; its converter picks the concrete subclass from the version field.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.SwiftPm.Parser.LockFile;

[JsonConverter(typeof(ReportLockFileConverter))]
public abstract class ReportLockFile
{
    public int Version { get; set; }
    public IEnumerable<IReportLockFilePin> Pins { get; set; }
}
