/*
 * Holds kosi's settings in private fields with plain getters and setters, and can write a default
 * config.yaml. CreateDefaultConfig first fills every field through the setters, deriving the
 * plugin and workspace folders from the kosi folder given to the constructor. It then builds a
 * Tree from some of those fields and serializes it to the file. The per-channel logging map and
 * the workspace path are kept on this object and are not written to the YAML.
 */
using Tree = KubeOps.Commons.Fio.Tree;

namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// The settings of config.yaml in the kosi folder.
/// </summary>
public class Config(string kosiFolder)
{
    private string _apiversion;
    private string _hub;
    private string _pluginPath;
    private string _workspacePath;
    private bool _housekeeping;
    private string _loggingLevel;
    private IDictionary<string, int> _logging = new Dictionary<string, int>();
    private bool _isProxy;
    private bool _checkForUpdates;

    public void SetConfigApiversion(string apiversion) => _apiversion = apiversion;
    public string GetConfigApiversion() => _apiversion;
    public void SetHub(string hub) => _hub = hub;
    /// <summary>
    /// A new Uri is built on every call, so a hub that is null or not an absolute URI throws here
    /// rather than in SetHub.
    /// </summary>
    public Uri GetHub() => new Uri(_hub);
    public void SetPluginPath(string pluginPath) => _pluginPath = pluginPath;
    public string GetPluginPath() => _pluginPath;
    public DirectoryInfo GetPlugins() => new DirectoryInfo(_pluginPath);
    public void SetWorkspacePath(string workspacePath) => _workspacePath = workspacePath;
    public DirectoryInfo GetWorkspace() => new DirectoryInfo(_workspacePath);
    public void SetHousekeeping(bool housekeeping) => _housekeeping = housekeeping;
    public bool GetHousekeeping() => _housekeeping;
    public void SetLoggingLevel(string loggingLevel) => _loggingLevel = loggingLevel;
    public void SetLogging(IDictionary<string, int> logging) => _logging = logging;
    public IDictionary<string, int> GetLogging() => _logging;
    public void SetIsProxy(bool isProxy) => _isProxy = isProxy;
    public bool GetIsProxy() => _isProxy;
    public void SetCheckForUpdates(bool checkForUpdates) => _checkForUpdates = checkForUpdates;
    public bool GetCheckForUpdates() => _checkForUpdates;

    /// <summary>
    /// Fills every setting with its default and writes them to file.
    /// </summary>
    public void CreateDefaultConfig(string file)
    {
        SetConfigApiversion("mivavia/sina/config/v3");
        SetHub("http://localhost:8080/");
        SetPluginPath(Path.Combine(kosiFolder, "plugins"));
        SetWorkspacePath(Path.Combine(kosiFolder, "tmp"));
        SetHousekeeping(true);
        SetLoggingLevel("info");
        // The value 4 equals LoggingLevel.Info, so the kosi channel logs at Info.
        SetLogging(new Dictionary<string, int> { { "kosi", 4 } });
        SetIsProxy(false);
        SetCheckForUpdates(false);
        // Keys with dots nest under one spec mapping. The booleans are written as YAML booleans,
        // and strings that would read as another type get quoted.
        var tree = new Tree()
            .SetElement("apiversion", _apiversion)
            .SetElement("spec.hub", _hub)
            .SetElement("spec.plugins", _pluginPath)
            .SetElement("spec.housekeeping", _housekeeping)
            .SetElement("spec.logging", _loggingLevel)
            .SetElement("spec.proxy", _isProxy)
            .SetElement("spec.checkforupdates", _checkForUpdates);
        File.WriteAllText(file, tree.ToYaml());
    }
}
