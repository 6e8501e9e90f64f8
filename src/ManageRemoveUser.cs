/*
 * Builds the "user" subcommand, which removes a user's permissions, optionally on a given hub,
 * through the library created from the stored config. Returns 0 when the call completes and 1
 * after logging if it throws.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Logging;
namespace KubeOps.Kosi.Cmd;
public class ManageRemoveUser
{
    public readonly string logChannel = "kosi";
    private Config _config { get; set; }

    public string _kubeopsroot { get; set; }

    public ManageRemoveUser(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command ManageRemoveUserHandler()
    {
        var Log = LoggingManager.Instance;
        var command = new Command("user", "Remove permissions from a user.");

        var optionUser = new Option<string>(new[] { "--user", "-u" },
            "user to remove")
        {
            // The option is typed as --user or -u but named "username", which is what the handler
            // parameter binds to; renaming either side breaks the binding.
            Name = "username",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        };
        command.Add(optionUser);

        var optionHub = new Option<string>("--hub", "hub name to remove user from")
        {
            Name = "hub",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        command.Add(optionHub);

        // There is no local validation: the required flag on --user is the only check before the
        // library call, and its return value is ignored.
        command.Handler = CommandHandler.Create<string, string>((username, hub) =>
        {
            try
            {
                Application.CreateKosiLib(_config).ManageRemoveUser(username,  hub);
                return 0;
            }
            catch (Exception e)
            {
                Log.Error(logChannel, e.Message, false);
                Log.Error(logChannel, "Removing user failed.", false);
                return 1;
            }
        });
        return command;
    }
}
