/*
 * Defines the encrypt subcommand. It checks the given files, prompts once for a password and hands
 * all files to the library. Any exception becomes a logged error and exit code 1.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

/// <summary>
/// Builds the "encrypt" command, which encrypts value files with a password into FILE.enc, the
/// files that install and update take with --cf.
/// </summary>
public class Encrypt(string kubeopsroot, Config config)
{
    private Config _config { get; } = config;
    public string _kubeopsroot { get; } = kubeopsroot;
    public readonly string logChannel = "kosi";

    public Command EncryptHandler()
    {
        var Log = LoggingManager.Instance;
        var command = new Command("encrypt", "Encrypts YAML files with a password")
        {
            new Option<string[]>("-f", "YAML File")
            {
                Name = "fileNames",
                AllowMultipleArgumentsPerToken = true,
                IsRequired = true
            }
        };
        command.Handler = CommandHandler.Create((string[] fileNames) =>
        {
            try
            {
                // Every file is checked before the prompt, so a wrong file name fails without
                // asking for a password.
                foreach (var fileName in fileNames)
                {
                    if (!File.Exists(fileName))
                        throw new AppException(1000, $"{fileName} not found");
                }
                // One password is read for all files, but the library still gives each file its
                // own salt.
                Application.CreateKosiLib(_config).Encrypt(fileNames, Install.ReadPassword());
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
