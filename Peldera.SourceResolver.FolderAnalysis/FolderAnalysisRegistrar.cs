/*
 * Autofac module that registers the folder-analysis services, extractors and collectors, each as a
 * single instance shared for the container's lifetime.
 */
using Autofac;
using Peldera.FileHashing.FileHashesCalculator;
using Peldera.SourceResolver.FolderAnalysis.FileExtract;
using Peldera.SourceResolver.FolderAnalysis.FileExtract.Extractors;
using Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;

namespace Peldera.SourceResolver.FolderAnalysis;

public sealed class FolderAnalysisRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<FileExtractorFactory>().As<IFileExtractorFactory>().SingleInstance();
        // Both extractors register as IFileExtractor, so FileExtractorFactory receives them
        // together as its IEnumerable. Autofac yields them in registration order, gzip before zip.
        builder.RegisterType<GzFileExtractor>().As<IFileExtractor>().SingleInstance();
        builder.RegisterType<ZipFileExtractor>().As<IFileExtractor>().SingleInstance();
        builder.RegisterType<CompressedFileExtractorService>().As<ICompressedFileExtractor>().SingleInstance();
        builder.RegisterType<FingerprintService>().As<IFingerprintService>().SingleInstance();
        builder.RegisterType<FolderAnalyzer>().As<IFolderAnalyzer>().SingleInstance();
        // Sha1Collector is the only IFingerprintCollector registered in this module.
        builder.RegisterType<Sha1Collector>().As<IFingerprintCollector>().SingleInstance();
        builder.RegisterFileHashesCalculator();
    }
}
