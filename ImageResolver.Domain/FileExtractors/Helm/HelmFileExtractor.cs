using System.Text.RegularExpressions;

namespace ImageResolver.Domain.FileExtractors.Helm;

public interface IHelmFileExtractor
{
    List<string> ExtractTemplateFiles(string baseDirectory, List<Regex> exclude);
}

/// <summary>Finds the templates of Helm charts: the .yaml/.yml/.tpl files in the templates folder beside a Chart.yaml; full paths.</summary>
public class HelmFileExtractor : IHelmFileExtractor
{
    public const string ChartFileName = "Chart.yaml";
    public const string TemplatesFolderName = "templates";

    public List<string> ExtractTemplateFiles(string baseDirectory, List<Regex> exclude) =>
        FileSearch.Find(baseDirectory, name => name == ChartFileName, exclude)
            .Select(chart => Path.Combine(Path.GetDirectoryName(chart)!, TemplatesFolderName))
            .Where(Directory.Exists)
            .SelectMany(templates => FileSearch.Find(templates, name => Path.GetExtension(name) is ".yaml" or ".yml" or ".tpl", exclude))
            .ToList();
}
