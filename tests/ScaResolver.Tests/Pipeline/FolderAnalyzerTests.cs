/*
 * Checks that IFolderAnalyzer, with archive extraction on, returns one SHA-1 fingerprinted entry
 * per file, skips paths that match the exclude pattern, and lists files inside zip and tar.gz
 * archives. Archive members are reported under the archive's path with its last extension removed.
 * WriteTarGz builds the gzip-compressed tar that the test needs.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Autofac;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Xunit;

namespace ScaResolver.Tests.Pipeline;

public sealed class FolderAnalyzerTests : IDisposable
{
    private readonly PipelineContainer _scan = new();

    public void Dispose() => _scan.Dispose();

    /// <summary>
    /// Lowercase hex of the SHA-1 over the UTF-8 bytes, the form the fingerprint values are
    /// compared against.
    /// </summary>
    private static string Sha1(string content) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(content)));

    [Fact]
    public async Task Fingerprints_every_file_but_the_excluded_ones_and_the_contents_of_zip_and_tar_gz_archives()
    {
        _scan.File("package.json", "{}");
        _scan.File("src/app.js", "console.log(1);");
        _scan.File("node_modules/left-pad/index.js", "module.exports = 1;");
        using (var zip = ZipFile.Open(Path.Combine(_scan.Folder, "lib.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("inner/pom.xml").Open()))
            writer.Write("<project/>");
        WriteTarGz(Path.Combine(_scan.Folder, "vendor.tar.gz"), "Gemfile", "source 'x'");
        // These are set before StartScan, which hands Arguments to the container's scan arguments
        // provider.
        _scan.Arguments.ExtractArchives = ["zip", "tar.gz"];
        _scan.Arguments.ExtractDepth = 1;
        _scan.StartScan();

        var files = await _scan.Container.Resolve<IFolderAnalyzer>().CollectFileMetadata(new FolderAnalyzerParameters
        {
            ExcludePattern = new ScanFilePattern("*/node_modules/*")
        });

        var byPath = files.ToDictionary(f => f.RelativePath.Replace('\\', '/'));
        // Members of lib.zip appear under lib/ and members of vendor.tar.gz under vendor.tar/, the
        // archives themselves stay listed, and node_modules is absent; ordinal order keeps the
        // comparison independent of culture.
        Assert.Equal(["lib.zip", "lib/inner/pom.xml", "package.json", "src/app.js", "vendor.tar.gz", "vendor.tar/Gemfile"],
            byPath.Keys.Order(StringComparer.Ordinal));
        var fingerprint = byPath["src/app.js"].Fingerprints.Single();
        Assert.Equal(FingerprintType.Sha1, fingerprint.Type);
        Assert.Equal(Sha1("console.log(1);"), fingerprint.Value);
        Assert.Equal(Sha1("<project/>"), byPath["lib/inner/pom.xml"].Fingerprints.Single().Value);
        Assert.Equal(Sha1("source 'x'"), byPath["vendor.tar/Gemfile"].Fingerprints.Single().Value);
    }

    private static void WriteTarGz(string path, string entryName, string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        using var tar = new TarOutputStream(new GZipOutputStream(File.Create(path)), Encoding.UTF8);
        var entry = TarEntry.CreateTarEntry(entryName);
        // A tar header records the entry length ahead of the data, so Size must equal the number
        // of bytes written; disposal at the method's end finishes the archive.
        entry.Size = bytes.Length;
        tar.PutNextEntry(entry);
        tar.Write(bytes, 0, bytes.Length);
        tar.CloseEntry();
    }
}
