/*
 * Builds the user-to-group command, which puts a user into a group with a membership that can
 * expire. Both names are required. An optional duration becomes an absolute expiry in Unix
 * seconds, and an optional hub name is passed through. The package library performs the change,
 * and the success element of its result tree picks exit code 0 or -1; bad duration text and
 * library exceptions also give -1.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class ManageAddUserToGroup(string kubeopsroot, Config config)
{
    private Config _config { get; } = config;
    public string _kubeopsroot { get; private set; } = kubeopsroot;
    public readonly string logChannel = "kosi";

    public Command Handler()
    {
        var Log = LoggingManager.Instance;
        Command cmd = new("user-to-group", "Add user to group");
        cmd.Add(new Option<string>(new[] { "--username", "-u" }, "username")
        {
            Name = "username",
            Argument = new Argument<string>(),
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        });
        cmd.Add(new Option<string>(new[] { "--groupname", "-g" }, "groupname")
        {
            Name = "groupname",
            Argument = new Argument<string>(),
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        });
        cmd.Add(new Option<string>(new[] { "--duration", "-d" }, "duration (format e.g. 10d, 1y, 86400s)")
        {
            Name = "duration",
            Argument = new Argument<string>(),
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        });
        cmd.Add(new Option<string>("--hub", "hub name")
        {
            Name = "hub",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        });

        // Handler parameters are matched to the options by name, so their order here may differ
        // from the order in the library call below.
        cmd.Handler = CommandHandler.Create<string, string, string, string>(
            (username, groupname, duration, hub) =>
            {
                long expiry;
                expiry = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // An empty duration gives the fixed expiry value instead of now plus an offset.
                if (string.IsNullOrEmpty(duration))
                {
                    expiry = 99999999999;
                }
                else
                {
                    // The last character is the unit, for example "86400s" gives 86400 seconds. A
                    // non-numeric count or an unknown unit ends the command with -1.
                    var dur = duration[^1..];
                    // duration[..^1] drops the unit character: for 30d the count is 30, and for a
                    // bare d it is empty and fails to parse.
                    if (!long.TryParse(duration[..^1], out var durex))
                    {
                        Log.Error(logChannel, $"Invalid count {duration[..^1]} for duration, must be a number");
                        return -1;
                    }

                    switch (dur)
                    {
                        case "d":
                            durex = durex * 24 * 3600;
                            break;
                        case "y":
                            // Years count as 365 days: 3y becomes 3*31536000 = 94608000 seconds.
                            durex = durex * 365 * 24 * 3600;
                            break;
                        case "s":
                            break;

                        default:
                            Log.Error(logChannel,
                                $"Invalid unit {dur} for duration, must be one of d=day y=year s=seconds");
                            return -1;
                    }

                    // For example, 7d entered at Unix time 1000000000 gives an expiry of
                    // 1000604800.
                    expiry = expiry + durex;
                }

                Log.Debug1(logChannel,
                    $"Call manage add user-to-group user {username} group {groupname} on hub {hub} duration {duration} expiry {expiry}");
                // An initial empty tree, replaced by the library call below; if that call throws,
                // the handler returns before reading it.
                KubeOps.Commons.Interface.Fio.ITree resultTree = new KubeOps.Commons.Fio.Tree();
                try
                {
                    // The computed expiry is passed, not the raw duration text, and hub comes
                    // last.
                    resultTree = Application.CreateKosiLib(_config).ManageAddUserToGroup(username, groupname, expiry, hub);
                }
                catch (Exception e)
                {
                    Log.Error(logChannel, e.Message);
                    return -1;
                }

                if (resultTree.GetElement("success"))
                {
                    Log.Info(logChannel,
                        $"success manage add user-to-group user {username} group {groupname} duration {duration} expiry {expiry}");
                    return 0;
                }

                // A false success element lands here; the message repeats the inputs and the
                // computed expiry for tracing.
                Log.Error(logChannel,
                    $"failed manage add user-to-group user {username} group {groupname} duration {duration} expiry {expiry}");
                return -1;
            });

        return cmd;
    }
}
