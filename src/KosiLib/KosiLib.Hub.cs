/*
 * Talks to the hub server over HTTP. Login posts the credentials and stores the returned token and
 * user name in login.yaml under the kosi folder. Every other call goes through HubSend, which
 * reads that file and sends the token as a bearer header. Paths come from HubPath and PackagePath,
 * relative to the configured hub address, so SetConfig must run first. Push and Pull unpack the
 * package archive in a workspace to read package.yaml and copy images, but the bytes sent or saved
 * are the archive itself. A refused call surfaces as an AppException carrying the HTTP status and
 * the hub's message.
 */
using System.Net.Http.Json;
using System.Security.Authentication;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Kosi.KosiLib.FileHandling;
using Spectre.Console;
using Tree = KubeOps.Commons.Fio.Tree;

namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// The hub client: HTTP with JSON to the hub server at spec.hub. Every call but login sends the
/// token kept in login.yaml.
/// </summary>
public partial class KosiLib
{
    /// <summary>
    /// One client is shared by every instance and call, and requests through it are sent
    /// synchronously.
    /// </summary>
    private static readonly HttpClient Http = new();

    private string LoginFile => Path.Combine(_kosiFolder, "login.yaml");

    public void Login(string user, string password)
    {
        // The relative path is resolved against _hub by standard URI rules, so a base address
        // without a trailing slash loses its last path segment. The call blocks on Result.
        var response = Http.PostAsJsonAsync(new Uri(new Uri(_hub), "login"), new { user, password }).Result;
        // The body is parsed before the status check so that a refusal's message can be read from
        // it.
        var answer = FileValidator.Validate(response.Content.ReadAsStream());
        if (!response.IsSuccessStatusCode)
            throw new InvalidCredentialException((string)answer.GetElement("message"));
        // login.yaml is overwritten, so a new login replaces the previous user and token. HubName
        // later falls back to this user name.
        File.WriteAllText(LoginFile, new Tree().SetElement("username", user).SetElement("token", (string)answer.GetElement("token")).ToYaml());
        Log.Info(LogChannel, $"Logged in as {user}.");
    }

    public ITree Logout()
    {
        // Only the local file is removed; the hub is not contacted. A missing file is reported in
        // the answer rather than thrown.
        if (!File.Exists(LoginFile))
            return new Tree().SetElement("logout", "You are not logged in.");
        File.Delete(LoginFile);
        return new Tree().SetElement("logout", "Logged out.");
    }

    public void Search(string filter, string hub)
    {
        // The filter travels escaped in the query. An empty hub resolves to the logged-in user's
        // hub inside HubPath.
        var packages = HubCall(HttpMethod.Get, HubPath(hub, "packages") + "?filter=" + Uri.EscapeDataString(filter))
            .GetSubTreeList("packages").Select(p => p.Value).ToList();
        if (packages.Count == 0)
        {
            Console.WriteLine($"No packages found on hub {hub}.");
            return;
        }
        var table = new Table().AddColumns("Name", "Version", "Description", "Pull with");
        foreach (var package in packages)
        {
            string name = package.GetElement("name")?.ToString(), version = package.GetElement("version")?.ToString();
            // Names, versions and descriptions are escaped because Spectre.Console reads square
            // brackets in cell text as markup. The last cell holds the arguments that pull this
            // entry.
            table.AddRow(Markup.Escape(name), Markup.Escape(version), Markup.Escape((string)package.GetElement("description")),
                Markup.Escape($"--hub {hub} {name}:{version}"));
        }
        AnsiConsole.Write(table);
    }

    public void Push(string package, string hub, string registry, bool exportEnabled)
    {
        // The archive is unpacked only to read its package.yaml and, with export on, to copy its
        // images. The workspace may already be removed when the upload starts, which is fine
        // because the upload reads the original archive file.
        var tree = InWorkspace(workspace =>
        {
            new Commons.Archive.Archive().Extract(package, workspace);
            var packageTree = ReadYaml(Path.Combine(workspace, "package.yaml"));
            if (exportEnabled)
                CopyImages(packageTree, registry);
            return packageTree;
        });
        string name = tree.GetElement("name")?.ToString(), version = tree.GetElement("version")?.ToString();
        // A missing name gives a package string such as ":0.1.0", which PackagePath rejects with
        // error 1003 before anything is sent.
        HubCall(HttpMethod.Put, $"{PackagePath(hub, name + ":" + version)}?description={Uri.EscapeDataString(tree.GetElement("description")?.ToString() ?? "")}",
            new ByteArrayContent(File.ReadAllBytes(package)));
        Log.Info(LogChannel, $"Pushed {name}:{version} to hub {hub}.");
    }

    /// <summary>
    /// Downloads package (name:version) from hub into filename. With exportEnabled the images are
    /// copied to registry and the saved package.yaml names targetRegistry, else registry.
    /// </summary>
    public ITree Pull(string package, string filename, string registry, string targetRegistry, string hub, bool exportEnabled = false)
    {
        try
        {
            // The answer is the raw archive, so it is read as bytes and not through HubCall's JSON
            // parsing.
            var content = HubSend(HttpMethod.Get, PackagePath(hub, package), null).Content.ReadAsByteArrayAsync().Result;
            File.WriteAllBytes(filename, content);
            if (exportEnabled)
            {
                InWorkspace(workspace =>
                {
                    var archive = new Commons.Archive.Archive();
                    archive.Extract(filename, workspace);
                    var yamlFile = Path.Combine(workspace, "package.yaml");
                    var tree = (Tree)ReadYaml(yamlFile);
                    CopyImages(tree, registry);
                    foreach (var container in tree.GetSubTreeList("includes.containers"))
                        tree.SetElement($"includes.containers.{container.Key}.registry", string.IsNullOrEmpty(targetRegistry) ? registry : targetRegistry);
                    File.WriteAllText(yamlFile, tree.ToYaml());
                    // The edited package.yaml is packed back over the downloaded file, so filename
                    // ends up holding the rewritten package.
                    archive.Create(workspace, filename);
                    return 0;
                });
            }
            return new Tree().SetElement("Pulled", $"Pulled {package} from hub {hub} to {filename}.");
        }
        catch (Exception ex)
        {
            // Any failure, including a refusal or a package string without a version, is returned
            // as an error entry instead of thrown. A file written before the failure stays in
            // place.
            return Error(ex.Message);
        }
    }

    public void Remove(string package, string filename, string registry, string hub, bool exportEnabled)
    {
        // A hub error throws an AppException here, so the log line is written only after success.
        HubCall(HttpMethod.Delete, PackagePath(hub, package));
        Log.Info(LogChannel, $"Removed {package} from hub {HubName(hub)}.");
    }

    private string PackagePath(string hub, string package)
    {
        // The string is split at the last colon: "demo:0.1.0" gives separator 4, name "demo" and
        // version "0.1.0". Null, a string without a colon and one starting with a colon all give a
        // separator of at most zero.
        var separator = package?.LastIndexOf(':') ?? -1;
        if (separator <= 0)
            throw new AppException(1003, $"Package {package} must be given as name:version.");
        return HubPath(hub, "packages", package[..separator], package[(separator + 1)..]);
    }

    /// <summary>The hub given, or the logged in user's own hub.</summary>
    private string HubName(string hub) => string.IsNullOrEmpty(hub) ? (string)ReadLogin().GetElement("username") : hub;

    private ITree ReadLogin()
    {
        // Error 1004 is thrown before any request is built, so no hub call except login works
        // without a stored token.
        if (!File.Exists(LoginFile))
            throw new AppException(1004, "You are not logged in: run kosi login first.");
        return ReadYaml(LoginFile);
    }

    /// <summary>Calls the hub and returns its JSON answer as a tree.</summary>
    private ITree HubCall(HttpMethod method, string path, HttpContent content = null) =>
        FileValidator.Validate(HubSend(method, path, content).Content.ReadAsStream());

    /// <summary>Sends a call with the login token; a refusal throws with the hub's message.</summary>
    private HttpResponseMessage HubSend(HttpMethod method, string path, HttpContent content)
    {
        var request = new HttpRequestMessage(method, new Uri(new Uri(_hub), path)) { Content = content };
        request.Headers.Add("Authorization", "Bearer " + (string)ReadLogin().GetElement("token"));
        var response = Http.Send(request);
        if (!response.IsSuccessStatusCode)
            throw new AppException((int)response.StatusCode, (string)FileValidator.Validate(response.Content.ReadAsStream()).GetElement("message"));
        return response;
    }
}
