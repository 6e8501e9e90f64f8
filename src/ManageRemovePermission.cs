/*
 * Builds the "permission" subcommand, which removes one action from exactly one user or one group,
 * optionally on a given hub. The handler checks the target and the action before creating the
 * library from the stored config, so rejected input never reaches it. A bad target or a library
 * exception returns 1, an unknown action returns -1, and success returns 0.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Logging;
namespace KubeOps.Kosi.Cmd;
public class ManageRemovePermission
{
    public readonly string logChannel = "kosi";
    private Config _config { get; set; }

    public string _kubeopsroot { get; set; }

    /// <summary>
    /// Accepted actions; Contains matches them case-sensitively, and the error message lists them
    /// joined by spaces.
    /// </summary>
    public string[] validActions = { "view", "read", "write", "owner" };

    public ManageRemovePermission(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command ManageRemovePermissionHandler()
    {
        var Log = LoggingManager.Instance;

        var command = new Command("permission", "Remove a permission from an entity in a hub.");

        var optionUser = new Option<string>(new[] { "--username", "-u" },
            "user to remove permissions from")
        {
            Name = "username",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        command.Add(optionUser);

        // Both --username and --groupname are optional for the parser; the handler enforces that
        // exactly one of them is given.
        var optionGroup = new Option<string>(new[] { "--groupname", "-g" },
            "entity to remove permissions from")
        {
            Name = "groupname",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        command.Add(optionGroup);

        var optionAction = new Option<string>(new[] { "--action", "-a" },
            "action to remove from given entity")
        {
            Name = "action",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        };

        command.Add(optionAction);

        var optionHub = new Option<string>("--hub", "hub name")
        {
            Name = "hub",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        command.Add(optionHub);


        // Parameters bind by name, not position, so action coming first here although its option
        // is added third does not matter.
        command.Handler = CommandHandler.Create<string, string, string, string>((action, username, groupname, hub) =>
        {
            try
            {
                // The XOR is true only when exactly one side is blank; both given or both blank,
                // whitespace-only counting as blank, are rejected. Example: -u x -g y gives false
                // ^ false = false, so the error is logged and 1 returned.
                if (!(string.IsNullOrWhiteSpace(username) ^ string.IsNullOrWhiteSpace(groupname)))
                {
                    Log.Error(logChannel, "Either remove a permission from a user or a group", false);
                    return 1;
                }

                // The action must be one of the listed words.
                if (!validActions.Contains(action))
                {
                    Log.Error(logChannel,
                        "Invalid action " + action + ", must be one of " + string.Join(" ", validActions),
                        false);
                    return -1;
                }

                // Both username and groupname are passed on, the unused one as null or blank.
                Application.CreateKosiLib(_config).ManageRemovePermission(action, username, groupname, hub);

                return 0;
            }
            catch (Exception e)
            {
                Log.Error(logChannel, e.Message, false);
                Log.Error(logChannel, "Removing permission failed.", false);
                return 1;
            }
        });
        return command;
    }
}
