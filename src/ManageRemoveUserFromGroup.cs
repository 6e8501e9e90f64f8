/*
 * Builds the "user-from-group" subcommand, which takes a user out of a group, optionally on a
 * given hub, through the library created from the stored config. User and group are both required
 * by the parser. The handler returns 0 when the library call completes and maps a thrown exception
 * to 1 after logging it.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Logging;

namespace KubeOps.Kosi.Cmd;
public class ManageRemoveUserFromGroup
{
    public readonly string logChannel = "kosi";
    private Config _config { get; set; }

    public string _kubeopsroot { get; set; }

    public ManageRemoveUserFromGroup(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command ManageRemoveUserFromGroupHandler()
    {
        var Log = LoggingManager.Instance;

        var command = new Command("user-from-group", "Remove a user from a group.");

        var optionUser = new Option<string>(new[] { "--user", "-u" },
            "user to remove")
        {
            // Named "username" although typed as --user or -u, so it binds to the handler's
            // username parameter by that name.
            Name = "username",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        };
        command.Add(optionUser);

        var optionGroup = new Option<string>(new[] { "--groupname", "-g" },
            "group name to remove user from")
        {
            Name = "groupname",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        };
        command.Add(optionGroup);

        var optionHub = new Option<string>("--hub", "hub name")
        {
            Name = "hub",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        command.Add(optionHub);


        // A fresh library instance is created per invocation and its return value is ignored, so
        // failures must surface as exceptions to be reported.
        command.Handler = CommandHandler.Create<string, string, string>((username, groupname,hub) =>
        {
            try
            {
                Application.CreateKosiLib(_config).ManageRemoveUserFromGroup(username, groupname,hub);
                return 0;
            }
            catch (Exception e)
            {
                Log.Error(logChannel, e.Message, false);
                Log.Error(logChannel, "Removing user from group failed.", false);
                return 1;
            }
        });
        return command;
    }
}
