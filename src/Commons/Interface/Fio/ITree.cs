namespace KubeOps.Commons.Interface.Fio;

/// <summary>
/// A tree of mappings, sequences and scalars, addressed by dot-separated paths; sequence items are
/// numbered 0, 1, ...
/// </summary>
public interface ITree
{
    /// <summary>The scalar at path (bool, long or string), or null.</summary>
    dynamic GetElement(string path);

    /// <summary>All leaf paths, in order.</summary>
    IEnumerable<string> GetAllKeys();

    /// <summary>The tree below path, or null when absent.</summary>
    ITree GetSubTree(string path);

    /// <summary>The items of the mapping or sequence at path as trees, empty when absent.</summary>
    IEnumerable<KeyValuePair<string, ITree>> GetSubTreeList(string path);
}

public interface IFile
{
    ITree Tree { get; set; }
}
