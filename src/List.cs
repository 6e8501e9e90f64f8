/*
 * Builds the list command, which asks the package library to list packages from storage and sets
 * exit code 0 on success.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class List(Config config, string kubeopsroot)
{
    private Config _config { get; } = config;
    private string _kubeopsroot { get; } = kubeopsroot;
    public readonly string logChannel = "kosi";

    public Command Lister()
    {
        var Log = LoggingManager.Instance;
        Command cmd = new Command("list", "Lists packages from storage");
        // Created once when the command is built; each run of the handler calls List on this same
        // instance.
        KosiLib.KosiLib kosiLib = Application.CreateKosiLib(_config);

        #region kosi list

        // The pub argument is never read. Errors are logged and end the command with 1.
        cmd.Handler = CommandHandler.Create((bool pub) =>
        {
            try
            {
                kosiLib.List();
                return 0;
            }
            catch (Exception e)
            {
                Log.Error(logChannel, "Error while executing kosi list: " + e.Message);
                return 1;
            }
        });

        #endregion

        return cmd;
    }
}
