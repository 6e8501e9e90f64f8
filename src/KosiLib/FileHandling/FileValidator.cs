using Tree = KubeOps.Commons.Fio.Tree;
using KubeOps.Commons.Interface.Fio;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace KubeOps.Kosi.KosiLib.FileHandling;

public static class FileValidator
{
    /// <summary>
    /// Reads a YAML mapping (JSON too) into a tree: plain true and false read as bool, whole
    /// numbers as long, the rest as string. Throws on anything that is not a mapping.
    /// </summary>
    public static ITree Validate(Stream stream)
    {
        var yaml = new YamlStream();
        using (var reader = new StreamReader(stream))
            yaml.Load(reader);
        if (yaml.Documents.Count == 0 || yaml.Documents[0].RootNode is not YamlMappingNode root)
            throw new AppException(1001, "YAML file is not a mapping.");
        return new Tree(Convert(root));
    }

    private static object Convert(YamlNode node) => node switch
    {
        YamlMappingNode map => map.Children.ToDictionary(c => ((YamlScalarNode)c.Key).Value, c => Convert(c.Value)),
        YamlSequenceNode list => list.Children.Select(Convert).ToList(),
        YamlScalarNode { Style: ScalarStyle.Plain } scalar => scalar.Value switch
        {
            "true" => true,
            "false" => false,
            "" or "~" or "null" => null,
            var text when long.TryParse(text, out var number) => number,
            var text => text
        },
        _ => ((YamlScalarNode)node).Value
    };
}
