/*
 * Builds the command that grants a group a permission action, optionally on a named hub and for a
 * limited time. The handler checks the action against a fixed list and turns the duration text
 * into an absolute expiry in Unix seconds. It then passes group, action, hub and expiry to the
 * package library. A true success element in the library's result tree gives exit code 0; a
 * rejected option, an exception or a false success element is logged and gives -1.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Fio;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class ManageAddGroup(string kubeopsroot, Config config)
{
    private Config _config { get; } = config;
    public string _kubeopsroot { get; } = kubeopsroot;
    public readonly string logChannel = "kosi";
    /// <summary>
    /// Lookup list for the action check; the comparison is exact, so a word in other case, such as
    /// View, is rejected.
    /// </summary>
    public string[] validActions = new string[] { "view", "read", "write", "owner" };

    public Command Handler()
    {
        var Log = LoggingManager.Instance;
        Command cmd = new("group", "Add group permissions");
        cmd.Add(new Option<string>(new[] { "--groupname", "-g" }, "groupname")
        {
            Name = "groupname",
            Argument = new Argument<string>(),
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        });
        cmd.Add(new Option<string>(new[] { "--action", "-a" }, "action one of view, read, write, owner")
        {
            Name = "action",
            Argument = new Argument<string>(),
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        });
        cmd.Add(new Option<string>("--hub", "hub")
        {
            Name = "hub",
            Argument = new Argument<string>(),
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        });
        cmd.Add(new Option<string>(new[] { "--duration", "-d" }, "duration (format e.g. 10d, 1y, 86400s)")
        {
            Name = "duration",
            Argument = new Argument<string>(),
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        });

        // System.CommandLine matches these handler parameters to the options by their names:
        // groupname, action, hub and duration.
        cmd.Handler = CommandHandler.Create<string, string, string, string>(
            (groupname, action, hub, duration) =>
            {
                long expiry;
                // The current time in Unix seconds is the base to which the parsed duration is
                // added.
                expiry = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // An action left out or given empty becomes view before the check, so the default
                // always passes it.
                if (string.IsNullOrEmpty(action))
                {
                    action = "view";
                    Log.Debug1(logChannel, "Set default action to view");
                }

                // The action must be one of the listed words.
                if (!validActions.Contains(action))
                {
                    Log.Error(logChannel,
                        $"Invalid action {action}, must be one of {string.Join(" ", validActions)}");
                    return -1;
                }

                if (string.IsNullOrEmpty(duration))
                {
                    // Without a duration, the expiry is this fixed value instead of an offset from
                    // now.
                    expiry = 99999999999;
                }
                else
                {
                    // The last character is the unit and the rest is the count. For example, "10d"
                    // gives 10*24*3600 = 864000 seconds added to now. A non-numeric count such as
                    // "d" or an unknown unit ends the command with -1.
                    var dur = duration[^1..];
                    if (!long.TryParse(duration[..^1], out var durex))
                    {
                        Log.Error(logChannel, $"Invalid count {duration[..^1]} for duration, must be a number");
                        return -1;
                    }

                    // Years count as 365 days, so 1y is 31536000 seconds; s keeps the count as
                    // given.
                    switch (dur)
                    {
                        case "d":
                            durex = durex * 24 * 3600;
                            break;
                        case "y":
                            durex = durex * 365 * 24 * 3600;
                            break;
                        case "s":
                            break;

                        default:
                            Log.Error(logChannel,
                                $"Invalid unit {dur} for duration, must be one of d=day y=year s=seconds");
                            return -1;
                    }

                    expiry = expiry + durex;
                }

                Log.Debug1(logChannel, $"Call manage add group {groupname} action {action} hub {hub} duration {duration} expiry {expiry}");
                // The empty tree is replaced by the library's result; if the call throws, the
                // handler returns before reading it.
                ITree resultTree = new Tree();
                try
                {
                    resultTree = Application.CreateKosiLib(_config).ManageAddGroup(groupname, action, hub, expiry);
                }
                catch (Exception e)
                {
                    Log.Error(logChannel, e.Message);
                    return -1;
                }

                // The success element is used directly as the condition, so its value must be
                // usable as a boolean.
                if (resultTree.GetElement("success"))
                {
                    Log.Info(logChannel, $"success manage add group {groupname} action {action} hub {hub} duration {duration} expiry {expiry}");
                    return 0;
                }

                Log.Error(logChannel, $"failed manage add group {groupname} action {action} hub {hub} duration {duration} expiry {expiry}");
                return -1;
            });

        return cmd;
   }
}
