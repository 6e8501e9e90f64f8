/*
 * Runs the kosi program end to end for commands that need no hub. Each test makes a KosiRun
 * sandbox, runs the built program as a child process through Run, and checks its exit code, its
 * combined output and the files left in the working folder or under KUBEOPSROOT. Where a return
 * value matters more than printed text, a test calls the library directly through KosiRun.Lib or
 * FileValidator. Two helpers read results back: TgzEntries lists the names inside a built gzip
 * tar, and Yaml parses text into a Tree whose values are looked up by dotted path.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using Tree = KubeOps.Commons.Fio.Tree;
using KubeOps.Kosi.KosiLib.FileHandling;

namespace Kosi.Tests;

/// <summary>The program's start and its local commands.</summary>
public class CoreTests
{
    /// <summary>
    /// Reads each entry header of a gzip-compressed tar in order and strips leading dots and
    /// slashes from the names, so an entry stored as ./package.yaml compares equal to package.yaml.
    /// Directory entries are kept as well, which is why one caller drops names without a dot.
    /// </summary>
    private static List<string> TgzEntries(string archive)
    {
        using var reader = new TarReader(new GZipStream(File.OpenRead(archive), CompressionMode.Decompress));
        var names = new List<string>();
        // GetNextEntry returns null after the last entry, which ends the loop; the pattern binds
        // only non-null entries.
        while (reader.GetNextEntry() is { } entry)
            names.Add(entry.Name.TrimStart('.', '/'));
        return names;
    }

    /// <summary>
    /// Validate returns an object, and the cast assumes a mapping at the top level. A top-level
    /// sequence throws AppException instead, as the last assertion of TreeReadsPathsAndScalarTypes
    /// shows.
    /// </summary>
    private static Tree Yaml(string text) => (Tree)FileValidator.Validate(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)));

    [Fact]
    public void StartWritesTheDefaultConfigAndListsAllCommands()
    {
        // writeConfig: false leaves KUBEOPSROOT/kosi without a config.yaml, so this first run must
        // create the default file and report that none was found.
        using var kosi = new KosiRun(writeConfig: false);
        var (_, output) = kosi.Run("--help");
        // The two-space prefix matches the indented command column of the help text rather than
        // the word appearing anywhere else in the output.
        foreach (var command in new[] { "login", "search", "build", "push", "pull", "install", "update", "delete", "list", "lint",
                     "version", "create", "logout", "remove", "encrypt", "check", "manage", "tools" })
            Assert.Contains("  " + command, output);
        Assert.Contains("No config.yaml found", output);
        var config = Yaml(File.ReadAllText(Path.Combine(kosi.Root, "kosi", "config.yaml")));
        Assert.Equal("mivavia/sina/config/v3", config.GetElement("apiversion"));
        Assert.Equal("http://localhost:8080/", config.GetElement("spec.hub"));
        // The plugins path is derived from the KUBEOPSROOT the test passes, here
        // Root/kosi/plugins.
        Assert.Equal(Path.Combine(kosi.Root, "kosi", "plugins"), config.GetElement("spec.plugins"));
        Assert.Equal("info", config.GetElement("spec.logging"));
        Assert.True(config.GetElement("spec.housekeeping"));
        Assert.False(config.GetElement("spec.proxy"));
        Assert.False(config.GetElement("spec.checkforupdates"));
        // the written file is read back at the next start
        Assert.Equal(0, kosi.Run("version").Code);
    }

    /// <summary>
    /// debug1 shows both the debug line naming the configured hub and the info version line, info
    /// shows only the version line, and an unknown level such as loud shows neither, so no fallback
    /// to info is expected.
    /// </summary>
    [Theory]
    [InlineData("debug1", true, true)]
    [InlineData("info", false, true)]
    [InlineData("loud", false, false)]
    public void ConfigLoggingSetsTheLevel(string logging, bool debugShown, bool infoShown)
    {
        using var kosi = new KosiRun(logging: logging);
        var (_, output) = kosi.Run("version");
        Assert.Equal(debugShown, output.Contains($"config SpecHub: {kosi.Hub}"));
        Assert.Equal(infoShown, output.Contains("KOSI version"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HousekeepingRemovesLeftWorkspaces(bool housekeeping)
    {
        using var kosi = new KosiRun();
        var config = Path.Combine(kosi.Root, "kosi", "config.yaml");
        // KosiRun always writes housekeeping: true, so the replace either keeps that value or
        // turns it to false. ToLower is needed because bool.ToString gives True or False.
        File.WriteAllText(config, File.ReadAllText(config).Replace("housekeeping: true", $"housekeeping: {housekeeping.ToString().ToLower()}"));
        // An empty folder under workspaces, standing for one an earlier run left behind: the next
        // start deletes it only when housekeeping is on.
        var left = Directory.CreateDirectory(Path.Combine(kosi.Root, "kosi", "workspaces", "left"));
        kosi.Run("version");
        Assert.Equal(!housekeeping, left.Exists);
    }

    [Fact]
    public void VersionPrintsProgramAndLanguageVersion()
    {
        using var kosi = new KosiRun();
        var (code, output) = kosi.Run("version");
        Assert.Equal(0, code);
        // Version.ToString(3) keeps major.minor.build, so the printed version must be the library
        // assembly's version without its revision.
        Assert.Contains("KOSI version: " + typeof(KubeOps.Kosi.KosiLib.KosiLib).Assembly.GetName().Version.ToString(3), output);
        Assert.Contains("KOSI language version: 1.0.0", output);
    }

    [Fact]
    public void CreateLintBuildAndCheck()
    {
        using var kosi = new KosiRun();
        kosi.Run("create");
        var created = File.ReadAllText(kosi["package.yaml"]);
        Assert.True(File.Exists(kosi["template.yaml"]));
        // A second create must refuse and leave package.yaml exactly as the first create wrote it,
        // which the next line checks.
        Assert.Contains("already exists", kosi.Run("create").Out);
        Assert.Equal(created, File.ReadAllText(kosi["package.yaml"]));

        var (lintCode, lintOut) = kosi.Run("lint");
        Assert.Equal(0, lintCode);
        Assert.Contains("successful", lintOut);

        // build -o still writes package.tgz next to the named copy, and the two must be
        // byte-identical.
        Assert.Equal(0, kosi.Run("build", "-o", "copy.tgz").Code);
        // Order sorts the names, so the entry order inside the archive does not matter.
        Assert.Equal(new[] { "package.yaml", "template.yaml" }, TgzEntries(kosi["package.tgz"]).Order());
        Assert.Equal(File.ReadAllBytes(kosi["package.tgz"]), File.ReadAllBytes(kosi["copy.tgz"]));

        // The expected digest is computed here independently, as lowercase hex SHA-256 of the
        // archive bytes.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(kosi["package.tgz"]))).ToLower();
        Assert.Equal(0, kosi.Run("check", "-p", "package.tgz", hash).Code);
        // Changes only the first hex digit (0 becomes 1, any other digit becomes 0), e.g. ab12…
        // becomes 0b12…, so the wrong hash keeps its length and form and fails only on value.
        Assert.NotEqual(0, kosi.Run("check", "-p", "package.tgz", (hash[0] == '0' ? "1" : "0") + hash[1..]).Code);
    }

    [Fact]
    public void LintFindsEveryProblem()
    {
        using var kosi = new KosiRun();
        // With no package.yaml in the working folder, lint exits with 255.
        Assert.Equal(255, kosi.Run("lint").Code);
        // This YAML breaks several rules at once: no apiversion or version, an empty task list, a
        // name with a space and capitals, three files that do not exist, and a container with
        // neither registry nor tag.
        kosi.Write("package.yaml", "name: Web App\ndocs: docs.tgz\nlogo: logo.png\nincludes:\n  files:\n    a: a.yaml\n" +
            "  containers:\n    web:\n      image: nginx\ninstallation:\n  tasks: []\n");
        // Lint returns a Tree of messages; comparing its leaf values in key order also pins the
        // order of the report: missing fields, then the name, the files, then the containers.
        var problems = kosi.Lib().Lint(kosi["package.yaml"]);
        Assert.Equal(new[]
        {
            "apiversion is missing.", "version is missing.", "installation tasks are missing.",
            "name Web App may hold only lowercase letters, digits, - and _.",
            "file a.yaml not found.", "file docs.tgz not found.", "file logo.png not found.",
            "container web has no registry.", "container web has no tag."
        }, problems.GetAllKeys().Select(key => (string)problems.GetElement(key)));
        var (code, output) = kosi.Run("lint");
        Assert.Equal(255, code);
        Assert.Contains("apiversion is missing.", output);
        // build runs the same checks but exits with 1 instead of 255 and writes no archive.
        var (buildCode, buildOut) = kosi.Run("build");
        Assert.Equal(1, buildCode);
        Assert.Contains("container web has no tag.", buildOut);
        Assert.False(File.Exists(kosi["package.tgz"]));
    }

    [Fact]
    public void BuildTurnsPackageKosiIntoPackageYaml()
    {
        using var kosi = new KosiRun();
        // The nested cmd block and the empty cmd() with one empty child check that child tasks
        // land under cmd.tasks in the generated YAML.
        kosi.Write("package.kosi", """
            languageversion = "1.0.0";
            apiversion = "v1";
            name = "web-app";
            version = "1.0.0";
            files = {
              manifest = "app.yaml";
            }
            containers = {
              web = ["registry.local", "library/nginx", "1.27"];
            }
            install {
              kubectl(operation = "apply"; flags = "-f app.yaml");
              cmd(command = "echo outer") {
                cmd(command = "echo inner");
              }
              cmd() {
                cmd();
              }
            }
            """);
        kosi.Write("app.yaml", "kind: ConfigMap\n");
        Assert.Equal(0, kosi.Run("lint").Code);
        var (code, output) = kosi.Run("build");
        Assert.True(code == 0, output);
        // build leaves the generated package.yaml in the working folder. Task paths index the
        // list, e.g. installation.tasks.1.cmd.tasks.0 for the inner echo.
        var package = Yaml(File.ReadAllText(kosi["package.yaml"]));
        Assert.Equal("web-app", package.GetElement("name"));
        Assert.Equal("app.yaml", package.GetElement("includes.files.manifest"));
        Assert.Equal("registry.local", package.GetElement("includes.containers.web.registry"));
        Assert.Equal("-f app.yaml", package.GetElement("installation.tasks.0.kubectl.flags"));
        Assert.Equal("echo inner", package.GetElement("installation.tasks.1.cmd.tasks.0.cmd.command"));
        // cmd() with one empty child still yields a one-element tasks list.
        Assert.Single(package.GetSubTreeList("installation.tasks.2.cmd.tasks"));
        Assert.Contains("app.yaml", TgzEntries(kosi["package.tgz"]));

        // A .kosi file holding only a name fails both build, with exit 1, and lint.
        kosi.Write("package.kosi", "name = \"x\";\n");
        Assert.Equal(1, kosi.Run("build").Code);
        Assert.NotEqual(0, kosi.Run("lint").Code);
    }

    [Fact]
    public void BuildPacksFilesLogoAndDocsAndToolsShowThem()
    {
        using var kosi = new KosiRun();
        kosi.Write("docs/docs/README.md", "# Web docs\n");
        // With includeBaseDirectory false, entry names start below the docs folder, so the archive
        // holds docs/README.md.
        using (var docs = new GZipStream(File.Create(kosi["my-docs.tgz"]), CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(kosi["docs"], docs, false);
        kosi.Write("logo.png", "logo");
        kosi.Write("manifests/app.yaml", "kind: ConfigMap\n");
        kosi.BuildPackage("web", "1.0.0", "    - cmd:\n        command: true\n",
            "docs: my-docs.tgz\nlogo: logo.png\nincludes:\n  files:\n    app: manifests/app.yaml\n");
        // The docs archive is stored as docs.tgz whatever its source name, while the logo and
        // files keep their paths; the filter on '.' drops directory entries such as manifests.
        Assert.Equal(new[] { "docs.tgz", "logo.png", "manifests/app.yaml", "package.yaml" },
            TgzEntries(kosi["package.tgz"]).Where(e => e.Contains('.')).Order());

        // Moving the package elsewhere and deleting my-docs.tgz shows that tools docs reads the
        // docs from inside the package, not from the working folder.
        Directory.CreateDirectory(kosi["elsewhere"]);
        File.Move(kosi["package.tgz"], kosi["elsewhere/web.tgz"]);
        File.Delete(kosi["my-docs.tgz"]);
        var (code, output) = kosi.Run("tools", "docs", "-p", "elsewhere/web.tgz");
        Assert.Equal(0, code);
        Assert.Contains("# Web docs", output);
        var (sbomCode, sbomOut) = kosi.Run("tools", "sbom", "-p", "elsewhere/web.tgz");
        Assert.Equal(0, sbomCode);
        // The package lists no containers, so sbom succeeds and only reports that there are no
        // images.
        Assert.Contains("No images found in the specified package", sbomOut);
    }

    [Fact]
    public void ToolsYqQueriesAFile()
    {
        using var kosi = new KosiRun();
        kosi.Write("v.yaml", "a:\n  b: deep value\n");
        // -r .a.b selects a nested key and prints its value.
        var (code, output) = kosi.Run("tools", "yq", "-r", ".a.b", "v.yaml");
        Assert.Equal(0, code);
        Assert.Contains("deep value", output);
    }

    [Fact]
    public void TreeReadsPathsAndScalarTypes()
    {
        // The input covers a quoted 'true' that must stay a string, 1.0 that stays text, a list
        // holding a mapping and a scalar, and a key with no value.
        var tree = Yaml("a:\n  flag: true\n  count: 42\n  text: 'true'\n  version: 1.0\nlist:\n  - x: 1\n  - y\nempty:\n");
        Assert.IsType<bool>(tree.GetElement("a.flag"));
        Assert.IsType<long>(tree.GetElement("a.count"));
        Assert.Equal("true", tree.GetElement("a.text"));
        Assert.Equal("1.0", tree.GetElement("a.version"));
        Assert.Equal(1L, tree.GetElement("list.0.x"));
        Assert.Equal("y", tree.GetElement("list.1"));
        // A path ending on a mapping rather than a leaf gives null, as does a path through a
        // missing key.
        Assert.Null(tree.GetElement("a"));
        Assert.Null(tree.GetElement("a.missing.deeper"));
        // GetAllKeys returns only leaves, in document order, with list items as numeric segments;
        // the valueless key empty counts as a leaf.
        Assert.Equal(new[] { "a.flag", "a.count", "a.text", "a.version", "list.0.x", "list.1", "empty" }, tree.GetAllKeys());
        Assert.Equal(new[] { "x" }, tree.GetSubTree("list.0").GetAllKeys());
        Assert.Null(tree.GetSubTree("a.flag"));
        Assert.Empty(tree.GetSubTreeList("nothing"));
        // GetSubTreeList yields key/value pairs whose keys are the list indexes.
        Assert.Equal(new[] { "0", "1" }, tree.GetSubTreeList("list").Select(p => p.Key));
        Assert.Throws<KubeOps.Kosi.KosiLib.AppException>(() => Yaml("- a\n- b\n"));
    }
}
