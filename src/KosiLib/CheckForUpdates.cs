using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib.FileHandling;

namespace KubeOps.Kosi.KosiLib;

public static class CheckForUpdates
{
    /// <summary>
    /// Asks the hub named in config.yaml for the newest kosi version and warns when it is newer
    /// than this one.
    /// </summary>
    public static void Check(string kubeopsroot)
    {
        using var config = File.OpenRead(Path.Combine(kubeopsroot, "kosi", "config.yaml"));
        var hub = new Uri((string)FileValidator.Validate(config).GetElement("spec.hub"));
        using var http = new HttpClient();
        var answer = FileValidator.Validate(http.GetStreamAsync(new Uri(hub, "version")).Result);
        var newest = (string)answer.GetElement("version").ToString();
        var current = new KosiLib().AppVersion;
        if (System.Version.Parse(newest) > System.Version.Parse(current))
            LoggingManager.Instance.Warning("kosi", $"A newer kosi version {newest} is available; this is {current}.");
    }
}
