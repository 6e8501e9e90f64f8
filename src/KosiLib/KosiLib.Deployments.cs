/*
 * Manages deployments: packages installed under a name, each with its state kept in its own
 * folder. Install and Update both go through Deploy, which fetches or copies the package into the
 * folder InWorkspace passes, merges the value files and runs the operation's tasks through
 * RunTasks. Only after that does Deploy store the package, the values and a deployment.yaml
 * record. Delete and List read those records back, and Delete reruns the stored package with its
 * stored values before removing the folder. Encrypt and Decrypt share one file layout and key
 * derivation, so files encrypted here are the ones Deploy decrypts.
 */
using System.Security.Cryptography;
using KubeOps.Commons.Helper;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Kosi.KosiLib.FileHandling;
using Spectre.Console;
using Tree = KubeOps.Commons.Fio.Tree;

namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// Deployments: a package installed under a name, kept in kosi/deployments/NAME with its
/// package.tgz, the merged values.yaml and deployment.yaml. The tasks of a package run through the
/// plugins in the plugin folder.
/// </summary>
public partial class KosiLib
{
    private string DeploymentFolder(string name) => Path.Combine(_kosiFolder, "deployments", name);

    /// <summary>
    /// Wraps Deploy's message under "install". The operation "installation" selects the
    /// installation.tasks list of package.yaml.
    /// </summary>
    public ITree Install(string package, string filename, string[] fileNames, string[] encryptedFileNames, string password,
        bool localPackage, string hub, string deploymentName, string namespaceName) =>
        new Tree().SetElement("install", Deploy("installation", package, fileNames, encryptedFileNames, password, localPackage, hub, deploymentName, namespaceName));

    public ITree Update(string package, string filename, string[] fileNames, string[] encryptedFileNames, string password,
        bool localPackage, string hub, string deploymentName, string namespaceName) =>
        new Tree().SetElement("update", Deploy("update", package, fileNames, encryptedFileNames, password, localPackage, hub, deploymentName, namespaceName));

    /// <summary>
    /// Runs the delete tasks of a stored deployment with its stored values, then removes it.
    /// </summary>
    public ITree Delete(string deploymentName)
    {
        var stored = DeploymentFolder(deploymentName);
        if (!Directory.Exists(stored))
            throw new AppException(1010, $"Deployment {deploymentName} not found.");
        var deployment = ReadYaml(Path.Combine(stored, "deployment.yaml"));
        InWorkspace(workspace =>
        {
            // Here the package is extracted straight into the workspace, so package.yaml is at its
            // top level.
            new Commons.Archive.Archive().Extract(Path.Combine(stored, "package.tgz"), workspace);
            RunTasks(ReadYaml(Path.Combine(workspace, "package.yaml")), "delete", workspace, deploymentName,
                (string)deployment.GetElement("namespace"), Path.Combine(stored, "values.yaml"));
            return 0;
        });
        // This is reached only if every delete task exited with 0. A failing task throws and
        // leaves the stored deployment in place.
        Directory.Delete(stored, true);
        return new Tree().SetElement("delete", $"Deployment {deploymentName} was deleted.");
    }

    /// <summary>
    /// Writes FILE.enc beside each file: salt, nonce and tag, then the file encrypted with AES-GCM
    /// under a key derived from the password with PBKDF2.
    /// </summary>
    public void Encrypt(string[] fileNames, string password)
    {
        foreach (var fileName in fileNames)
        {
            var plain = File.ReadAllBytes(fileName);
            // Each file gets a fresh salt and nonce, so the same password yields a different key
            // and ciphertext for each file.
            var salt = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            using (var aes = new AesGcm(DeriveKey(password, salt), tag.Length))
                aes.Encrypt(nonce, plain, cipher, tag);
            // Layout: bytes 0-15 are the salt, 16-27 the nonce, 28-43 the tag, then the
            // ciphertext. GCM keeps the ciphertext as long as the plaintext, so a 100-byte file
            // becomes 144 bytes.
            File.WriteAllBytes(fileName + ".enc", salt.Concat(nonce).Concat(tag).Concat(cipher).ToArray());
            Log.Info(LogChannel, $"{fileName} was encrypted to {fileName}.enc");
        }
    }

    /// <summary>Prints the stored deployments as a table.</summary>
    public void List()
    {
        var folder = new DirectoryInfo(Path.Combine(_kosiFolder, "deployments"));
        // A missing deployments folder counts as empty, and rows are sorted by folder name.
        var deployments = folder.Exists ? folder.GetDirectories().OrderBy(d => d.Name).ToList() : new List<DirectoryInfo>();
        if (deployments.Count == 0)
        {
            Console.WriteLine("No deployments found.");
            return;
        }
        var table = new Table().AddColumns("Name", "Package", "Version", "Namespace", "Date");
        foreach (var deployment in deployments.Select(d => ReadYaml(Path.Combine(d.FullName, "deployment.yaml"))))
        {
            // Missing keys show as empty cells, and Markup.Escape keeps brackets in values from
            // being read as Spectre markup.
            table.AddRow(new[] { "name", "package", "version", "namespace", "date" }
                .Select(key => new Markup(Markup.Escape(deployment.GetElement(key)?.ToString() ?? ""))).ToArray());
        }
        AnsiConsole.Write(table);
    }

    /// <summary>
    /// PBKDF2 with SHA-256 and 100000 iterations gives a 32-byte key, so AES-GCM runs with a
    /// 256-bit key.
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);

    private static string Decrypt(string fileName, string password)
    {
        var data = File.ReadAllBytes(fileName);
        // 44 is the header Encrypt writes (16 salt, 12 nonce, 16 tag). Math.Max keeps the
        // allocation valid for shorter files.
        var plain = new byte[Math.Max(data.Length - 44, 0)];
        try
        {
            using var aes = new AesGcm(DeriveKey(password, data[..16]), 16);
            // A wrong password or a changed byte fails the tag check with a
            // CryptographicException. A file shorter than the header fails the slicing with an
            // ArgumentException. Both become AppException 1011.
            aes.Decrypt(data[16..28], data[44..], data[28..44], plain);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            throw new AppException(1011, $"{fileName} cannot be decrypted: wrong password or damaged file.");
        }
        return System.Text.Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Takes the package, merges the values, runs the operation's tasks and stores the deployment.
    /// </summary>
    private string Deploy(string operation, string package, string[] fileNames, string[] encryptedFileNames, string password,
        bool localPackage, string hub, string deploymentName, string namespaceName) => InWorkspace(workspace =>
    {
        // A local package is copied. Otherwise Pull fetches it, and an "error" string in Pull's
        // result aborts with 1012.
        var packageFile = Path.Combine(workspace, "package.tgz");
        if (localPackage)
            File.Copy(package, packageFile);
        else if (Pull(package, packageFile, null, null, hub).GetElement("error") is string error)
            throw new AppException(1012, error);
        var folder = Path.Combine(workspace, "package");
        new Commons.Archive.Archive().Extract(packageFile, folder);
        var tree = ReadYaml(Path.Combine(folder, "package.yaml"));
        // Without --dname the deployment takes the package's name.
        deploymentName = string.IsNullOrEmpty(deploymentName) ? tree.GetElement("name")?.ToString() : deploymentName;
        var stored = DeploymentFolder(deploymentName);
        // Install refuses an existing name. Update requires an existing one and a package with at
        // least one update task.
        if (operation == "installation" && Directory.Exists(stored))
            throw new AppException(1013, $"Deployment {deploymentName} already exists.");
        if (operation == "update")
        {
            if (!Directory.Exists(stored))
                throw new AppException(1014, $"Deployment {deploymentName} not found.");
            if (!tree.GetSubTreeList("update.tasks").Any())
                throw new AppException(1015, $"Package {tree.GetElement("name")} has no update tasks.");
            // An update without --namespace keeps the namespace recorded at install. Anything
            // still unset falls back to "default".
            namespaceName ??= (string)ReadYaml(Path.Combine(stored, "deployment.yaml")).GetElement("namespace");
        }
        namespaceName ??= "default";

        var values = new Dictionary<string, object>();
        // Plain files come first in the given order, then the decrypted ones. On a clash a later
        // file wins, so an encrypted file beats a plain one.
        var texts = (fileNames ?? Array.Empty<string>()).Select(File.ReadAllText)
            .Concat((encryptedFileNames ?? Array.Empty<string>()).Select(file => Decrypt(file, password)));
        // Each text must be a YAML mapping, else FileValidator throws 1001. Example: {db: {host:
        // a, port: 1}} then {db: {port: 2}} gives {db: {host: a, port: 2}}.
        foreach (var text in texts)
            Merge(values, (Dictionary<string, object>)((Tree)FileValidator.Validate(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)))).Root);
        var valuesFile = Path.Combine(workspace, "values.yaml");
        // The merged values are written even when no files were given, and the tasks find the file
        // through KOSI_VALUES.
        File.WriteAllText(valuesFile, new Tree(values).ToYaml());

        RunTasks(tree, operation, folder, deploymentName, namespaceName, valuesFile);

        // The deployment is stored only after all tasks have succeeded. For an update, the copies
        // overwrite the previous package and values.
        Directory.CreateDirectory(stored);
        File.Copy(packageFile, Path.Combine(stored, "package.tgz"), true);
        File.Copy(valuesFile, Path.Combine(stored, "values.yaml"), true);
        File.WriteAllText(Path.Combine(stored, "deployment.yaml"), new Tree()
            .SetElement("name", deploymentName)
            .SetElement("package", tree.GetElement("name")?.ToString())
            .SetElement("version", tree.GetElement("version")?.ToString())
            .SetElement("namespace", namespaceName)
            .SetElement("date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).ToYaml());
        return $"Deployment {deploymentName} of {tree.GetElement("name")} {tree.GetElement("version")} in namespace {namespaceName}: {operation} done.";
    });

    /// <summary>Merges source into target: mappings are merged, other values of source win.</summary>
    private static void Merge(Dictionary<string, object> target, Dictionary<string, object> source)
    {
        foreach (var (key, value) in source)
        {
            // Only two mappings merge. A list or scalar in source replaces the target value
            // outright, and an existing target mapping is changed in place.
            if (value is Dictionary<string, object> map && target.GetValueOrDefault(key) is Dictionary<string, object> existing)
                Merge(existing, map);
            else
                target[key] = value;
        }
    }

    /// <summary>
    /// Runs the tasks of operation in order, each through the plugin named by its one key, in the
    /// package folder: scalar parameters as key=value arguments, the task as YAML on stdin.
    /// </summary>
    private void RunTasks(ITree package, string operation, string folder, string deploymentName, string namespaceName, string valuesFile)
    {
        var environment = new Dictionary<string, string>
        {
            ["KOSI_DEPLOYMENT"] = deploymentName,
            ["KOSI_NAMESPACE"] = namespaceName,
            ["KOSI_VALUES"] = valuesFile
        };
        foreach (var (index, task) in package.GetSubTreeList(operation + ".tasks"))
        {
            // Each task must be a mapping whose first key names the plugin file in the plugin
            // folder. The index is the task's position as text.
            var mapping = (Dictionary<string, object>)((Tree)task).Root;
            var plugin = mapping.Keys.First();
            var name = $"{operation} task {index} ({plugin})";
            var executable = Path.GetFullPath(Path.Combine(_pluginPath, plugin));
            if (!File.Exists(executable))
                throw new AppException(1016, $"{name} failed: plugin {executable} not found.");
            // Only scalar parameters become arguments, and booleans are lowercased because bool
            // prints as True or False. Nested values reach the plugin only through the YAML on
            // stdin. Example: {deploy: {release: web, wait: true, values: [...]}} gives
            // 'release=web' 'wait=true'.
            var arguments = (mapping[plugin] as Dictionary<string, object> ?? new Dictionary<string, object>())
                .Where(p => p.Value is not (Dictionary<string, object> or List<object>))
                .Select(p => " " + Helper.Quote($"{p.Key}={(p.Value is bool ? p.Value.ToString().ToLower() : p.Value)}"));
            Log.Info(LogChannel, "Run " + name);
            // Output is captured and logged line by line only after the process has ended, stdout
            // before stderr.
            var (exitCode, stdout, stderr) = Helper.RunCommand(Helper.Quote(executable) + string.Concat(arguments), true, true,
                new Tree(mapping).ToYaml(), folder, environment);
            foreach (var line in (stdout + stderr).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                Log.Info(LogChannel, line);
            // A nonzero exit stops the remaining tasks; earlier tasks are not undone.
            if (exitCode != 0)
                throw new AppException(1017, $"{name} failed with exit code {exitCode}.");
        }
    }

    /// <summary>Copies each image of the package to registry with skopeo.</summary>
    private void CopyImages(ITree package, string registry)
    {
        foreach (var container in package.GetSubTreeList("includes.containers"))
        {
            // Each container item gives a registry, an image and a tag. The copy keeps the image
            // name and tag and changes only the registry.
            var image = $"{container.Value.GetElement("image")}:{container.Value.GetElement("tag")}";
            var source = $"{container.Value.GetElement("registry")}/{image}";
            var (exitCode, _, stderr) = Helper.RunCommand(
                $"skopeo copy {Helper.Quote("docker://" + source)} {Helper.Quote($"docker://{registry}/{image}")}", true, true);
            if (exitCode != 0)
                throw new AppException(1018, $"Copy of image {source} to {registry} failed: {stderr}");
            Log.Info(LogChannel, $"Copied image {source} to {registry}/{image}");
        }
    }
}
