/*
 * Sets up the kosi command-line tool and runs one command. Main hands the arguments to Init, which
 * registers logging channels, resolves the root directory from KUBEOPSROOT, prepares the kosi
 * directory with a fresh tmp workspace, and then reads config.yaml or writes a default one. The
 * resulting Config sets the log level, drives optional housekeeping and a deprecation warning, and
 * is passed to each subcommand object. After System.CommandLine dispatches the arguments, an
 * update check may run if the command succeeded. CreateKosiLib is the shared factory that the
 * subcommands use to build a configured library instance from that Config.
 */
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using KubeOps.Kosi.KosiLib.FileHandling;
using System.CommandLine;

namespace KubeOps.Kosi.Cmd;

public class Application
{
    /// <summary>
    /// Name of the log channel used throughout the command classes; the level parsed from
    /// config.yaml is stored and applied under this key.
    /// </summary>
    public readonly string logChannel = "kosi";

    /// <summary>
    /// The process exit code is whatever Init returns, which is the invoked command handler's
    /// result.
    /// </summary>
    static private int Main(string[] args)
    {
        var app = new Application();
        int retCode = app.Init(args);
        return retCode;
    }

    /// <summary>
    /// Builds a new library instance from the current Config on each call; the subcommands call
    /// this inside their handlers instead of sharing one instance.
    /// </summary>
    static public KosiLib.KosiLib CreateKosiLib(Config config)
    {
        var hub = config.GetHub().ToString();
        var housekeeping = config.GetHousekeeping();
        var isProxy = config.GetIsProxy();
        var checkForUpdates = config.GetCheckForUpdates();
        var logging = config.GetLogging();
        // KUBEOPSROOT is read again here, with the same /var/kubeops fallback as Init, so a
        // library created by a subcommand sees the same root directory.
        var kubeopsroot = System.Environment.GetEnvironmentVariable("KUBEOPSROOT");
        var pluginPath = config.GetPluginPath();
        if (string.IsNullOrEmpty(kubeopsroot))
        {
            kubeopsroot = "/var/kubeops";
        }
        KosiLib.KosiLib _kosiLib = new KosiLib.KosiLib();
        _kosiLib.SetConfig(kubeopsroot, hub, housekeeping, logging, pluginPath, isProxy, checkForUpdates);
        return _kosiLib;
    }

    /// <summary>
    /// The order of steps matters: logging must exist before anything is logged, the directories
    /// must exist before the config file is read or written, and the Config must be complete before
    /// the log level is set and the commands are built.
    /// </summary>
    public int Init(string[] args)
    {
        var log = LoggingManager.Instance;
        log.AddChannel(logChannel);
        // The kosi channel and the default channel each get their own stdout observer.
        log.AddChannelObserver(logChannel, new DefaultObserverStdout());
        //Obligatory observer "default" for external usage
        log.AddChannelObserver("default", new DefaultObserverStdout());

        var kubeopsroot = Environment.GetEnvironmentVariable("KUBEOPSROOT");
        if (String.IsNullOrEmpty(kubeopsroot))
        {
            kubeopsroot = Path.GetFullPath("/var/kubeops");
            log.Debug1(logChannel, "No $KUBEOPSROOT environment variable set, using " + kubeopsroot);
        }
        else
        {
            log.Debug1(logChannel, $"Found $KUBEOPSROOT environment variable as {kubeopsroot}");
        }
        // Everything the tool stores lives under <root>/kosi; it is created if missing, so an
        // unset KUBEOPSROOT gives /var/kubeops/kosi.
        DirectoryInfo diKubeOps = new DirectoryInfo(Path.Combine(kubeopsroot, "kosi"));
        if (!diKubeOps.Exists)
        {
            diKubeOps.Create();
        }

        // The tmp workspace is deleted recursively and recreated on every start, so each run
        // begins with an empty workspace.
        var tempPath = new DirectoryInfo(Path.Combine(diKubeOps.FullName, "tmp"));
        if (tempPath.Exists)
        {
            tempPath.Delete(true);
        }
        tempPath.Create();

        //Erstellen oder laden einer Config.yaml
        Config _config = new Config(diKubeOps.FullName);
        string configFile = Path.Combine(diKubeOps.FullName, "config.yaml");
        if (File.Exists(configFile))
        {
            // The validated tree is read by dotted paths such as spec.hub. The boolean keys
            // housekeeping and proxy are unboxed directly, so they must be present;
            // checkforupdates is read as nullable and becomes false when absent.
            var tree = FileValidator.Validate(File.OpenRead(configFile));
            _config.SetConfigApiversion((string)tree.GetElement("apiversion"));
            _config.SetHub((string)tree.GetElement("spec.hub"));
            _config.SetPluginPath((string)tree.GetElement("spec.plugins"));
            _config.SetWorkspacePath(tempPath.FullName);
            _config.SetHousekeeping((bool)tree.GetElement("spec.housekeeping"));
            string spec_logging = (string)tree.GetElement("spec.logging");
            _config.SetLoggingLevel(spec_logging);
            _config.SetIsProxy((bool)tree.GetElement("spec.proxy"));
            _config.SetCheckForUpdates(((bool?)tree.GetElement("spec.checkforupdates")) ?? false);
            IDictionary<string, int> loggingLevel = new Dictionary<string, int>();
            // Maps the level name to a numeric value stored under logChannel and later cast to
            // LoggingLevel. The values double each step, for example info gives 4 and debug2 gives
            // 16.
            switch (spec_logging)
            {
                case "error":
                    loggingLevel.Add(logChannel, 1);
                    break;
                case "warning":
                    loggingLevel.Add(logChannel, 2);
                    break;
                case "info":
                    loggingLevel.Add(logChannel, 4);
                    break;
                case "debug1":
                    loggingLevel.Add(logChannel, 8);
                    break;
                case "debug2":
                    loggingLevel.Add(logChannel, 16);
                    break;
                case "debug3":
                    loggingLevel.Add(logChannel, 32);
                    break;
                // Any unknown or missing level name falls back to 1, the same value as error.
                default:
                    loggingLevel.Add(logChannel, 1);
                    break;
            }
            _config.SetLogging(loggingLevel);
        }
        else
        {
            // Create a default config.yaml if it does not exist
            log.Warning(logChannel, "No config.yaml found");
            // When the file is missing, CreateDefaultConfig both writes the default config.yaml
            // and fills the Config, which the lookups below rely on.
            _config.CreateDefaultConfig(configFile);
            log.Warning(logChannel, $"config.yaml at location {configFile} was written");
        }
        // Reading the logging dictionary expects an entry under logChannel, set either by the
        // switch above or by the default config.
        log.SetLogLevel(logChannel, (LoggingLevel)_config.GetLogging()[logChannel]);
        log.Debug1(logChannel, $"config Apiversion: {_config.GetConfigApiversion()}");
        log.Debug1(logChannel, $"config SpecHub: {_config.GetHub().AbsoluteUri}");
        log.Debug1(logChannel, $"config SpecHousekeeping: {_config.GetHousekeeping().ToString()}");
        log.Debug1(logChannel, $"config SpecLogging: {((LoggingLevel)_config.GetLogging()[logChannel]).ToString()}");
        log.Debug1(logChannel, $"config SpecPlugins: {_config.GetPlugins().FullName}");
        log.Debug1(logChannel, $"config SpecWorkspace: {_config.GetWorkspace().FullName}");
        log.Debug1(logChannel, $"config SpecProxy: {_config.GetIsProxy().ToString()}");
        log.Debug1(logChannel, $"config SpecCheckforupdates: {_config.GetCheckForUpdates().ToString()}");
        var _kosiLib = CreateKosiLib(_config);

        log.Info(logChannel, $"KOSI version: {_kosiLib.AppVersion}");

        if (_config.GetHousekeeping())
        {
            log.Debug1(logChannel, "Pre cleanup workspaces started.");
            // Housekeeping runs on the kosi directory only when enabled in the config, before any
            // command is dispatched.
            WorkspaceCleanup.PreCleanup(Path.Combine(kubeopsroot, "kosi"), _config.GetHousekeeping());
            log.Debug1(logChannel, "Pre cleanup workspaces finished.");
        }

        // check config-apiversion
        if (_config.GetConfigApiversion() == "mivavia/sina/config/v2")
        {
            log.Warning(logChannel, "You are using a deprecated apiversion 'mivavia/sina/config/v2' in your config.yaml. A newer version is available: 'mivavia/sina/config/v3'. Check the documentation for more information.");
        }

        // Name is set explicitly so that help and usage show kosi instead of the executable's file
        // name.
        var rootCommand =
            new RootCommand("Kosi is a software installer for kubernetes cluster")
        {
            Name = "kosi"
        };
        // Each subcommand object receives the same root directory and Config and returns its
        // configured Command. The constructors differ in argument order, some taking the root
        // first and others the Config first.
        var login = new Login(kubeopsroot, _config).Handler();
        rootCommand.AddCommand(login);
        log.Debug3(logChannel, "add login command");

        var search = new Search(kubeopsroot, _config).SearchHandler();
        rootCommand.AddCommand(search);
        log.Debug3(logChannel, "add search command");

        var build = new Build(_config, kubeopsroot).Builder();
        rootCommand.AddCommand(build);
        log.Debug3(logChannel, "add build command");

        var push = new Push(_config, kubeopsroot).Pusher();
        rootCommand.AddCommand(push);
        log.Debug3(logChannel, "add push command");

        var pull = new Pull(_config, kubeopsroot).Puller();
        rootCommand.AddCommand(pull);
        log.Debug3(logChannel, "add pull command");

        var install = new Install(_config, kubeopsroot).Installer();
        rootCommand.AddCommand(install);
        log.Debug3(logChannel, "add install command");

        var update = new Update(_config, kubeopsroot).Updater();
        rootCommand.AddCommand(update);
        log.Debug3(logChannel, "add update command");

        var delete = new Delete(kubeopsroot, _config).DeleteHandler();
        rootCommand.AddCommand(delete);
        log.Debug3(logChannel, "add delete command");

        var list = new List(_config, kubeopsroot).Lister();
        rootCommand.AddCommand(list);
        log.Debug3(logChannel, "add list command");

        var lint = new Lint(_config, kubeopsroot).LintHandler();
        rootCommand.AddCommand(lint);
        log.Debug3(logChannel, "add lint command");

        var version = new Cmd.Version(_config, kubeopsroot).VersionPrinter();
        rootCommand.AddCommand(version);
        log.Debug3(logChannel, "add version command");

        var create = new Create(kubeopsroot, _config).CreateHandler();
        rootCommand.AddCommand(create);
        log.Debug3(logChannel, "add create command");

        var logout = new Logout(kubeopsroot, _config).LogoutHandler();
        rootCommand.AddCommand(logout);
        log.Debug3(logChannel, "add logout command");

        var remove = new Remove(kubeopsroot, _config).RemoveHandler();
        rootCommand.AddCommand(remove);
        log.Debug3(logChannel, "add remove command");

        var encrypt = new Encrypt(kubeopsroot, _config).EncryptHandler();
        rootCommand.AddCommand(encrypt);
        log.Debug3(logChannel, "add encrypt command");

        var check = new Check(kubeopsroot, _config).CheckHandler();
        rootCommand.AddCommand(check);
        log.Debug3(logChannel, "add check command");

        // Manage and Tools are added as objects themselves, so unlike the others they are Commands
        // directly rather than builders.
        var manage = new Manage(kubeopsroot, _config);
        rootCommand.AddCommand(manage);
        log.Debug3(logChannel, "add manage command");

        var tools = new Tools(kubeopsroot, _config);
        rootCommand.AddCommand(tools);
        log.Debug3(logChannel, "add tools command");

        // Parses args, runs the matching handler and returns its exit code; a handler's nonzero
        // return becomes the result here.
        int result = rootCommand.Invoke(args);
        // The update check runs only when enabled and the command returned 0; any exception from
        // it is logged and does not change the exit code.
        if (_config.GetCheckForUpdates() && result == 0)
        {
            try
            {
                CheckForUpdates.Check(kubeopsroot);
            }
            catch (Exception ex)
            {
                log.Error(logChannel, $"Update check failed: {ex.Message}");
            }
        }
        return result;
    }
}
