/*
 * Groups the four remove subcommands for users, groups, permissions and group membership under one
 * "remove" command; each child builder receives the same kubeopsroot and config and returns its
 * own Command.
 */
using System.CommandLine;
using KubeOps.Kosi.KosiLib;
namespace KubeOps.Kosi.Cmd;
public class ManageRemove : Command
{
    public readonly string logChannel = "kosi";
    private Config _config { get; set; }

    public string _kubeopsroot { get; set; }

    public ManageRemove(string kubeopsroot, Config config) : base("remove", "remove permissions")
    {
        AddCommand(new ManageRemoveUser(kubeopsroot, config).ManageRemoveUserHandler());
        AddCommand(new ManageRemoveGroup(kubeopsroot, config).ManageRemoveGroupHandler());
        AddCommand(new ManageRemovePermission(kubeopsroot, config).ManageRemovePermissionHandler());
        AddCommand(new ManageRemoveUserFromGroup(kubeopsroot, config).ManageRemoveUserFromGroupHandler());
    }

}
