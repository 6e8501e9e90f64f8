/*
 * Implements "update", which updates a KOSI deployment from a local package or a hub package using
 * plain and encrypted value files. The handler first checks that a package source exists. It then
 * checks that each -f file exists and is not an .enc file, that each --cf file exists and is not
 * .yaml or .yml, and which package source applies. If encrypted files were given, it reads a
 * password from the console without echo. It then calls KosiLib Update and logs the "update" entry
 * of the returned tree; exceptions are logged and give exit code 1.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;

namespace KubeOps.Kosi.Cmd;

public class Update
{
    private KosiLib.Config _config { get; set; }
    private string _kubeopsroot { get; set; }
    public readonly string logChannel = "kosi";

    public Update(KosiLib.Config config,
        string kubeopsroot)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public System.CommandLine.Command Updater()
    {
        ILogging Log = LoggingManager.Instance;
        var command = new System.CommandLine.Command("update", "Updates a .tgz file and if it is required, download it")
        {
            new Option<string[]>(
                "-f", "YAML File")
            {
                // Option Names such as "fileNames" must match the handler parameter names, because
                // CommandHandler.Create binds by name. With AllowMultipleArgumentsPerToken, a
                // single -f can be followed by several paths. --dname is marked required, so
                // parsing fails before the handler runs if it is absent.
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
                Description= "if a local .tgz file is already present, update it directly",
                AllowMultipleArgumentsPerToken = false,
                IsRequired = false
            },
            new Option<string>(
                "--hub",
                "updates a kosi package from your repository")
                {Name = "hub", AllowMultipleArgumentsPerToken = false},
            new Option<string>(
                "--dname",
                "set deployment name for update")
                {Name = "deploymentname", IsRequired = true},
            new Option<string>(
                "--namespace",
                "set kubernetes namespace for update")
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
                // if no parameters were configured -> Show command help
                if (packagename == null && localPackage == null)
                {
                    // The usage text returns 1. An empty -p value does not count as missing here
                    // and is caught by the package checks further down.
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Required argument missing for command: update");
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine("");
                    Console.WriteLine("update:");
                    Console.WriteLine("  update a kosi deployment");
                    Console.WriteLine("");
                    Console.WriteLine("Usage:");
                    Console.WriteLine("  kosi update [options] [<package>]");
                    Console.WriteLine("");
                    Console.WriteLine("Arguments:");
                    Console.WriteLine("  <package>");
                    Console.WriteLine("");
                    Console.WriteLine("Options:");
                    Console.WriteLine("  file, -f <f>                       YAML File");
                    Console.WriteLine("  encrypted YAML Files, --cf <crypted files>                 encrypted YAML File.");
                    Console.WriteLine("  local-package, -p <p>           if a local .tgz file is already present, update it directly");
                    Console.WriteLine("  pub, --public                update a kosi package from the public repository");
                    Console.WriteLine("  deploymentname, --dname         Set deployment name for installation");
                    Console.WriteLine("  namespacename, --namespace      Set kubernetes namespace for installation");
                    Console.WriteLine("  -?, -h, --help                  Show help and usage information");
                    Console.WriteLine("");
                    return 1;
                }
                List<FileStream> _fileStreamList = new List<FileStream>();

                // Each value file must exist and must not end in ".enc". The first file that
                // breaks either rule throws, so later files are not checked. Valid files are
                // opened for reading before any package check runs.
                if (fileNames != null && fileNames.Length > 0)
                {
                    foreach (string fileName in fileNames)
                    {
                        if (File.Exists(fileName))
                        {
                            if (fileName.EndsWith(".enc"))
                                throw new AppException(1000, $"Cannot use encrypted {fileName} as value file.");
                            else
                                _fileStreamList.Add(File.OpenRead(fileName));
                        }
                        else
                        {
                            throw new AppException(1000, $"{fileName} not found");
                        }
                    }
                }

                // Unlike a value file, a missing encrypted file is logged and returns 1 directly
                // instead of throwing. A name ending in .yaml or .yml throws, so "secrets.enc"
                // passes and "secrets.yaml" is rejected.
                if (encryptedFileNames.Length > 0)
                {
                    foreach (string fileName in encryptedFileNames)
                    {
                        if (!File.Exists(fileName))
                        {
                            Log.Error(logChannel, "encrypted yaml file " + fileName + " doesn't exist", false);
                            return 1;
                        }
                        else
                        {
                            if (fileName.EndsWith(".yaml") || fileName.EndsWith(".yml"))
                                throw new AppException(1000, $"Cannot use value file {fileName} as encrypted value file.");
                        }
                    }
                }

                var localPackageUpdate = false;
                string package;

                // A non-empty -p becomes the package and sets the local-update flag. Otherwise the
                // package name is used only with a non-blank --hub, and with neither an
                // AppException is thrown.
                if (!string.IsNullOrEmpty(localPackage))
                {
                    package = localPackage;
                    localPackageUpdate = true;
                }
                else
                {
                    if (!string.IsNullOrEmpty(packagename))
                    {
                        if (string.IsNullOrWhiteSpace(hub))
                            throw new AppException(1000, "--hub flag requires parameter");
                        else
                            package = packagename;
                    }
                    else
                    {
                        throw new
                            AppException(1000,
                            "Neither local package or package name was specified.");
                    }
                }

                var password = string.Empty;
                // The password is asked for only when encrypted files were supplied; otherwise an
                // empty password is passed on.
                if (encryptedFileNames.Length > 0)
                {
                    if (password == null || password.Length == 0)
                    {
                        Log.Info(logChannel, "Please enter password", false);
                        password = string.Empty;
                        ConsoleKeyInfo key;
                        // Keys are read without echo until Enter. Printable characters are
                        // appended and shown as "*", Backspace erases the last asterisk with "\b
                        // \b" and drops the last character, and other control keys are ignored.
                        // Typing a, b, Backspace, c, Enter yields "ac".
                        do
                        {
                            key = Console.ReadKey(true);

                            if (key.Key == ConsoleKey.Backspace)
                            {
                                //remove the last asterisk from the screen...
                                if (password.Length > 0)
                                {
                                    Console.Write("\b \b");
                                    password = password[0..^1];
                                }
                            }
                            else if (!char.IsControl(key.KeyChar))
                            {
                                Console.Write("*");
                                password += key.KeyChar;
                            }
                        } while (key.Key != ConsoleKey.Enter);
                    }
                }
                // The second argument is always an empty string, and hub is passed even for a
                // local update.
                var installTree = Application.CreateKosiLib(_config).Update(
                    package,
                    "",
                    fileNames,
                    encryptedFileNames,
                    password,
                    localPackageUpdate,
                    hub,
                    deploymentname,
                    namespacename);

                // The result must hold a string under "update"; a value of another type makes the
                // cast throw, and the catch turns that into exit code 1.
                Log.Info(logChannel, (string)installTree.GetElement("update"), false);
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
}
