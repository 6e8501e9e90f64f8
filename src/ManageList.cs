/*
 * Groups the permissions, users and groups listing subcommands under one "list" command, building
 * each child from the same root path and config; no handler is set on this command itself.
 */
using System.CommandLine;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class ManageList : Command
{
    private Config _config { get; set; }
    public string _kubeopsroot { get; set; }

    public readonly string logChannel = "kosi";

    public ManageList(string kubeopsroot, Config config) : base("list", "List groups or permissions")
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
        AddCommand(new ManageListPermissions(kubeopsroot, config).Handler());
        AddCommand(new ManageListUsers(kubeopsroot, config).Handler());
        AddCommand(new ManageListGroups(kubeopsroot, config).Handler());
    }
}
