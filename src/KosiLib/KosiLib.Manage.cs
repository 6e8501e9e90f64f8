/*
 * Administers grants and groups on a hub, using the same path building and authenticated sending
 * as the other hub calls. The add and list calls go through ManageCall, so a refusal is logged and
 * answered with a tree holding success false. The remove calls use HubCall directly, so a refusal
 * throws and their log line is written only after success. Each grant or membership carries its
 * expiry as a number in the JSON body.
 */
using System.Net.Http.Json;
using KubeOps.Commons.Interface.Fio;
using Tree = KubeOps.Commons.Fio.Tree;

namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// The hub's permission calls. Without a hub they act on the logged in user's own hub.
/// </summary>
public partial class KosiLib
{
    public ITree ManageAddUser(string username, string action, string hub, long expiry) =>
        ManageCall(HttpMethod.Post, HubPath(hub, "permissions"), JsonContent.Create(new { user = username, action, expiry }));

    public ITree ManageAddGroup(string groupname, string action, string hub, long expiry) =>
        ManageCall(HttpMethod.Post, HubPath(hub, "permissions"), JsonContent.Create(new { group = groupname, action, expiry }));

    public ITree ManageAddUserToGroup(string username, string groupname, long expiry, string hub) =>
        ManageCall(HttpMethod.Post, HubPath(hub, "groups", groupname, "members"), JsonContent.Create(new { user = username, expiry }));

    public ITree ManageCreateGroup(string groupname, string hub) =>
        ManageCall(HttpMethod.Post, HubPath(hub, "groups"), JsonContent.Create(new { group = groupname }));

    /// <summary>
    /// The path carries no hub segment, unlike every other call here.
    /// </summary>
    public ITree ManageListGroups() => ManageCall(HttpMethod.Get, "groups");

    public ITree ManageListPermissions(string hub) => ManageCall(HttpMethod.Get, HubPath(hub, "permissions"));

    public ITree ManageListUsers(string groupname, string hub) => ManageCall(HttpMethod.Get, HubPath(hub, "groups", groupname, "members"));

    public void ManageRemoveUser(string username, string hub)
    {
        HubCall(HttpMethod.Delete, HubPath(hub, "permissions") + "?user=" + Uri.EscapeDataString(username));
        Log.Info(LogChannel, $"Removed the permissions of user {username} from hub {HubName(hub)}.");
    }

    public void ManageRemoveGroup(string groupname, string hub)
    {
        HubCall(HttpMethod.Delete, HubPath(hub, "groups", groupname));
        Log.Info(LogChannel, $"Removed group {groupname} from hub {HubName(hub)}.");
    }

    public void ManageRemovePermission(string action, string username, string groupname, string hub)
    {
        // A blank or whitespace-only user name selects the group form of the query; otherwise the
        // user is named and groupname is ignored.
        var entity = string.IsNullOrWhiteSpace(username) ? "group=" + Uri.EscapeDataString(groupname) : "user=" + Uri.EscapeDataString(username);
        HubCall(HttpMethod.Delete, $"{HubPath(hub, "permissions")}?{entity}&action={Uri.EscapeDataString(action)}");
        Log.Info(LogChannel, $"Removed permission {action} of {username ?? groupname} on hub {HubName(hub)}.");
    }

    public void ManageRemoveUserFromGroup(string username, string groupname, string hub)
    {
        HubCall(HttpMethod.Delete, HubPath(hub, "groups", groupname, "members", username));
        Log.Info(LogChannel, $"Removed user {username} from group {groupname} on hub {HubName(hub)}.");
    }

    /// <summary>
    /// A hub call whose refusal is logged with the hub's message and answered with success false.
    /// </summary>
    private ITree ManageCall(HttpMethod method, string path, HttpContent content = null)
    {
        // Only AppException is caught. That covers a hub refusal and ReadLogin's not-logged-in
        // error; other failures, such as a network error, still propagate.
        try
        {
            return HubCall(method, path, content);
        }
        catch (AppException ex)
        {
            Log.Error(LogChannel, ex.Message);
            return new Tree().SetElement("success", false);
        }
    }

    /// <summary>
    /// Each segment, including hubs and the hub name, is escaped on its own, so a slash inside a
    /// name becomes %2F instead of starting a new segment. With user dev logged in, HubPath("",
    /// "groups", "ops") gives hubs/dev/groups/ops.
    /// </summary>
    private string HubPath(string hub, params string[] parts) =>
        string.Join("/", new[] { "hubs", HubName(hub) }.Concat(parts).Select(Uri.EscapeDataString));
}
