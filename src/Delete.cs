/*
 * Defines the delete subcommand. It binds the --dname value to the handler, asks the library to
 * delete that deployment and logs the returned message. Any exception becomes a logged error and
 * exit code 1.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

/// <summary>
/// Builds the "delete" command, which runs the delete tasks of a stored deployment and removes it.
/// </summary>
public class Delete(string kubeopsroot, Config config)
{
    private Config _config { get; } = config;
    public string _kubeopsroot { get; } = kubeopsroot;
    public readonly string logChannel = "kosi";

    public Command DeleteHandler()
    {
        var Log = LoggingManager.Instance;
        var command = new Command("delete", "Deletes a kosi deployment")
        {
            new Option<string>("--dname", "name of the deployment to delete")
            {
                // Name must match the handler's lambda parameter, since CommandHandler.Create
                // binds values by name.
                Name = "deploymentname",
                IsRequired = true
            }
        };
        command.Handler = CommandHandler.Create((string deploymentname) =>
        {
            try
            {
                var deleteTree = Application.CreateKosiLib(_config).Delete(deploymentname);
                // The library's Delete returns its message under the "delete" key.
                Log.Info(logChannel, (string)deleteTree.GetElement("delete"), false);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error(logChannel, ex.Message, false);
                return 1;
            }
        });
        return command;
    }
}
