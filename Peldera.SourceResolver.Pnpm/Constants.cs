/*
 * Holds comma-separated pnpm lockfile name patterns and a scan pattern built from them.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Pnpm;

public static class Constants
{
    public const string LockFileName = "pnpm-lock.yaml,pnpm-lock.*.yaml";
    public static readonly ScanFilePattern PnpmLockfileScanPattern = new(LockFileName);
}
