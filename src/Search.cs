/*
 * Builds the "search" command, which lists the packages on a given hub after checking a
 * user-supplied filter. The handler takes the optional --ps value (bound as "filter") and the
 * required --hub value. It turns a missing filter into an empty string and rejects anything other
 * than ASCII letters, digits and spaces. It then hands both values to a KosiLib instance created
 * from the stored config. Failures are logged on the "kosi" channel and are not rethrown.
 */
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using System.CommandLine;
using System.CommandLine.Builder;
using System.Text.RegularExpressions;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Search
{
    KosiLib.Config _config { get; set; }
    public string _kubeopsroot { get; set; }
    public readonly string logChannel = "kosi";
    public Search(string kubeopsroot, KosiLib.Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }
    public System.CommandLine.Command SearchHandler()
    {
        ILogging Log = LoggingManager.Instance;

        var searchcommand = new System.CommandLine.Command("search", "Shows you all the available packages on the softwarehub")
        {
            new Option<string>(
                "--ps", "filter for packages")
            {Name = "filter", AllowMultipleArgumentsPerToken = false, IsRequired = false},

            new Option<string>(
                "--hub", "shows all available packages on the specific repository")
            {Name = "hub", IsRequired = true}
        };

        // The lambda parameters "filter" and "hub" must match the option Names, because
        // CommandHandler.Create binds values by name.
        searchcommand.Handler = System.CommandLine.Invocation.CommandHandler.Create((string filter, string hub) =>
        {
            // https://regex101.com/r/30Tb4P/2
            var matchSpecialcharactersRegex = new Regex(@"^[a-zA-Z0-9 ]*$");

            try
            {
                if (filter == null)
                    filter = string.Empty;

                // The pattern ends in *, so the empty string matches and an absent filter searches
                // without filtering. "nginx 1" passes, while "nginx-1" is refused and no search
                // runs.
                if (!matchSpecialcharactersRegex.IsMatch(filter))
                {
                    Log.Error(logChannel, "search filter contains invalid special characters.", false);
                    return;
                }
                Application.CreateKosiLib(_config).Search(filter, hub);
            }
            catch (Exception ex)
            {
                Log.Error(logChannel, ex.Message, false);
            }
        });
        return searchcommand;
    }
}
