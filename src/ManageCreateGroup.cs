/*
 * Defines the "group" subcommand, which asks the kosi library to create a group, optionally on a
 * named hub, and maps the outcome to an exit code. On each invocation the handler builds a library
 * instance from the stored config. It returns 0 when the result tree reports success and -1 on any
 * exception or unsuccessful result.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Interface.Fio;

namespace KubeOps.Kosi.Cmd;

public class ManageCreateGroup
{
    private Config _config { get; set; }
    public string _kubeopsroot { get; set; }

    public readonly string logChannel = "kosi";

    public ManageCreateGroup(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Handler()
    {
        ILogging Log = LoggingManager.Instance;

        var command = new Command("group", "Create group on hub")
        {
            new Option<string>(new[] { "--groupname", "-g" }, "groupname")
            {
                IsRequired = true
            },
            new Option<string>("--hub", "hub")
            {
                IsRequired = false
            }
        };
        // The lambda parameters groupname and hub are bound to the options by name, so renaming an
        // option or a parameter breaks the binding.
        command.Handler = CommandHandler.Create<string, string>((groupname, hub) =>
            {
                Log.Debug1(logChannel, "Call manage create group " + groupname + " hub " + hub);

                ITree result = new KubeOps.Commons.Fio.Tree();

                try
                {
                    result = Application.CreateKosiLib(_config).ManageCreateGroup(groupname, hub);
                }
                catch (Exception ex)
                {
                    Log.Error(logChannel, ex.Message);
                    return -1;
                }

                if (result.GetElement("success"))
                {
                    Log.Info(logChannel, "success manage create group " + groupname + " hub " + hub);

                    return 0;
                }

                // Exceptions are logged at error level, but an unsuccessful result is logged only
                // at debug level before returning -1.
                Log.Debug3(logChannel, "failed manage create group " + groupname + " hub " + hub);
                return -1;
            });
        return command;
    }
}
