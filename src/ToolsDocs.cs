/*
 * Implements "docs", which shows a package's README from either a local package archive or a
 * package pulled from a hub. The handler checks that a source was given and extracts the package
 * into the system temp directory. It then extracts the nested docs.tgz found there and renders
 * docs/README.md with the external glow command. The glow exit code becomes the command's exit
 * code, and any exception is logged and mapped to 1.
 */
using KubeOps.Commons.Archive;
using KubeOps.Commons.Helper;
using KubeOps.Commons.Interface.Archive;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using System.CommandLine;
using System.CommandLine.Builder;

namespace KubeOps.Kosi.Cmd;

public class ToolsDocs
{
    public KubeOps.Kosi.KosiLib.Config _config { get; set; }
    public string _kubeopsroot { get; set; }
    public readonly string logChannel = "kosi";

    public ToolsDocs(string kubeopsroot, KosiLib.Config config)
    {
        _kubeopsroot = kubeopsroot;
        _config = config;
    }
    public System.CommandLine.Command Handler()
    {
        ILogging Log = LoggingManager.Instance;
        var targetcommand = new System.CommandLine.Command("docs", "Show docs for kosi package")
                {
                    new Option<string>(
                        "-p", "local package")
                    {
                        // The Name "localPackage" binds this -p option to the handler parameter of
                        // the same name.
                        Name = "localPackage",
                        Description = "show docs of local package",
                        AllowMultipleArgumentsPerToken = false,
                        IsRequired = false
                    },
                    new Option<string>(
                        "--hub",
                        "show docs of a kosi package from your repository")
                    {Name = "hub", AllowMultipleArgumentsPerToken = false},
                    new Argument<string>("packagename", null)
                    {
                        Name = "packagename", Description="packagename to show docs",
                        Arity = new ArgumentArity(0,1)
                    }
                };

        targetcommand.Handler = System.CommandLine.Invocation.CommandHandler.Create((string localPackage, string hub, string packagename) =>
        {
            try
            {
                // The hand-written usage text and exit code 1 appear only when both values are
                // null. An empty string given to -p gets past this check and is handled by the
                // checks below.
                if (packagename == null && localPackage == null)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Required argument missing for command: docs");
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine("");
                    Console.WriteLine("docs:");
                    Console.WriteLine("  Show docs for kosi package");
                    Console.WriteLine("");

                    Console.WriteLine("Usage:");
                    Console.WriteLine("  kosi docs [options] [<package>]");
                    Console.WriteLine("");
                    Console.WriteLine("Arguments:");
                    Console.WriteLine("  <package>");
                    Console.WriteLine("");
                    Console.WriteLine("Options:");
                    Console.WriteLine("  local-package , -p <p>         Show docs from local package");
                    Console.WriteLine("  hub, --hub                     Show docs from hub package");
                    Console.WriteLine("  -?, -h, --help                 Show help and usage information");
                    Console.WriteLine("");
                    return 1;
                }

                // A non-empty -p takes precedence over a package name. Without it, a package name
                // needs a non-blank --hub. If neither is usable, an AppException is thrown; for
                // example, kosi docs -p "" reaches the final throw, and the catch turns it into
                // exit code 1.
                var localPackageShow = false;
                if (!string.IsNullOrEmpty(localPackage))
                {
                    localPackageShow = true;
                }
                else
                {
                    if (!string.IsNullOrEmpty(packagename))
                    {
                        if (string.IsNullOrWhiteSpace(hub))
                            throw new AppException(1000, "--hub flag requires parameter");
                    }
                    else
                    {
                        throw new AppException(1000, "Neither local package or package name was specified.");
                    }
                }

                var archapi = new Archive();
                var tempPath = Path.GetTempPath();

                // Both paths expect the outer archive to contain docs.tgz, which is extracted into
                // the same temp directory so that docs/README.md ends up under it. Appending
                // "docs.tgz" straight onto tempPath relies on Path.GetTempPath ending in a
                // directory separator.
                if (localPackageShow)
                {
                    archapi.Extract(localPackage, tempPath);
                    archapi.Extract(tempPath + "docs.tgz", tempPath);
                }
                else
                {
                    string docsPackage = Path.Combine(tempPath, "package.tgz");
                    // The pulled archive is always written to package.tgz in the temp directory,
                    // so each run overwrites the previous download.
                    Application.CreateKosiLib(_config).Pull(packagename, docsPackage, null, null, hub);
                    archapi.Extract(docsPackage, tempPath);
                    archapi.Extract(tempPath + "docs.tgz", tempPath);
                }
                // Item1 of the result is used as the exit code and Item2 as standard output, which
                // is printed only on success and as an empty line if null. Item3 is the error text
                // shown on failure.
                var output = Helper.RunCommand($"glow {tempPath}/docs/README.md", true, true);
                var exitcode = output.Item1;
                var stdOutLines = output.Item2;
                var stdErr = output.Item3;
                if (exitcode == 0)
                    Console.WriteLine(stdOutLines ?? "");
                else
                    Console.WriteLine($"Show docs failed: {stdErr}");

                return exitcode;
            }
            catch (Exception ex)
            {
                Log.Error(logChannel, ex.Message, false);
                Log.Error(logChannel, "Show docs failed.", false);
                return 1;
            }
        });
        return targetcommand;
    }
}
