/*
 * Builds the "remove" command that deletes a package from a hub, taking an optional package name
 * and an optional --hub, through the library created from the stored config. Returns 0 when the
 * call completes; an exception is logged and returns 1.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Logging;

namespace KubeOps.Kosi.Cmd;

public class Remove
{
    public readonly string logChannel = "kosi";
    private Config _config { get; set; }

    public string _kubeopsroot { get; set; }

    public Remove(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command RemoveHandler()
    {
        var Log = LoggingManager.Instance;

        var command = new Command("remove", "Gives you the possibility to remove packages from the hub, if you have write permissions.");
        var hub = new Option<string>("--hub", "hub of the specific package")
        {
            Name = "hub",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        command.Add(hub);

        // Arity 0..1 leaves the package optional, so a call without it reaches the library as
        // null.
        var packageName = new Argument<string>("package")
        {
            Name = "package",
            Description = "packagename for removing",
            Arity = new ArgumentArity(0, 1)
        };
        command.Add(packageName);
        command.Handler = CommandHandler.Create<string, string>((hub, package) =>
        {
            try
            {
                // Two empty strings and false are passed as fixed values; only package and hub
                // come from the command line, and the call's return value is not checked.
                Application.CreateKosiLib(_config).Remove(package, "", "", hub, false);
            }
            catch (Exception e)
            {
                Log.Error(logChannel, e.Message, false);
                return 1;
            }

            return 0;
        });

        return command;
    }
}
