/*
 * Defines the install subcommand and the hidden console password prompt that encrypt also uses.
 * The handler checks the options in a fixed order: package source, plain value files, encrypted
 * value files, then hub. It reads a password only when encrypted files are given, passes
 * everything to the library's Install and logs the message it returns. Every failure, including
 * the library's AppException, becomes a logged error without a time stamp and exit code 1.
 */
using System.CommandLine;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;

namespace KubeOps.Kosi.Cmd;

public class Install
{
    private KosiLib.Config _config { get; set; }
    private string _kubeopsroot { get; set; }
    public readonly string logChannel = "kosi";

    public Install(KosiLib.Config config,
        string kubeopsroot)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public System.CommandLine.Command Installer()
    {
        ILogging Log = LoggingManager.Instance;
        var command = new System.CommandLine.Command("install", "Installs a .tgz file and if it is required, download it")
        {
            new Option<string[]>(
                "-f", "YAML File")
            {
                // The Name values must equal the handler's parameter names, since
                // CommandHandler.Create binds by name.
                Name = "fileNames",
                AllowMultipleArgumentsPerToken = true,
                IsRequired = false
            },
            new Option<string[]>("--cf",
                "encrypted YAML File")
            {
                Name = "encryptedFileNames",
                AllowMultipleArgumentsPerToken = true,
                IsRequired = false
            },
            new Option<string>(
                "-p", "local file")
            {
                Name = "localPackage",
                Description= "if a local .tgz file is already present, install it directly",
                AllowMultipleArgumentsPerToken = false,
                IsRequired = false
            },
            new Option<string>(
                "--hub",
                "installs a kosi package from your repository")
                {Name = "hub", AllowMultipleArgumentsPerToken = false},
            new Option<string>(
                "--dname",
                "set deployment name for installation")
                {Name = "deploymentname", IsRequired = false},
            new Option<string>(
                "--namespace",
                "set kubernetes namespace for installation")
                {Name = "namespacename"},
            new Argument<string>("packagename", null)
            {
                Name = "packagename", Description="packagename for downloading",
                Arity = new ArgumentArity(0,1)
            }
        };

        command.Handler = System.CommandLine.Invocation.CommandHandler.Create(
            (
                string packagename,
                string[] fileNames,
                string[] encryptedFileNames,
                string localPackage,
                string hub,
                string deploymentname,
                string namespacename
            ) =>
        {
            try
            {
                // Either a positional package name or a local file given with -p is needed. If
                // both are given, the local file wins below.
                if (packagename == null && localPackage == null)
                    throw new AppException(1000, "Required argument missing for command: install. Give a package name with --hub, or -p.");

                foreach (string fileName in fileNames ?? Array.Empty<string>())
                {
                    if (!File.Exists(fileName))
                        throw new AppException(1000, $"{fileName} not found");
                    // Files ending in .enc belong to --cf, because plain value files are read as
                    // text without decryption.
                    if (fileName.EndsWith(".enc"))
                        throw new AppException(1000, $"Cannot use encrypted {fileName} as value file.");
                }
                foreach (string fileName in encryptedFileNames)
                {
                    if (!File.Exists(fileName))
                        throw new AppException(1000, "encrypted yaml file " + fileName + " doesn't exist");
                    // The reverse check: a .yaml or .yml name passed to --cf would be run through
                    // decryption, so it is refused.
                    if (fileName.EndsWith(".yaml") || fileName.EndsWith(".yml"))
                        throw new AppException(1000, $"Cannot use value file {fileName} as encrypted value file.");
                }

                var localPackageInstall = !string.IsNullOrEmpty(localPackage);
                // A download needs a hub. With -p no hub is needed, so an empty --hub is accepted
                // in that case.
                if (!localPackageInstall && string.IsNullOrWhiteSpace(hub))
                    throw new AppException(1000, "--hub flag requires parameter");

                // The prompt appears only when at least one encrypted file is listed; otherwise an
                // empty password is passed on.
                var password = encryptedFileNames.Length > 0 ? ReadPassword() : string.Empty;
                var installTree = Application.CreateKosiLib(_config).Install(
                    localPackageInstall ? localPackage : packagename,
                    "",
                    fileNames,
                    encryptedFileNames,
                    password,
                    localPackageInstall,
                    hub,
                    deploymentname,
                    namespacename);

                // The library puts its result message under the "install" key.
                Log.Info(logChannel, (string)installTree.GetElement("install"), false);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error(logChannel, ex.Message, false);
                return 1;
            }
        });
        return command;
    }

    /// <summary>
    /// Reads a password from the console as update does: keys hidden, one "*" echoed each.
    /// </summary>
    public static string ReadPassword()
    {
        LoggingManager.Instance.Info("kosi", "Please enter password", false);
        var password = string.Empty;
        ConsoleKeyInfo key;
        do
        {
            // Passing true keeps the key from being echoed; only a star is written for each
            // accepted character.
            key = Console.ReadKey(true);
            // Backspace on an empty password falls through to the next branch, where its control
            // character is ignored.
            if (key.Key == ConsoleKey.Backspace && password.Length > 0)
            {
                // Moves the cursor back, overwrites the last star with a space and moves back
                // again.
                Console.Write("\b \b");
                password = password[0..^1];
            }
            else if (!char.IsControl(key.KeyChar))
            {
                // Control keys, Enter included, are never stored. Enter then ends the loop at the
                // while check.
                Console.Write("*");
                password += key.KeyChar;
            }
        } while (key.Key != ConsoleKey.Enter);
        // Ends the line of stars, since Enter itself is not echoed.
        Console.WriteLine();
        return password;
    }
}
