/*
 * Builds the logout command. When the command runs, it creates the package library, calls its
 * logout and logs the text stored under the logout key of the result.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Logout(string kubeopsroot, Config config)
{
    private Config _config { get; } = config;
    public string _kubeopsroot { get; } = kubeopsroot;
    public readonly string logChannel = "kosi";

    public Command LogoutHandler()
    {
        var command = new Command("logout", "Logout")
        {
            Handler = CommandHandler.Create(() =>
            {
                var Log = LoggingManager.Instance;

                // Failures are logged and end the command with 1.
                try
                {
                    var kosiLib = Application.CreateKosiLib(_config);
                    var logoutResult = kosiLib.Logout();
                    // The element is cast to string, so a non-string value throws and is reported
                    // by the catch below like any other failure.
                    Log.Info(logChannel, (string)logoutResult.GetElement("logout"));
                    return 0;
                }
                catch (Exception error)
                {
                    Log.Error(logChannel, error.Message);
                    return 1;
                }
            })
        };

        return command;
    }
}
