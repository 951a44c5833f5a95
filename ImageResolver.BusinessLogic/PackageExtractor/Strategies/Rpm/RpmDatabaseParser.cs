/*
 * Resolves RPM packages from a layer by finding its rpm database, pulling every raw header blob
 * out of it and decoding each blob with RpmPackageParser. The SQLite database is tried first;
 * because its parser opens a file path, it is written to disk next to the layer. The Berkeley
 * Packages file is read from memory only when the SQLite database is absent. Headers that fail to
 * decode are counted and skipped, and the rest become rpm-typed records with an epoch-aware
 * version string.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Peldera.Logging.Abstractions.Interfaces;
using ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage;
using ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.SqLite;
using ImageResolver.BusinessLogic.FileSystem;
using ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.Berkeley;
using ImageResolver.Domain;

namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm;

public class RpmDatabaseParser : ILayerPackageResolver
{
    public const string RelativeBerkeleyPackagesFilePath = "var/lib/rpm/Packages";
    public const string RelativePackagesSqLiteFilePath = "var/lib/rpm/rpmdb.sqlite";
    
    private readonly IExtendedLogger _logger;
    private readonly IBerkeleyDatabaseParser _berkeleyDatabaseParser;
    private readonly IFileSystem _fileSystem;
    private readonly ISqLiteDatabaseParser _sqLiteDatabaseParser;

    public RpmDatabaseParser(IExtendedLogger logger, IBerkeleyDatabaseParser berkeleyDatabaseParser, IFileSystem fileSystem, ISqLiteDatabaseParser sqLiteDatabaseParser)
    {
        _logger = logger;
        _berkeleyDatabaseParser = berkeleyDatabaseParser;
        _fileSystem = fileSystem;
        _sqLiteDatabaseParser = sqLiteDatabaseParser;
    }

    public IList<SystemPackageDto> ResolvePackages(string extractedLayerPath)
    {
        // RHEL 9 (Fedora) uses rpm with sqlite
        var sqliteData = _fileSystem.GetBinaryFileFromTar(extractedLayerPath, RelativePackagesSqLiteFilePath);
        // Once a SQLite database is present, the Berkeley file is not looked at, even if reading
        // the SQLite database fails.
        if (sqliteData != null)
        {
            try
            {
                // For a layer at /data/layers/abc.tar this gives /data/layers/abc, so the database
                // is written to /data/layers/abc/rpmdb.sqlite.
                var layerFilePath = Path.GetDirectoryName(extractedLayerPath) + '/' + Path.GetFileNameWithoutExtension(extractedLayerPath);
                var filePath = layerFilePath + "/rpmdb.sqlite";

                _fileSystem.WriteFile(filePath, sqliteData);

                var dbValues = _sqLiteDatabaseParser.GetDbValues(filePath);

                return dbValues != null
                    ? GetPackages(dbValues)
                    : new List<SystemPackageDto>();
            }
            catch (Exception e)
            {
                // Any failure writing the file or reading the database is logged as a warning and
                // gives no packages for this layer.
                _logger.Warning("Failed to extract and write sqlite file for analysis", e);
                return new List<SystemPackageDto>();
            }
        }
        else
        {
            // RHEL 7 uses rpm with berkeley DB
            var berkeleyData = _fileSystem.GetBinaryFileFromTar(extractedLayerPath, RelativeBerkeleyPackagesFilePath);
            if(berkeleyData != null)
            {
                // The bytes go straight to the Berkeley parser, and a null result is treated as no
                // packages.
                var dbValues = _berkeleyDatabaseParser.GetHashDbValues(berkeleyData);

                return dbValues != null
                    ? GetPackages(dbValues)
                    : new List<SystemPackageDto>();
            }
            return new List<SystemPackageDto>();
        }
    }

    private List<SystemPackageDto> GetPackages(List<byte[]> packages)
    {
        int skipped = 0;
        int processed = 0;

        var packageInfos = new List<PackageInfo>();
        try
        {
            foreach (var package in packages)
            {
                try
                {
                    // Each blob is parsed on its own, so a malformed header only raises the
                    // skipped count, whether it throws or returns null for a missing field.
                    var packageInfo = RpmPackageParser.GetPackageInfo(package);
                    if (packageInfo != null)
                    {
                        packageInfos.Add(packageInfo);
                        processed++;
                    }
                    else
                    {
                        skipped++;
                    }
                }
                catch (Exception e)
                {
                    _logger.Info($"RPM Package skipped due to error:", e);
                    skipped++;
                }
            }

            _logger.Info($"Successfully proccessed {processed} RPM Pacakges. Skipped: {skipped}");

            return FormatRpmPackages(packageInfos);
        }
        catch (RpmParserException e)
        {
            _logger.Info("Failed to extract packages for RPM Berkeley DB", e);
            return new List<SystemPackageDto>();
        }
        catch (Exception e)
        {
            _logger.Error("Failed to extract packages for RPM", e);
            return new List<SystemPackageDto>();
        }
    }
    private static List<SystemPackageDto> FormatRpmPackages(List<PackageInfo> packages)
        => packages
            .Select(a => new SystemPackageDto(a.Name, FormatRpmPackageVersion(a), "rpm"))
            .ToList();
    
    /// <summary>
    /// Epoch 1, version 2.3 and release 4.el9 give 1:2.3-4.el9, while a null or zero epoch gives
    /// 2.3-4.el9.
    /// </summary>
    private static string FormatRpmPackageVersion(PackageInfo packageInfo)
        => packageInfo.Epoch.HasValue && packageInfo.Epoch.Value != 0
            ? $"{packageInfo.Epoch}:{packageInfo.Version}-{packageInfo.Release}" 
            : $"{packageInfo.Version}-{packageInfo.Release}";
}
