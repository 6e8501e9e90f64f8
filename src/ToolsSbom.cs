/*
 * Implements "sbom", which prints a software bill of materials for each container image a package
 * declares. After the same source checks as the docs command, it places the package contents in
 * the system temp directory. It parses package.yaml there through FileValidator into a key tree
 * and walks includes.containers to rebuild each image reference as registry/image:tag. Each
 * reference is checked against a character whitelist, scanned with the external syft tool, and its
 * output printed. Exceptions are logged and give exit code 1; otherwise the handler returns 0.
 */
using KubeOps.Commons.Archive;
using KubeOps.Commons.Fio;
using KubeOps.Commons.Helper;
using KubeOps.Commons.Interface.Archive;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using KubeOps.Kosi.KosiLib.FileHandling;
using System.CommandLine;
using System.CommandLine.Builder;
using System.Text.RegularExpressions;

namespace KubeOps.Kosi.Cmd;

public class ToolsSbom
{
    public KubeOps.Kosi.KosiLib.Config _config { get; set; }
    public string _kubeopsroot { get; set; }
    public readonly string logChannel = "kosi";

    public ToolsSbom(string kubeopsroot, KosiLib.Config config)
    {
        _kubeopsroot = kubeopsroot;
        _config = config;
    }
    public System.CommandLine.Command Handler()
    {
        ILogging Log = LoggingManager.Instance;
        var targetcommand = new System.CommandLine.Command("sbom", "Show sbom for kosi package")
                {
                    new Option<string>(
                        "-p", "local package")
                    {
                        Name = "localPackage",
                        Description = "show sbom of local package",
                        AllowMultipleArgumentsPerToken = false,
                        IsRequired = false
                    },
                    new Option<string>(
                        "--hub",
                        "show sbom of a kosi package from your repository")
                    {Name = "hub", AllowMultipleArgumentsPerToken = false},
                    new Argument<string>("packagename", null)
                    {
                        Name = "packagename", Description="packagename to show sbom",
                        Arity = new ArgumentArity(0,1)
                    }
                };

        targetcommand.Handler = System.CommandLine.Invocation.CommandHandler.Create((string localPackage, string hub, string packagename) =>
        {
            try
            {

                // The usage text and exit code 1 appear only when both values are null. An empty
                // -p value passes here and is rejected by the checks below.
                if (packagename == null && localPackage == null)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Required argument missing for command: sbom");
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine("");
                    Console.WriteLine("sbom:");
                    Console.WriteLine("  Show sbom for kosi package");
                    Console.WriteLine("");

                    Console.WriteLine("Usage:");
                    Console.WriteLine("  kosi sbom [options] [<package>]");
                    Console.WriteLine("");
                    Console.WriteLine("Arguments:");
                    Console.WriteLine("  <package>");
                    Console.WriteLine("");
                    Console.WriteLine("Options:");
                    Console.WriteLine("  local-package , -p <p>         Show sbom from local package");
                    Console.WriteLine("  hub, --hub                     Show sbom from hub package");
                    Console.WriteLine("  -?, -h, --help                 Show help and usage information");
                    Console.WriteLine("");
                    return 1;
                }

                // A non-empty -p is used first. Otherwise a package name needs a non-blank --hub,
                // and if neither applies an AppException goes to the catch and the command returns
                // 1.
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

                // A local package is extracted directly, while a hub package is first pulled to
                // sbom.tgz in the temp directory. Either way, package.yaml must end up at the top
                // of the temp directory, or OpenRead throws and the catch returns 1.
                if (localPackageShow)
                {
                    archapi.Extract(localPackage, tempPath);
                }
                else
                {
                    string sbomPackage = Path.Combine(tempPath, "sbom.tgz");
                    Application.CreateKosiLib(_config).Pull(packagename, sbomPackage, null, null, hub);
                    archapi.Extract(sbomPackage, tempPath);
                }

                var sbomYamlFile = Path.Combine(tempPath, "package.yaml");
                IFile file = new KubeOps.Commons.Fio.File();
                // The stream is needed only while FileValidator builds the tree, so it is closed
                // right afterwards.
                using (var packageYaml = System.IO.File.OpenRead(sbomYamlFile))
                {
                    file.Tree = FileValidator.Validate(packageYaml);
                }
                var includeTree = file.Tree.GetSubTree("includes");
                if (includeTree != null)
                {
                    // This only checks whether any key under includes mentions "containers"; the
                    // subtree itself is then read by its full dotted path.
                    var containerNode = includeTree.GetAllKeys().FirstOrDefault(s => s.Contains("containers"));
                    if (containerNode != null)
                    {
                        // Keys in this subtree are cut at their first dot and de-duplicated, so
                        // "web.registry", "web.image" and "web.tag" yield the single name "web". A
                        // key with no dot gives IndexOf -1, which makes Substring throw and ends
                        // in the catch with exit code 1.
                        var containers = file.Tree.GetSubTree("includes.containers");
                        // find all containernames
                        foreach (var imagename in containers.GetAllKeys()
                                        .Select(s => s.Substring(0, s.IndexOf('.'))).Distinct())
                        {
                            string registry = containers.GetElement(imagename + ".registry");
                            string image = containers.GetElement(imagename + ".image");
                            string tag = containers.GetElement(imagename + ".tag");
                            // With registry "registry", image "team/app" and tag "v1", this yields
                            // "registry/team/app:v1".
                            var container = $"{registry}/{image}:{tag}";
                            // The reference goes into a syft command line, so only letters, digits
                            // and . _ - / : @ are accepted. Any other character logs an error and
                            // stops the loop, leaving the remaining images unscanned.
                            if (!Regex.IsMatch(container, @"^[a-zA-Z0-9._\-/:@]+$"))
                            {
                                Log.Error(logChannel, $"Invalid image reference {container}.", false);
                                break;
                            }
                            var syftOutput = Helper.RunCommand($"syft {container}", true, true);
                            // A scan counts as failed on a non-zero exit code or on any non-blank
                            // error output, even if the exit code is 0. Exit code 127 adds a hint
                            // that syft is missing, and every failure stops the loop.
                            if (syftOutput.Item1 != 0 || !string.IsNullOrWhiteSpace(syftOutput.Item3))
                            {
                                Log.Error(logChannel, $"Failed to scan image {container}.", false);
                                if (syftOutput.Item1 == 127)
                                {
                                    Log.Error(logChannel, "It seems 'syft' is not installed. Check out our documentation to see how to install syft.", false);
                                    break;
                                }
                                Log.Error(logChannel, $"{syftOutput.Item3}", false);
                                break;
                            }
                            if (!string.IsNullOrWhiteSpace(syftOutput.Item2))
                            {
                                Console.WriteLine("----------------------------------------------------------------------");
                                Console.WriteLine($"Generate SBOM for image {container}");
                                Console.WriteLine(syftOutput.Item2);
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("----------------------------------------------------------------------");
                        Console.WriteLine($"No images found in the specified package. Nothing to do.");
                    }
                }
                else
                {
                    Console.WriteLine("----------------------------------------------------------------------");
                    Console.WriteLine($"No images found in the specified package. Nothing to do.");
                }

            }
            catch (Exception ex)
            {
                Log.Error(logChannel, ex.Message ?? "", false);
                return 1;
            }
            // Errors logged inside the image loop only stop the loop, so they still reach this
            // return of 0; only exceptions lead to 1.
            return 0;
        });
        return targetcommand;
    }
}
