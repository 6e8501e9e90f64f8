namespace KubeOps.Kosi.KosiLib;

public static class WorkspaceCleanup
{
    /// <summary>
    /// Removes the workspace folders that earlier runs left in the kosi folder.
    /// </summary>
    public static void PreCleanup(string kosiFolder, bool housekeeping)
    {
        var workspaces = new DirectoryInfo(Path.Combine(kosiFolder, "workspaces"));
        if (housekeeping && workspaces.Exists)
        {
            foreach (var workspace in workspaces.GetDirectories())
                workspace.Delete(true);
        }
    }
}
