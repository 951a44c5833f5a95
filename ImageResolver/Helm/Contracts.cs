namespace ImageResolver.Helm.Contracts;

public interface IValuesFileFinder
{
    /// <summary>A chart's values (values.yaml) as "Values.a.b" keys and its Chart.yaml fields as "Chart.Name" keys.</summary>
    IDictionary<string, string> FindValues(string chartDirectory);
}

public interface IImageNameFinder
{
    /// <summary>The images a template's image: lines name, with their {{ .Values... }} references replaced.</summary>
    IEnumerable<string> FindImages(string template, IDictionary<string, string> values);
}
