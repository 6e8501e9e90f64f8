/*
 * Drives install, update, delete and list through the plugins that KosiRun's config names. The
 * tests read the applied manifests under Root/cluster/namespace and the deployment records, one
 * folder per deployment name, under Root/kosi/deployments. xUnit makes a new instance for each
 * test, so each test gets a fresh sandbox from the field, and Dispose removes it. Several tests
 * build a package whose first cmd task copies the merged values file named by KOSI_VALUES into
 * values-seen.yaml, so the merge result can be read back.
 */
using KosiHub;

namespace Kosi.Tests;

/// <summary>install, update, delete, encrypt and list through the stand-in plugins.</summary>
public sealed class DeploymentTests : IDisposable
{
    private readonly KosiRun _kosi = new();

    public void Dispose() => _kosi.Dispose();

    /// <summary>
    /// The file a plugin leaves for a manifest applied to namespace ns, e.g. Cluster("web",
    /// "template.yaml").
    /// </summary>
    private string Cluster(string ns, string file) => Path.Combine(_kosi.Root, "cluster", ns, file);

    /// <summary>
    /// A failed install must leave no folder here for its deployment name.
    /// </summary>
    private string Deployments => Path.Combine(_kosi.Root, "kosi", "deployments");

    /// <summary>A package whose cmd task copies the merged values to values-seen.yaml in the working folder.</summary>
    private void BuildValuesPackage(string tasks = "") =>
        _kosi.BuildPackage("shows", "1.0.0", $"    - cmd:\n        command: cp \"$KOSI_VALUES\" {_kosi["values-seen.yaml"]}\n{tasks}");

    [Fact]
    public void InstallUpdateListAndDeleteALocalPackage()
    {
        _kosi.Run("create");
        _kosi.Run("build");
        _kosi.Write("values.yaml", "replicas: 2\n");
        var (code, output) = _kosi.Run("install", "-p", "package.tgz", "--dname", "demo", "-f", "values.yaml", "--namespace", "web");
        Assert.True(code == 0, output);
        Assert.Contains("template.yaml applied in namespace web", output);
        Assert.Contains("greeting: hello", File.ReadAllText(Cluster("web", "template.yaml")));
        // The list table separates columns with │; the regex checks deployment name, package name,
        // version and namespace in that order, with any padding between them.
        Assert.Matches(@"demo +│ demo +│ 0\.1\.0 +│ web", _kosi.Run("list").Out);
        Assert.Contains("Deployment demo already exists.", _kosi.Run("install", "-p", "package.tgz", "--dname", "demo").Out);

        // Raises the version in place and rebuilds, so the update moves the deployment from 0.1.0
        // to 0.2.0. This relies on create's package.yaml holding version: 0.1.0 and a kubectl
        // update task.
        File.WriteAllText(_kosi["package.yaml"], File.ReadAllText(_kosi["package.yaml"]).Replace("version: 0.1.0", "version: 0.2.0"));
        _kosi.Run("build");
        (code, output) = _kosi.Run("update", "-p", "package.tgz", "--dname", "demo");
        Assert.Equal(0, code);
        Assert.Contains("Run update task 0 (kubectl)", output);
        Assert.Matches(@"demo +│ demo +│ 0\.2\.0 +│ web", _kosi.Run("list").Out);
        (code, output) = _kosi.Run("update", "-p", "package.tgz", "--dname", "other");
        // Updating a deployment name that was never installed exits with 1.
        Assert.Equal(1, code);
        Assert.Contains("Deployment other not found.", output);

        (code, output) = _kosi.Run("delete", "--dname", "demo");
        Assert.Equal(0, code);
        Assert.Contains("template.yaml deleted from namespace web", output);
        Assert.False(File.Exists(Cluster("web", "template.yaml")));
        Assert.Contains("No deployments found.", _kosi.Run("list").Out);
        // Deleting the same deployment twice reports that it is not found.
        Assert.Contains("Deployment demo not found.", _kosi.Run("delete", "--dname", "demo").Out);
    }

    [Fact]
    public void UpdateNeedsUpdateTasks()
    {
        // The package has installation tasks only, so update has nothing to run.
        _kosi.BuildPackage("plain", "1.0.0", "    - cmd:\n        command: true\n");
        _kosi.Run("install", "-p", "package.tgz");
        Assert.Contains("Package plain has no update tasks.", _kosi.Run("update", "-p", "package.tgz", "--dname", "plain").Out);
    }

    [Fact]
    public void InstallFromTheHubNamesTheDeployment()
    {
        // StartHub hands back the server; the outer using stops it only after the inner client
        // sandbox is removed.
        var url = KosiRun.StartHub(out var server);
        using (server)
        using (var kosi = new KosiRun(url))
        {
            kosi.Run("login", "-u", "alice", "-p", "pw-a");
            kosi.Run("create");
            kosi.Run("build");
            kosi.Run("push", "--hub", "alice");
            Assert.Equal(0, kosi.Run("install", "-p", "package.tgz", "--dname", "local").Code);
            // Without --dname, the hub install names the deployment after the package, demo, and
            // uses namespace default, next to the local install named local.
            var (code, output) = kosi.Run("install", "--hub", "alice", "demo:0.1.0");
            Assert.True(code == 0, output);
            var list = kosi.Run("list").Out;
            Assert.Matches(@"demo +│ demo +│ 0\.1\.0 +│ default", list);
            Assert.Matches(@"local +│ demo +│ 0\.1\.0", list);
            // A name:version argument is refused without --hub.
            Assert.Contains("--hub flag requires parameter", kosi.Run("install", "demo:0.1.0").Out);
        }
    }

    [Fact]
    public void ValueFilesAreMergedInOrder()
    {
        BuildValuesPackage();
        _kosi.Write("a.yaml", "app:\n  image: nginx\n  replicas: 1\nlist: [1, 2]\n");
        _kosi.Write("b.yaml", "app:\n  replicas: 3\nlist: [3]\nextra: true\n");
        Assert.Equal(0, _kosi.Run("install", "-p", "package.tgz", "-f", "a.yaml", "b.yaml").Code);
        // -f files merge left to right: mappings merge key by key, so app.image stays and replicas
        // becomes 3, while a later list replaces an earlier one, giving [3] rather than [1, 2, 3].
        Assert.Equal("app:\n  image: nginx\n  replicas: 3\nlist:\n- 3\nextra: true\n", File.ReadAllText(_kosi["values-seen.yaml"]));
        // A file ending in .enc is refused as a plain value file, even when it is empty.
        _kosi.Write("x.enc", "");
        Assert.Contains("Cannot use encrypted x.enc as value file.", _kosi.Run("install", "-p", "package.tgz", "-f", "x.enc").Out);
    }

    [Fact]
    public void EncryptedValuesNeedTheRightPassword()
    {
        BuildValuesPackage();
        _kosi.Write("secret.yaml", "db:\n  password: s3cret\n");
        var lib = _kosi.Lib();
        lib.Encrypt(new[] { _kosi["secret.yaml"] }, "pass phrase");
        var encrypted = File.ReadAllBytes(_kosi["secret.yaml.enc"]);
        Assert.DoesNotContain("s3cret", System.Text.Encoding.UTF8.GetString(encrypted));

        // The library is used because the password is passed as an argument here. A wrong password
        // must throw and leave no deployment folder named secret.
        var wrong = Assert.Throws<KubeOps.Kosi.KosiLib.AppException>(() => lib.Install(_kosi["package.tgz"], "", null,
            new[] { _kosi["secret.yaml.enc"] }, "wrong", true, null, "secret", null));
        Assert.Contains("cannot be decrypted: wrong password", wrong.Message);
        Assert.False(Directory.Exists(Path.Combine(Deployments, "secret")));

        // The same call with the right password passes the decrypted text to the task as the
        // merged values.
        lib.Install(_kosi["package.tgz"], "", null, new[] { _kosi["secret.yaml.enc"] }, "pass phrase", true, null, "secret", null);
        Assert.Equal("db:\n  password: s3cret\n", File.ReadAllText(_kosi["values-seen.yaml"]));
        // --cf accepts only encrypted files, mirroring the -f check above.
        Assert.Contains("Cannot use value file secret.yaml as encrypted value file.",
            _kosi.Run("install", "-p", "package.tgz", "--cf", "secret.yaml").Out);
    }

    [Theory]
    [InlineData("    - missing:\n        x: 1\n", "installation task 1 (missing) failed: plugin")]
    [InlineData("    - cmd:\n        command: echo broken >&2; exit 3\n", "installation task 1 (cmd) failed with exit code 3.")]
    public void AFailingTaskStopsTheOperation(string task, string message)
    {
        // The cp task from BuildValuesPackage is task 0, the failing task is task 1 and the touch
        // task is 2, so messages count tasks from zero. Both an unknown plugin and a cmd exiting
        // with 3 must stop the run before the touch, exit with 1 and leave no deployment record.
        BuildValuesPackage(task + $"    - cmd:\n        command: touch {_kosi["never-run"]}\n");
        var (code, output) = _kosi.Run("install", "-p", "package.tgz", "--dname", "failing");
        Assert.Equal(1, code);
        Assert.Contains(message, output);
        Assert.False(File.Exists(_kosi["never-run"]));
        Assert.False(Directory.Exists(Path.Combine(Deployments, "failing")));
    }
}
