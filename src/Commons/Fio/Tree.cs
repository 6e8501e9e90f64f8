/*
 * Wraps plain dictionaries, lists and scalars as a tree addressed by paths and writes it back as
 * YAML. Every lookup goes through Find, which splits the path at dots and steps through Children,
 * where list items answer to their index as text. A missing step yields null, and null stays null
 * to the end of the path. GetElement and GetSubTree then sort that result into scalar or
 * container, and Leaves walks Children recursively to build each leaf path. SetElement requires a
 * dictionary root and returns the tree, so defaults can be built in one chained expression.
 */
using KubeOps.Commons.Interface.Fio;
using YamlDotNet.Serialization;

namespace KubeOps.Commons.Fio;

/// <summary>
/// An ITree over plain objects: a mapping is a Dictionary&lt;string, object&gt;, a sequence a
/// List&lt;object&gt;, a scalar a bool, long or string.
/// </summary>
public class Tree : ITree
{
    public object Root { get; }

    public Tree() : this(new Dictionary<string, object>())
    {
    }

    public Tree(object root)
    {
        Root = root;
    }

    public dynamic GetElement(string path)
    {
        var node = Find(path);
        return node is Dictionary<string, object> or List<object> ? null : node;
    }

    public IEnumerable<string> GetAllKeys() => Leaves(Root, "");

    public ITree GetSubTree(string path)
    {
        var node = Find(path);
        return node is Dictionary<string, object> or List<object> ? new Tree(node) : null;
    }

    public IEnumerable<KeyValuePair<string, ITree>> GetSubTreeList(string path) =>
        Children(Find(path)).Select(c => new KeyValuePair<string, ITree>(c.Key, new Tree(c.Value)));

    /// <summary>Sets the value at path, creating the mappings on the way.</summary>
    public Tree SetElement(string path, object value)
    {
        // Intermediate parts are walked or created, and a part holding a scalar or list is
        // replaced by a new empty mapping. Example: on an empty tree, "spec.hub" gives {spec:
        // {hub: value}}.
        var parts = path.Split('.');
        var map = (Dictionary<string, object>)Root;
        foreach (var part in parts[..^1])
        {
            if (map.GetValueOrDefault(part) is not Dictionary<string, object> next)
                map[part] = next = new Dictionary<string, object>();
            map = next;
        }
        map[parts[^1]] = value;
        return this;
    }

    public string ToYaml() => new SerializerBuilder().WithQuotingNecessaryStrings().Build().Serialize(Root);

    private object Find(string path)
    {
        var node = Root;
        foreach (var part in path.Split('.'))
            node = Children(node).FirstOrDefault(c => c.Key == part).Value;
        return node;
    }

    private static IEnumerable<KeyValuePair<string, object>> Children(object node) => node switch
    {
        Dictionary<string, object> map => map,
        List<object> list => list.Select((v, i) => new KeyValuePair<string, object>(i.ToString(), v)),
        _ => Enumerable.Empty<KeyValuePair<string, object>>()
    };

    private static IEnumerable<string> Leaves(object node, string prefix) =>
        Children(node).SelectMany(c => c.Value is Dictionary<string, object> or List<object>
            ? Leaves(c.Value, prefix + c.Key + ".")
            : new[] { prefix + c.Key });
}

public class File : IFile
{
    public ITree Tree { get; set; }
}
