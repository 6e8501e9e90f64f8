// Stand-in for the hub server that kosi talks to (the real one cannot be had here). It keeps users,
// tokens, packages, grants and groups in memory and answers the HTTP/JSON calls of the KosiLib hub
// client, enforcing the actions view < read < write < owner. Every user owns the hub named after them.
using System.Net;
using System.Text;
using System.Text.Json;

namespace KosiHub;

public class HubServer(int port, IDictionary<string, string> users, string kosiVersion) : IDisposable
{
    private static readonly string[] Actions = { "view", "read", "write", "owner" };
    private const long Never = 99999999999;

    private record Grant(string Hub, string Entity, string Name, string Action, long Expiry);
    private record Member(string User, string Role, long Expiry);
    private record Group(string Hub, string Name, List<Member> Members);
    private record Package(string Description, byte[] Content);

    private class HubError(HttpStatusCode status, string message) : Exception(message)
    {
        public HttpStatusCode Status { get; } = status;
    }

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _tokens = new();
    private readonly Dictionary<(string Hub, string Name, string Version), Package> _packages = new();
    private readonly List<Grant> _grants = new();
    private readonly List<Group> _groups = new();

    public void Start()
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext context)
    {
        byte[] answer;
        try
        {
            lock (_tokens)
            {
                var result = Route(context.Request);
                answer = result as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(result);
            }
        }
        catch (Exception e)
        {
            context.Response.StatusCode = (int)(e is HubError error ? error.Status : HttpStatusCode.BadRequest);
            answer = JsonSerializer.SerializeToUtf8Bytes(new { message = e.Message });
        }
        context.Response.OutputStream.Write(answer);
        context.Response.Close();
    }

    private object Route(HttpListenerRequest request)
    {
        var path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        var method = request.HttpMethod;
        var query = request.QueryString;
        if (path is ["login"])
        {
            var login = Body(request);
            var user = login.GetProperty("user").GetString();
            if (!users.TryGetValue(user, out var password) || password != login.GetProperty("password").GetString())
                throw new HubError(HttpStatusCode.Unauthorized, "Invalid username or password.");
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = user;
            return new { token };
        }
        if (path is ["version"])
            return new { version = kosiVersion };

        var auth = request.Headers["Authorization"] ?? "";
        if (!_tokens.TryGetValue(auth.Replace("Bearer ", ""), out var caller))
            throw new HubError(HttpStatusCode.Unauthorized, "Login needed: the token is missing or invalid.");
        if (path is ["groups"])
            return new { success = true, groups = _groups.Where(g => g.Members.Any(m => m.User == caller)).Select(g => GroupRoles(g, caller)) };
        if (path.Length < 3 || path[0] != "hubs")
            throw new HubError(HttpStatusCode.NotFound, "Unknown call " + request.Url.AbsolutePath);
        var hub = path[1];
        if (!users.ContainsKey(hub))
            throw new HubError(HttpStatusCode.NotFound, $"Hub {hub} not found.");

        switch (path[2..], method)
        {
            case (["packages"], "GET"):
                Need(caller, hub, "view");
                var filter = query["filter"] ?? "";
                return new
                {
                    packages = _packages.Where(p => p.Key.Hub == hub && (p.Key.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                            p.Value.Description.Contains(filter, StringComparison.OrdinalIgnoreCase)))
                        .Select(p => new { name = p.Key.Name, version = p.Key.Version, description = p.Value.Description })
                };
            case (["packages", var name, var version], _):
                var key = (hub, name, version);
                Need(caller, hub, method == "GET" ? "read" : "write");
                if (method == "PUT")
                {
                    if (_packages.ContainsKey(key))
                        throw new HubError(HttpStatusCode.Conflict, $"Package {name}:{version} already exists on hub {hub}.");
                    using var content = new MemoryStream();
                    request.InputStream.CopyTo(content);
                    _packages[key] = new Package(query["description"] ?? "", content.ToArray());
                    return new { success = true };
                }
                if (!_packages.TryGetValue(key, out var package))
                    throw new HubError(HttpStatusCode.NotFound, $"Package {name}:{version} not found on hub {hub}.");
                if (method == "DELETE")
                    _packages.Remove(key);
                return method == "GET" ? package.Content : new { success = true };
        }

        Need(caller, hub, "owner");
        switch (path[2..], method)
        {
            case (["permissions"], "GET"):
                return new
                {
                    success = true,
                    permissions = _grants.Where(g => g.Hub == hub).Select(g => new
                    { permissionEnt = g.Entity + ":" + g.Name, permissionAction = g.Action, permissionObject = hub, permissionTimestamp = g.Expiry })
                };
            case (["permissions"], "POST"):
                var grant = Body(request);
                var entity = grant.TryGetProperty("user", out var who) ? "user" : "group";
                who = grant.GetProperty(entity);
                if (entity == "user" ? !users.ContainsKey(who.GetString()) : FindGroup(hub, who.GetString()) == null)
                    throw new HubError(HttpStatusCode.NotFound, $"{entity} {who.GetString()} not found.");
                var action = grant.GetProperty("action").GetString();
                if (!Actions.Contains(action))
                    throw new HubError(HttpStatusCode.BadRequest, $"Unknown action {action}.");
                _grants.RemoveAll(g => g.Hub == hub && g.Entity == entity && g.Name == who.GetString() && g.Action == action);
                _grants.Add(new Grant(hub, entity, who.GetString(), action, grant.GetProperty("expiry").GetInt64()));
                return new { success = true };
            case (["permissions"], "DELETE"):
                var removed = _grants.RemoveAll(g => g.Hub == hub && (g.Entity == "user" ? g.Name == query["user"] : g.Name == query["group"]) &&
                    (query["action"] == null || g.Action == query["action"]));
                if (removed == 0)
                    throw new HubError(HttpStatusCode.NotFound, $"No such permission on hub {hub}.");
                return new { success = true };
            case (["groups"], "POST"):
                var groupName = Body(request).GetProperty("group").GetString();
                if (FindGroup(hub, groupName) != null)
                    throw new HubError(HttpStatusCode.Conflict, $"Group {groupName} already exists on hub {hub}.");
                _groups.Add(new Group(hub, groupName, new List<Member> { new(caller, "owner", Never) }));
                return new { success = true };
        }

        var group = path.Length > 3 ? FindGroup(hub, path[3]) : null;
        if (group == null)
            throw new HubError(HttpStatusCode.NotFound, $"Group {(path.Length > 3 ? path[3] : "")} not found on hub {hub}.");
        switch (path[4..], method)
        {
            case ([], "DELETE"):
                _groups.Remove(group);
                _grants.RemoveAll(g => g.Hub == hub && g.Entity == "group" && g.Name == group.Name);
                return new { success = true };
            case (["members"], "GET"):
                return new { success = true, users = group.Members.Select(m => new { userName = m.User, permission = m.Role, expirationTime = m.Expiry }) };
            case (["members"], "POST"):
                var member = Body(request);
                var user = member.GetProperty("user").GetString();
                if (!users.ContainsKey(user))
                    throw new HubError(HttpStatusCode.NotFound, $"user {user} not found.");
                group.Members.RemoveAll(m => m.User == user);
                group.Members.Add(new Member(user, "member", member.GetProperty("expiry").GetInt64()));
                return new { success = true };
            case (["members", var memberName], "DELETE"):
                if (group.Members.RemoveAll(m => m.User == memberName) == 0)
                    throw new HubError(HttpStatusCode.NotFound, $"user {memberName} is not in group {group.Name}.");
                return new { success = true };
        }
        throw new HubError(HttpStatusCode.NotFound, "Unknown call " + request.Url.AbsolutePath);
    }

    /// <summary>
    /// Refuses unless user holds action (or a higher one) on hub, through a grant to the user or to a
    /// group they are a member of, neither expired. Every user is owner of their own hub.
    /// </summary>
    private void Need(string user, string hub, string action)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var held = hub == user || _grants.Any(g => g.Hub == hub && g.Expiry > now &&
            Array.IndexOf(Actions, g.Action) >= Array.IndexOf(Actions, action) &&
            (g.Entity == "user" ? g.Name == user : FindGroup(hub, g.Name)?.Members.Any(m => m.User == user && m.Expiry > now) == true));
        if (!held)
            throw new HubError(HttpStatusCode.Forbidden, $"User {user} has no {action} permission on hub {hub}.");
    }

    private Group FindGroup(string hub, string name) => _groups.FirstOrDefault(g => g.Hub == hub && g.Name == name);

    private object GroupRoles(Group group, string user) => new
    {
        groupName = group.Hub + "/" + group.Name,
        roles = group.Members.Where(m => m.User == user).Select(m => new { roleName = m.Role, expirationTime = m.Expiry })
            .Concat(_grants.Where(g => g.Hub == group.Hub && g.Entity == "group" && g.Name == group.Name)
                .Select(g => new { roleName = g.Action, expirationTime = g.Expiry }))
    };

    private static JsonElement Body(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return JsonDocument.Parse(reader.ReadToEnd()).RootElement;
    }
}
