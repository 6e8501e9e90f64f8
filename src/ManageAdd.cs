/*
 * Defines the add command under manage and attaches its user, group and user-to-group subcommands,
 * each built by its own class's Handler method from the shared root path and configuration.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class ManageAdd:Command
{
    private Config _config { get; }
    public string _kubeopsroot { get; }
    public readonly string logChannel = "kosi";
    
    public ManageAdd(string kubeopsroot, Config config) : base("add", "Add user and group permissions")
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
        AddCommand(new ManageAddUser(kubeopsroot,config).Handler());
        AddCommand(new ManageAddGroup(kubeopsroot,config).Handler());
        AddCommand(new ManageAddUserToGroup(kubeopsroot,config).Handler());
    }
}
