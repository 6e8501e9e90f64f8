/*
 * Holds the configuration every kosi operation reads, plus the package steps that need no hub:
 * version reporting, scaffolding a demo package, linting and building. SetConfig must run before
 * any call that touches the kosi folder, since login.yaml and the workspaces live under it. Lint
 * and Build share LintProblems and PackageFiles, so the files Build copies are the ones the lint
 * checks for. Work on unpacked packages runs inside InWorkspace, and anything that must outlive it
 * is written outside the workspace folder.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Irony.Parsing;
using Tree = KubeOps.Commons.Fio.Tree;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.Cmd;
using KubeOps.Kosi.KosiLib.FileHandling;

namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// The library behind the kosi commands. Every operation works in a folder of its own under
/// kosi/workspaces, which it removes when done if housekeeping is on.
/// </summary>
public partial class KosiLib
{
    private const string LogChannel = "kosi";
    /// <summary>
    /// Levels set by SetConfig are applied to this shared LoggingManager instance.
    /// </summary>
    private readonly ILogging Log = LoggingManager.Instance;
    private string _kosiFolder;
    private string _hub;
    private bool _housekeeping;
    private string _pluginPath;
    private bool _isProxy;
    private bool _checkForUpdates;

    public string AppVersion => typeof(KosiLib).Assembly.GetName().Version.ToString(3);

    public void SetConfig(string kubeopsroot, string hub, bool housekeeping, IDictionary<string, int> logging,
        string pluginPath, bool isProxy, bool checkForUpdates)
    {
        // The login file and the workspaces are both placed under this folder.
        _kosiFolder = Path.Combine(kubeopsroot, "kosi");
        _hub = hub;
        _housekeeping = housekeeping;
        _pluginPath = pluginPath;
        _isProxy = isProxy;
        _checkForUpdates = checkForUpdates;
        // Each entry names a log channel and a level number, which is cast to LoggingLevel.
        foreach (var channel in logging)
            Log.SetLogLevel(channel.Key, (LoggingLevel)channel.Value);
    }

    public ITree Version()
    {
        // The language version comes from the Irony Language attribute on the grammar class, so it
        // is separate from the assembly version.
        var language = typeof(KosiGrammar).GetCustomAttribute<LanguageAttribute>(false);
        return new Tree()
            .SetElement("version", "KOSI version: " + AppVersion)
            .SetElement("language", "KOSI language version: " + language.Version);
    }

    /// <summary>
    /// Writes an example package.yaml and the template.yaml it installs into folder.
    /// </summary>
    public void Create(string folder)
    {
        var packageFile = Path.Combine(folder, "package.yaml");
        var templateFile = Path.Combine(folder, "template.yaml");
        // Both files are checked before either is written, so if one already exists the folder is
        // left untouched.
        foreach (var file in new[] { packageFile, templateFile })
        {
            if (File.Exists(file))
                throw new AppException(1002, $"{file} already exists.");
        }
        // In the raw string the closing quotes set how much indentation is removed. The blank line
        // before them ends the file with a newline.
        File.WriteAllText(packageFile, """
            apiversion: kosi/package/v1
            name: demo
            description: an example package
            version: 0.1.0
            includes:
              files:
                template: template.yaml
            installation:
              tasks:
                - kubectl:
                    operation: apply
                    flags: "-f template.yaml"
            update:
              tasks:
                - kubectl:
                    operation: apply
                    flags: "-f template.yaml"
            delete:
              tasks:
                - kubectl:
                    operation: delete
                    flags: "-f template.yaml"

            """);
        File.WriteAllText(templateFile, """
            apiVersion: v1
            kind: ConfigMap
            metadata:
              name: demo
            data:
              greeting: hello

            """);
        Log.Info(LogChannel, $"{packageFile} and {templateFile} were written.");
    }

    /// <summary>
    /// Checks a package.yaml: one entry per problem, or a single "successful" entry.
    /// </summary>
    public ITree Lint(string yamlPath)
    {
        // Files named in package.yaml are checked relative to the folder that holds it.
        var problems = LintProblems(ReadYaml(yamlPath), Path.GetDirectoryName(Path.GetFullPath(yamlPath)));
        return new Tree(problems.Count == 0 ? new List<object> { "successful" } : problems.Cast<object>().ToList());
    }

    /// <summary>
    /// Packs package.yaml, its files, logo and docs (as docs.tgz) into folder/package.tgz and, given
    /// a registry, copies the package's images there.
    /// </summary>
    public ITree Build(string yamlFile, string folder, string registry)
    {
        try
        {
            var tree = ReadYaml(yamlFile);
            // Unlike Lint, files are resolved against folder, the same folder they are copied from
            // below. Any problem stops the build, with all messages joined line by line.
            var problems = LintProblems(tree, folder);
            if (problems.Count > 0)
                return Error(string.Join(Environment.NewLine, problems));
            return InWorkspace(workspace =>
            {
                var stage = Directory.CreateDirectory(Path.Combine(workspace, "package")).FullName;
                File.Copy(yamlFile, Path.Combine(stage, "package.yaml"));
                var docs = (string)tree.GetElement("docs");
                foreach (var file in PackageFiles(tree))
                {
                    // The docs file is stored as docs.tgz whatever its name. Other files keep
                    // their relative paths, with subfolders created as needed.
                    var target = Path.Combine(stage, file == docs ? "docs.tgz" : file);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(folder, file), target, true);
                }
                if (!string.IsNullOrEmpty(registry))
                    CopyImages(tree, registry);
                // The archive is written into folder, outside the workspace, so it survives the
                // workspace removal.
                new Commons.Archive.Archive().Create(stage, Path.Combine(folder, "package.tgz"));
                return new Tree().SetElement("Info", $"package.tgz was built in {folder}.");
            });
        }
        catch (Exception ex)
        {
            return Error(ex.Message);
        }
    }

    /// <summary>The problems of a package.yaml whose files are relative to folder.</summary>
    private static List<string> LintProblems(ITree tree, string folder)
    {
        // Each required key absent from the tree adds a line; for example, a file without version
        // adds "version is missing."
        var problems = new[] { "apiversion", "name", "version" }
            .Where(key => tree.GetElement(key) == null)
            .Select(key => $"{key} is missing.")
            .ToList();
        if (!tree.GetSubTreeList("installation.tasks").Any())
            problems.Add("installation tasks are missing.");
        var name = tree.GetElement("name")?.ToString();
        // A name such as Demo fails because of its capital letter. A missing name is reported
        // above and not matched here.
        if (name != null && !Regex.IsMatch(name, "^[a-z0-9_-]+$"))
            problems.Add($"name {name} may hold only lowercase letters, digits, - and _.");
        problems.AddRange(PackageFiles(tree)
            .Where(file => !File.Exists(Path.Combine(folder, file)))
            .Select(file => $"file {file} not found."));
        // Each container entry needs registry, image and tag, and the entry's key identifies it in
        // the message.
        foreach (var container in tree.GetSubTreeList("includes.containers"))
        {
            problems.AddRange(new[] { "registry", "image", "tag" }
                .Where(key => container.Value.GetElement(key) == null)
                .Select(key => $"container {container.Key} has no {key}."));
        }
        return problems;
    }

    /// <summary>The included files, the docs and the logo of a package.yaml.</summary>
    private static IEnumerable<string> PackageFiles(ITree tree)
    {
        var files = tree.GetSubTree("includes.files");
        // The values under includes.files are the paths, and their keys are only labels. A missing
        // includes.files section gives no paths.
        var paths = files?.GetAllKeys().Select(key => (string)files.GetElement(key)?.ToString()) ?? Enumerable.Empty<string>();
        // Docs and logo are appended, and null or empty entries are dropped, so absent keys add
        // nothing.
        return paths.Append((string)tree.GetElement("docs")).Append((string)tree.GetElement("logo"))
            .Where(path => !string.IsNullOrEmpty(path));
    }

    private static ITree ReadYaml(string file)
    {
        // The stream is closed when the method returns, after the tree has been parsed.
        using var stream = File.OpenRead(file);
        return FileValidator.Validate(stream);
    }

    private static ITree Error(string message) => new Tree().SetElement("error", message);

    /// <summary>
    /// Runs work in a new workspace folder, which is removed afterwards when housekeeping is on.
    /// </summary>
    private T InWorkspace<T>(Func<string, T> work)
    {
        // A fresh GUID folder per call keeps concurrent or nested operations apart. The N format
        // gives 32 hex digits without dashes.
        var workspace = Directory.CreateDirectory(Path.Combine(_kosiFolder, "workspaces", Guid.NewGuid().ToString("N")));
        Log.Debug2(LogChannel, "Workspace " + workspace.FullName);
        try
        {
            return work(workspace.FullName);
        }
        finally
        {
            // Removal runs even when work throws, so files the caller needs afterwards must be
            // written outside the workspace.
            if (_housekeeping)
                workspace.Delete(true);
        }
    }
}
