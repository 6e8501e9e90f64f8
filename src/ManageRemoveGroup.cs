/*
 * Builds the "group" subcommand that removes a named group, optionally from a given hub, through
 * the library created from the stored config. When the call completes the handler returns 0. Any
 * exception is logged with its message plus a fixed failure line and returns 1.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Logging;
namespace KubeOps.Kosi.Cmd;
public class ManageRemoveGroup
{
    public readonly string logChannel = "kosi";
    private Config _config { get; set; }

    public string _kubeopsroot { get; set; }

    public ManageRemoveGroup(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command ManageRemoveGroupHandler()
    {
        var Log = LoggingManager.Instance;

        var command = new Command("group", "Remove a group from a hub.");

        var optionGroup = new Option<string>(new[] { "--groupname", "-g" },
            "group to remove")
        {
            // The Name values must match the lambda parameter names below, because the handler
            // binds options to parameters by name; -g is a short alias for --groupname.
            Name = "groupname",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        };
        command.Add(optionGroup);

        var optionHostname = new Option<string>(new[] { "--hub" },
            "Enter the name of the hub from which the group will be removed.")
        {
            Name = "hub",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        command.Add(optionHostname);

        // The library call's result is not inspected, so only a thrown exception counts as failure
        // here.
        command.Handler = CommandHandler.Create<string, string>((groupname, hub) =>
        {
            try
            {
                Application.CreateKosiLib(_config).ManageRemoveGroup(groupname,  hub);
                return 0;
            }
            catch (Exception e)
            {
                Log.Error(logChannel, e.Message, false);
                Log.Error(logChannel, "Removing group failed.", false);
                return 1;
            }
        });
        return command;
    }
}
