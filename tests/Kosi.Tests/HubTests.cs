/*
 * Runs the hub commands against an in-process HubServer started with users alice and bob,
 * reporting kosi version 99.0.0. Before each test body, the constructor makes one sandbox per user
 * and logs both in to the same hub; Dispose stops the server and removes both folders. The tests
 * expect alice to push, search and pull on hub alice, while bob is refused there.
 */
using KosiHub;

namespace Kosi.Tests;

/// <summary>The hub commands against the hub stand-in.</summary>
public sealed class HubTests : IDisposable
{
    private readonly HubServer _server;
    private readonly KosiRun _alice;
    private readonly KosiRun _bob;

    public HubTests()
    {
        // The hub reports 99.0.0 as its kosi version, which the update check test expects to be
        // announced as newer.
        var url = KosiRun.StartHub(out _server, "99.0.0");
        _alice = new KosiRun(url);
        _bob = new KosiRun(url);
        // A failed login here fails the construction, so every test starts with both users logged
        // in.
        Assert.Equal(0, _alice.Run("login", "-u", "alice", "-p", "pw-a").Code);
        Assert.Equal(0, _bob.Run("login", "-u", "bob", "-p", "pw-b").Code);
    }

    public void Dispose()
    {
        _server.Dispose();
        _alice.Dispose();
        _bob.Dispose();
    }

    [Fact]
    public void LoginKeepsTheTokenAndLogoutDropsIt()
    {
        // A third sandbox on the same hub with no login yet, so login.yaml starts absent.
        using var kosi = new KosiRun(_alice.Hub);
        var login = Path.Combine(kosi.Root, "kosi", "login.yaml");
        var (code, output) = kosi.Run("login", "-u", "alice", "-p", "wrong");
        Assert.Equal(1, code);
        Assert.Contains("Invalid username or password.", output);
        Assert.False(File.Exists(login));

        // The library call writes login.yaml, holding the username, under KUBEOPSROOT/kosi.
        kosi.Lib().Login("alice", "pw-a");
        Assert.Contains("username: alice", File.ReadAllText(login));
        Assert.Contains("Logged out.", kosi.Run("logout").Out);
        Assert.False(File.Exists(login));
        Assert.Contains("You are not logged in.", kosi.Run("logout").Out);
    }

    [Fact]
    public void PushSearchPullAndRemove()
    {
        _alice.BuildPackage("web", "1.0.0", "    - cmd:\n        command: true\n");
        Assert.Equal(0, _alice.Run("push", "--hub", "alice").Code);
        // Pushing the same name and version twice is refused with exit 1.
        var (again, againOut) = _alice.Run("push", "--hub", "alice");
        Assert.Equal(1, again);
        Assert.Contains("Package web:1.0.0 already exists on hub alice.", againOut);

        var search = _alice.Run("search", "--hub", "alice", "--ps", "web").Out;
        Assert.Contains("web package", search);
        // search prints a ready-made reference, --hub alice web:1.0.0, for pulling the package.
        Assert.Contains("--hub alice web:1.0.0", search);
        Assert.Contains("No packages found on hub alice.", _alice.Run("search", "--hub", "alice", "--ps", "db").Out);

        var (code, output) = _alice.Run("pull", "--hub", "alice", "web:1.0.0", "-o", "pulled.tgz");
        Assert.Equal(0, code);
        Assert.Contains("Pulled web:1.0.0", output);
        // The pulled archive must equal the pushed bytes.
        Assert.Equal(File.ReadAllBytes(_alice["package.tgz"]), File.ReadAllBytes(_alice["pulled.tgz"]));
        var (missing, missingOut) = _alice.Run("pull", "--hub", "alice", "web:2.0.0", "-o", "none.tgz");
        Assert.Equal(1, missing);
        Assert.Contains("Package web:2.0.0 not found on hub alice.", missingOut);

        _alice.Run("remove", "web:1.0.0");
        Assert.Contains("No packages found", _alice.Run("search", "--hub", "alice").Out);
    }

    [Fact]
    public void HubRefusesWithoutPermission()
    {
        // Bob pushes a different version, so his refusal cannot be the duplicate-version error.
        _alice.BuildPackage("web", "1.0.0", "    - cmd:\n        command: true\n");
        _alice.Run("push", "--hub", "alice");
        _bob.BuildPackage("web", "2.0.0", "    - cmd:\n        command: true\n");
        var (code, output) = _bob.Run("push", "--hub", "alice");
        Assert.Equal(1, code);
        Assert.Contains("User bob has no write permission on hub alice.", output);
        Assert.Contains("User bob has no read permission on hub alice.", _bob.Run("pull", "--hub", "alice", "web:1.0.0", "-o", "p.tgz").Out);
        Assert.Contains("User bob has no view permission on hub alice.", _bob.Run("search", "--hub", "alice").Out);
    }

    [Fact]
    public void ToolsShowDocsAndSbomOfAPackageOnTheHub()
    {
        _alice.Write("d/docs/README.md", "# From the hub\n");
        // The docs archive is made with the tar command here; Item1 is the exit code, and -C makes
        // the entries start at docs/.
        Assert.Equal(0, KubeOps.Commons.Helper.Helper.RunCommand($"tar czf {_alice["d.tgz"]} -C {_alice["d"]} docs", false, true).Item1);
        _alice.BuildPackage("web", "1.0.0", "    - cmd:\n        command: true\n", "docs: d.tgz\n");
        _alice.Run("push", "--hub", "alice");
        // Overwriting package.tgz with marker text shows that tools docs with --hub does not write
        // the download over the working folder's package.tgz.
        _alice.Write("package.tgz", "kept");

        var (code, output) = _alice.Run("tools", "docs", "--hub", "alice", "web:1.0.0");
        Assert.Equal(0, code);
        Assert.Contains("# From the hub", output);
        Assert.Equal("kept", File.ReadAllText(_alice["package.tgz"]));
        Assert.Contains("No images found", _alice.Run("tools", "sbom", "--hub", "alice", "web:1.0.0").Out);
    }

    [Fact]
    public void UpdateCheckWarnsOfANewerVersionAndNeverChangesTheExitCode()
    {
        // checkForUpdates: true makes every start ask the hub for its kosi version.
        using var kosi = new KosiRun(_alice.Hub, checkForUpdates: true);
        var (code, output) = kosi.Run("version");
        Assert.Equal(0, code);
        Assert.Contains("A newer kosi version 99.0.0 is available", output);

        // FreePort returns a port just released, so nothing listens there. The failed check must
        // be reported while the exit code stays 0.
        using var unreachable = new KosiRun($"http://127.0.0.1:{KosiRun.FreePort()}/", checkForUpdates: true);
        (code, output) = unreachable.Run("version");
        Assert.Equal(0, code);
        Assert.Contains("Update check failed", output);
    }

    [Fact]
    public void HubCommandsNeedALogin()
    {
        using var kosi = new KosiRun(_alice.Hub);
        kosi.BuildPackage("web", "1.0.0", "    - cmd:\n        command: true\n");
        // Each hub command, manage included, must refuse with the same message before contacting
        // the hub.
        foreach (var args in new[]
                 {
                     new[] { "search", "--hub", "alice" }, new[] { "push", "--hub", "alice" },
                     new[] { "pull", "--hub", "alice", "web:1.0.0", "-o", "p.tgz" }, new[] { "remove", "web:1.0.0" },
                     new[] { "manage", "list", "groups" }
                 })
            Assert.Contains("You are not logged in: run kosi login first.", kosi.Run(args).Out);
    }

    [Fact]
    public void UnreachableHubIsReported()
    {
        using var kosi = new KosiRun($"http://127.0.0.1:{KosiRun.FreePort()}/");
        var (code, output) = kosi.Run("login", "-u", "alice", "-p", "pw-a");
        Assert.Equal(1, code);
        Assert.Contains("Connection refused", output);
    }
}
