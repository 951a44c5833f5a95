/*
 * Records a fingerprint of one file: its path, size, a type label and a value, all settable after
 * construction.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults;

public sealed class FingerprintDto
{
	public FingerprintDto(
		long   size,
		string path,
		string type,
		string value)
	{
		Size  = size;
		Path  = path;
		Type  = type;
		Value = value;
	}

	public string Path { get; set; }

	public string Type { get; set; }

	public string Value { get; set; }

	public long Size { get; set; }
}
