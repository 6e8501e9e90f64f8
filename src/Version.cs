/*
 * Builds the "version" command, which logs the version details KosiLib reports. The KosiLib
 * instance is created once, when the command is built. Each run calls its Version method and logs
 * every value except the marker "successful".
 */
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

using System.CommandLine;
using System.CommandLine.Builder;

namespace KubeOps.Kosi.Cmd;

public class Version
{
    public KosiLib.Config _config { get; set; }
    public string _kubeopsroot { get; set; }
    public readonly string logChannel = "kosi";
    public Version(KosiLib.Config config, string kubeopsroot)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public System.CommandLine.Command VersionPrinter()
    {
        // Because the library is created here, it exists whenever VersionPrinter runs, even if
        // version is never invoked.
        KosiLib.KosiLib sinalib = Application.CreateKosiLib(_config);
        var versioncommand = new System.CommandLine.Command("version", "Basic infos about KOSI")
        {
            Handler = System.CommandLine.Invocation.CommandHandler.Create(() =>
            {
                ILogging Log = LoggingManager.Instance;
                var versions = sinalib.Version();
                // Only reading the result is guarded: errors while enumerating or casting are
                // logged at Debug1, whereas an exception from Version itself falls outside this
                // try.
                try
                {
                    foreach (string key in versions.GetAllKeys())
                    {
                        var value = (string)versions.GetElement(key);
                        if (value != "successful")
                            Log.Info(logChannel, value, false);
                    }
                }
                catch
                {
                    Log.Debug1(logChannel, "Unable to read the output of SinaLib.Version", false);
                }
                return;
            })
        };
        return versioncommand;
    }
}
