/*
 * Defines the create command under manage, whose only subcommand is the group creation command
 * built by ManageCreateGroup from the same root path and configuration.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class ManageCreate: Command
{
    private Config _config { get; } 
    public string _kubeopsroot { get; }
    public readonly string logChannel = "kosi";
    
    public ManageCreate(string kubeopsroot, Config config) : base("create", "Create group")
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
        AddCommand(new ManageCreateGroup(kubeopsroot,config).Handler());
    }
}
