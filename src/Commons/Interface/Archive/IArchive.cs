namespace KubeOps.Commons.Interface.Archive;

public interface IArchive
{
    /// <summary>Extracts a .tgz archive into folder, overwriting what is there.</summary>
    void Extract(string archive, string folder);

    /// <summary>Packs the content of folder into a .tgz archive.</summary>
    void Create(string folder, string archive);
}
