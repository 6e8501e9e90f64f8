/*
 * Runs image commands against a real registry. The Registry fixture starts docker-registry on a
 * free loopback port with storage in a temporary folder, writes a registries.conf marking that
 * address insecure, and puts library/demo:1.0, made with umoci and copied by skopeo, into it. As
 * an xUnit class fixture, one Registry serves every test in ImageTests, while each test gets its
 * own KosiRun whose HOME is the fixture's home, so the container tools kosi starts read the same
 * registries.conf.
 */
using System.Diagnostics;
using System.Net.Sockets;
using KosiHub;
using KubeOps.Commons.Helper;

namespace Kosi.Tests;

/// <summary>
/// Debian's docker-registry serving a temporary folder on 127.0.0.1, marked insecure in a
/// registries.conf, holding library/demo:1.0 made with umoci.
/// </summary>
public sealed class Registry : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("kosi-registry-").FullName;
    private readonly Process _process;
    public string Address { get; } = "127.0.0.1:" + KosiRun.FreePort();
    public string Home => Path.Combine(_folder, "home");

    public Registry()
    {
        // Container tools look for registries.conf under HOME/.config/containers, so this file
        // takes effect for any process given Home as HOME.
        var conf = Path.Combine(Home, ".config", "containers", "registries.conf");
        Directory.CreateDirectory(Path.GetDirectoryName(conf));
        File.WriteAllText(conf, $"[[registry]]\nlocation = \"{Address}\"\ninsecure = true\n");
        File.WriteAllText(Path.Combine(_folder, "config.yml"),
            $"version: 0.1\nstorage:\n  filesystem:\n    rootdirectory: {_folder}/data\nhttp:\n  addr: {Address}\n");
        _process = Process.Start(new ProcessStartInfo("docker-registry", $"serve {_folder}/config.yml") { RedirectStandardError = true, RedirectStandardOutput = true });
        // Polls up to 100 times at 100 ms, about 10 seconds, until a TCP connect succeeds. If it
        // never does, the loop just ends and the image copy below fails the assertion.
        for (var tries = 0; !Listening() && tries < 100; tries++)
            Thread.Sleep(100);
        // umoci init makes an OCI layout named oci, umoci new adds an image tagged demo to it, and
        // skopeo copies that image to the registry as library/demo:1.0.
        var (code, _, error) = Shell($"cd {_folder} && umoci init --layout oci && umoci new --image oci:demo && skopeo copy oci:oci:demo docker://{Address}/library/demo:1.0");
        Assert.True(code == 0, error);
    }

    private bool Listening()
    {
        try
        {
            // A successful connect means the registry accepts connections; the client is closed at
            // once.
            using var client = new TcpClient("127.0.0.1", int.Parse(Address.Split(':')[1]));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both variables point the container tools at the fixture's config, so the plain-HTTP registry
    /// is accepted.
    /// </summary>
    public (int, string, string) Shell(string line) => Helper.RunCommand(line, false, true, environment: new Dictionary<string, string>
        { ["HOME"] = Home, ["CONTAINERS_REGISTRIES_CONF"] = Path.Combine(Home, ".config", "containers", "registries.conf") });

    /// <summary>
    /// skopeo inspect exits with 0 only when it can read the image's manifest from the registry.
    /// </summary>
    public bool Has(string image) => Shell($"skopeo inspect docker://{image}").Item1 == 0;

    public void Dispose()
    {
        // The process is killed and waited for before the folder it writes to is deleted.
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(_folder, true);
    }
}

/// <summary>build -r, pull -r -t and tools sbom with images in the registry.</summary>
public sealed class ImageTests : IClassFixture<Registry>, IDisposable
{
    private readonly Registry _registry;
    private readonly KosiRun _kosi;

    public ImageTests(Registry registry)
    {
        _registry = registry;
        // Setting Home makes Run pass HOME to the kosi child process.
        _kosi = new KosiRun { Home = registry.Home };
    }

    public void Dispose() => _kosi.Dispose();

    /// <summary>
    /// Writes and builds a package with one container, demo, whose registry defaults to the
    /// fixture's address.
    /// </summary>
    private void BuildImagePackage(string image = "library/demo", string registry = null) =>
        _kosi.BuildPackage("images", "1.0.0", "    - cmd:\n        command: true\n",
            $"includes:\n  containers:\n    demo:\n      registry: \"{registry ?? _registry.Address}\"\n      image: {image}\n      tag: \"1.0\"\n");

    [Fact]
    public void BuildCopiesImagesOnlyWithARegistry()
    {
        BuildImagePackage();
        Assert.False(_registry.Has($"{_registry.Address}/build/library/demo:1.0"));
        // With -r address/build, the image's path is kept under the target, so it appears as
        // build/library/demo:1.0.
        var (code, output) = _kosi.Run("build", "-r", $"{_registry.Address}/build");
        Assert.True(code == 0, output);
        Assert.True(_registry.Has($"{_registry.Address}/build/library/demo:1.0"));

        // An image missing from the source registry makes build exit with 1 and name both the
        // source and the target.
        BuildImagePackage("library/absent");
        (code, output) = _kosi.Run("build", "--registry", $"{_registry.Address}/build");
        Assert.Equal(1, code);
        Assert.Contains($"Copy of image {_registry.Address}/library/absent:1.0 to {_registry.Address}/build failed", output);
    }

    [Fact]
    public void PullCopiesImagesAndNamesTheTargetRegistry()
    {
        // A separate sandbox with its own hub login, sharing the registry home; the package is
        // built in _kosi and copied over.
        var url = KosiRun.StartHub(out var server);
        using (server)
        using (var kosi = new KosiRun(url) { Home = _registry.Home })
        {
            kosi.Run("login", "-u", "alice", "-p", "pw-a");
            BuildImagePackage();
            File.Copy(_kosi["package.tgz"], kosi["package.tgz"]);
            Assert.Equal(0, kosi.Run("push", "--hub", "alice").Code);

            // -t without -r is refused.
            Assert.Contains("-t can only be used in combination with -r", kosi.Run("pull", "--hub", "alice", "images:1.0.0", "-o", "p.tgz", "-t", "x").Out);
            // -r is where the images are copied, and -t is the registry written into the pulled
            // package.yaml, so the two may differ.
            var (code, output) = kosi.Run("pull", "--hub", "alice", "images:1.0.0", "-o", "p.tgz",
                "-r", $"{_registry.Address}/pulled", "-t", "registry.local:5000/pulled");
            Assert.True(code == 0, output);
            Assert.True(_registry.Has($"{_registry.Address}/pulled/library/demo:1.0"));
            new KubeOps.Commons.Archive.Archive().Extract(kosi["p.tgz"], kosi["p"]);
            Assert.Contains("registry: registry.local:5000/pulled", File.ReadAllText(kosi["p/package.yaml"]));
        }
    }

    [Fact]
    public void SbomScansEachImage()
    {
        BuildImagePackage();
        var (code, output) = _kosi.Run("tools", "sbom", "-p", "package.tgz");
        Assert.Equal(0, code);
        // "Digest" is looked for as a quoted JSON key in the scan output.
        Assert.Contains($"Generate SBOM for image {_registry.Address}/library/demo:1.0", output);
        Assert.Contains("\"Digest\"", output);

        BuildImagePackage("library/absent");
        output = _kosi.Run("tools", "sbom", "-p", "package.tgz").Out;
        // A missing image only yields a failure line; the exit code is not checked.
        Assert.Contains($"Failed to scan image {_registry.Address}/library/absent:1.0.", output);
    }
}
