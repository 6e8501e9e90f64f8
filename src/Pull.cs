/*
 * Builds the "pull" subcommand that downloads a package from a hub into a named file without
 * installing it, optionally retagging its images for another registry. The handler derives an
 * export flag from -r, rejects -t without -r, then passes everything to the library's Pull. If the
 * result tree has an "error" element, the handler logs it and returns 1. Otherwise it logs the
 * "Pulled" element and returns 0, while exceptions are logged and return 1.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Logging;

namespace KubeOps.Kosi.Cmd;

public class Pull
{
    public readonly string logChannel = "kosi";
    private Config _config { get; set; }

    private string _kubeopsroot { get; set; }

    /// <summary>
    /// The logger is taken once per instance at field initialization rather than on each
    /// invocation.
    /// </summary>
    private ILogging Log = LoggingManager.Instance;

    public Pull(Config config, string kubeopsroot)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Puller()
    {
        var pullcommand = new Command("pull", "Downloads an existing package from the hub without installing.");
        // An untyped Option given an explicit string Argument; its Name "filename" binds it to the
        // handler's filename parameter although it is typed as -o.
        var humanreadable = new Option("-o")
        {
            Name = "filename",
            Argument = new Argument<string>(),
            Description = "name for kosi package",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true,
        };
        pullcommand.Add(humanreadable);

        var destinationRegistry = new Option("-r")
        {
            Name = "registry",
            Argument = new Argument<string>(),
            Description =
                "destination registry for retaging the Images.",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        pullcommand.Add(destinationRegistry);

        var targetRegistry = new Option("-t")
        {
            Name = "targetRegistry",
            Argument = new Argument<string>(),
            Description =
                "for airgap installation. Use the cluster´s internal adress for the registry, which is resolvable by nodes. (Can only be used with the -r Flag)",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        pullcommand.Add(targetRegistry);

        var optionHub = new Option<string>("--hub", "pulls a kosi package from your repository")
        {
            Name = "hub",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        };
        pullcommand.Add(optionHub);

        // Arity 0..1 makes the package name optional for the parser, so when omitted it reaches
        // Pull as null.
        var packageName = new Argument<string>("package")
        {
            Name = "package",
            Description = "packagename for downloading",
            Arity = new ArgumentArity(0, 1),
        };
        pullcommand.Add(packageName);

        pullcommand.Handler = CommandHandler.Create<string, string, string, string, string>((package, filename, registry, targetRegistry, hub) =>
        {
            try
            {
                // Example: -r given sets exportEnabled true; -t alone logs an error and returns 1;
                // neither leaves it false and the pull proceeds with both registries null.
                var exportEnabled = false;
                if (!string.IsNullOrEmpty(registry))
                {
                    exportEnabled = true;
                }
                else if (!string.IsNullOrEmpty(targetRegistry) && string.IsNullOrEmpty(registry))
                {
                    Log.Error(logChannel, "-t can only be used in combination with -r", false);
                    return 1;
                }

                var pullResult = Application.CreateKosiLib(_config).Pull(package, filename, registry, targetRegistry, hub, exportEnabled);

                // A non-null "error" entry means failure even though Pull itself returned
                // normally.
                if (pullResult.GetElement("error") != null)
                {
                    Log.Error(logChannel, (string)pullResult.GetElement("error"), false);
                    Log.Error(logChannel, "Package or image pull failed.", false);
                    return 1;
                }

                Log.Info(logChannel, (string)pullResult.GetElement("Pulled"), false);

                return 0;
            }
            catch (Exception e)
            {
                Log.Error(logChannel, e.Message, false);
            }

            // Reached only after the catch block, since every path inside the try returns.
            return 1;
        });

        return pullcommand;
    }
}
