/*
 * Groups the add, create, list and remove permission commands under one manage command, passing
 * each the same root path and configuration it was given.
 */
using System.CommandLine;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Manage:Command
{
    private Config _config { get; } 
    public string _kubeopsroot { get; }
    public readonly string logChannel = "kosi";
    
    public Manage(string kubeopsroot, Config config) : base("manage", "Manage permissions for users and groups")
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
        AddCommand(new ManageAdd(kubeopsroot, config));
        AddCommand(new ManageCreate(kubeopsroot, config));
        AddCommand(new ManageList(kubeopsroot, config));
        AddCommand(new ManageRemove(kubeopsroot, config));
    }
}
