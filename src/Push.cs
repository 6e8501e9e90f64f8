/*
 * Builds the "push" subcommand, which uploads package.tgz from the current working directory to
 * the hub named by the required --hub option. A missing file is raised as an exception, so it
 * takes the same logging path as library errors and returns 1. Otherwise the library's Push is
 * called and 0 is returned.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Logging;

namespace KubeOps.Kosi.Cmd;

public class Push
{
    public readonly string logChannel = "kosi";
    private Config kosiConfig { get; set; }

    private string _kubeopsroot { get; set; }

    public Push(Config config, string kubeopsroot)
    {
        kosiConfig = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Pusher()
    {
        var Log = LoggingManager.Instance;

        // Sets second level commands
        var command = new Command("push", "Push package.tgz to your Hub.");

        var option1 = new Option<string>("--hub", "push package to your repository")
        {
            Name = "hub",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        };
        command.Add(option1);

        command.Handler = CommandHandler.Create<string>((hub) =>
        {
            try
            {
                // Define the path to the expected package file in the current directory
                var packageName = Directory.GetCurrentDirectory() + @"/package.tgz";

                // Check if the file exists
                if (!File.Exists(packageName))
                {
                    throw new Exception("package.tgz not found or exists.");
                }

                // The null and false arguments are fixed values; only the package path and hub
                // come from the command line.
                Application.CreateKosiLib(kosiConfig).Push(packageName, hub, null, false);

                return 0;
            }
            catch (Exception e)
            {
                Log.Error(logChannel, e.Message, false);
                Log.Error(logChannel, "Package push failed.", false);
                return 1;
            }
        });

        return command;
    }
}
