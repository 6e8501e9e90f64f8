/*
 * Defines the build subcommand, which turns the package description in the current directory into
 * a package. If package.kosi is present, its syntax is checked and it is converted into
 * package.yaml, overwriting any existing one. The library's Build is then run on package.yaml, and
 * its result tree reports either an error or an info message. On success the built package.tgz can
 * optionally be copied to the name given with --output.
 */
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using System.CommandLine;
using System.CommandLine.Invocation;

namespace KubeOps.Kosi.Cmd;

public class Build
{
    private Config _config { get; set; }
    private string _kubeopsroot { get; set; }
    public readonly string logChannel = "kosi";
    private ILogging Log = LoggingManager.Instance;
    public Build(Config config, string kubeopsroot)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Builder()
    {
        var build = new Command("build", "Builds your KOSI Package");

        var localPackageOption = new Option<string>(
            aliases: new[] { "--output", "-o" },
            description: "local package name")
        {
            // The handler binds options by Name, so localPackage and registry must match the
            // lambda parameter names.
            Name = "localPackage",
            Description = "local .tgz file",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        build.Add(localPackageOption);

        var registryOption = new Option<string>(
            aliases: new[] { "--registry", "-r" },
            description: "push images to registry on build")
        {
            Name = "registry",
            Description = "image registry",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        build.Add(registryOption);

        // Returns 0 on success and 1 on a kosi syntax error, a missing package.yaml, a build error
        // or any exception inside the try block.
        build.Handler = CommandHandler.Create(
            (string localPackage, string registry) =>
            {
                try
                {
                    //Check if package.kosi exists (upgrade process)
                    string kosifile = Path.Combine(Directory.GetCurrentDirectory(), "package.kosi");
                    string yamlfile = Path.Combine(Directory.GetCurrentDirectory(), "package.yaml");

                    if (File.Exists(kosifile))
                    {
                        string kosistr = File.ReadAllText(kosifile);
                        List<string> error;
                        var grammar = new KosiGrammar();
                        if (grammar.CheckSyntax(kosistr, out error))
                        {
                            // Files are included in the generated YAML only when the kosi text has
                            // no FILE_INCLUDES node.
                            var includeFiles = !grammar.ContainsNode(kosistr, "FILE_INCLUDES");
                            var yamlstr = grammar.GetRoot(kosistr).ToYamlString(4, includeFiles, false);

                            File.WriteAllText(yamlfile, yamlstr);
                        }
                        else
                        {
                            Log.Error(logChannel, "kosi syntax error");
                            // Every syntax error found by CheckSyntax is logged on its own line
                            // before the handler returns 1.
                            foreach (var err in error)
                            {
                                Log.Error(logChannel, err);

                            }
                            return 1;
                        }
                    }
                    if (File.Exists(yamlfile))
                    {
                        // The directory of package.yaml, which is the current directory, is passed
                        // as the base path for the build.
                        string yamlpath = Path.GetDirectoryName(yamlfile);
                        var _kosiLib = Cmd.Application.CreateKosiLib(_config);
                        var tree = _kosiLib.Build(yamlfile, yamlpath, registry);
                        // The library signals failure through an error element in the returned
                        // tree rather than by throwing.
                        if (tree.GetElement("error") != null)
                        {
                            Log.Error(logChannel, (string)tree.GetElement("error"));
                            Log.Error(logChannel, "Package build failed.");
                            return 1;
                        }
                        else
                        {
                            Log.Info(logChannel, (string)tree.GetElement("Info"));
                        }
                    }
                    else
                    {
                        Log.Error(logChannel, "package.yaml not found.");
                        return 1;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(logChannel, ex.Message);
                    return 1;
                }
                // This step runs after the try block, so an exception from it propagates instead
                // of producing exit code 1. File.Copy does not overwrite, so an existing target
                // file raises an exception.
                if (!string.IsNullOrEmpty(localPackage))
                {
                    Log.Info(logChannel, "Save package as " + localPackage);
                    File.Copy("package.tgz", localPackage);
                }
                return 0;
            }
        );
        return build;
    }
}
