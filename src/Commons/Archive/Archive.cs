/*
 * Packs folders into gzip-compressed tar archives and unpacks them again. Extract creates the
 * target folder first and overwrites existing files, and Create stores entries relative to the
 * folder rather than under its name.
 */
using System.Formats.Tar;
using System.IO.Compression;
using KubeOps.Commons.Interface.Archive;

namespace KubeOps.Commons.Archive;

public class Archive : IArchive
{
    public void Extract(string archive, string folder)
    {
        Directory.CreateDirectory(folder);
        using var stream = new GZipStream(System.IO.File.OpenRead(archive), CompressionMode.Decompress);
        TarFile.ExtractToDirectory(stream, folder, true);
    }

    public void Create(string folder, string archive)
    {
        using var stream = new GZipStream(System.IO.File.Create(archive), CompressionLevel.Optimal);
        TarFile.CreateFromDirectory(folder, stream, false);
    }
}
