/*
 * Turns a Helm chart directory into a flat map from dotted template paths to scalar strings. The
 * first values file found is flattened under Values, then Chart.yaml under Chart, with only its
 * top-level keys capitalized. Load parses just the first YAML document, and Flatten recurses
 * through mappings.
 */
using ImageResolver.Helm.Contracts;
using YamlDotNet.RepresentationModel;

namespace ImageResolver.Helm;

public class ValuesFileFinder : IValuesFileFinder
{
    private static readonly string[] ValuesFileNames = { "values.yaml", "values.yml" };

    public IDictionary<string, string> FindValues(string chartDirectory)
    {
        var values = new Dictionary<string, string>();

        // values.yaml is tried before values.yml; with neither present, no Values keys are added.
        var valuesFile = ValuesFileNames.Select(name => Path.Combine(chartDirectory, name)).FirstOrDefault(File.Exists);
        if (valuesFile != null)
        {
            Flatten(Load(valuesFile), "Values", values, capitalize: false);
        }

        Flatten(Load(Path.Combine(chartDirectory, "Chart.yaml")), "Chart", values, capitalize: true);
        return values;
    }

    private static YamlNode Load(string file)
    {
        var yaml = new YamlStream();
        yaml.Load(new StringReader(File.ReadAllText(file)));
        // An empty file has no document, so null comes back and Flatten adds nothing for it.
        return yaml.Documents.FirstOrDefault()?.RootNode;
    }

    // Helm names a chart's fields with a capital letter (.Chart.AppVersion for appVersion).
    private static void Flatten(YamlNode node, string prefix, IDictionary<string, string> values, bool capitalize)
    {
        switch (node)
        {
            case YamlScalarNode scalar:
                values[prefix] = scalar.Value ?? string.Empty;
                break;
            // Sequences match no case, so list items and anything nested under them are skipped.
            case YamlMappingNode mapping:
                foreach (var (key, child) in mapping.Children)
                {
                    var name = ((YamlScalarNode)key).Value ?? string.Empty;
                    Flatten(child, $"{prefix}.{(capitalize && name.Length > 0 ? char.ToUpperInvariant(name[0]) + name[1..] : name)}", values, false);
                }
                break;
        }
    }
}
