/*
 * Builds the lint command, which checks the package description in the current working directory
 * and sets the exit code. If package.kosi exists there, it is read whole and checked by the
 * grammar's syntax check. Otherwise package.yaml in the same directory goes to the library's lint,
 * and each entry of the lint result is read as a message string. The command ends with 0 when the
 * checks pass, and with -1 on the first failing entry, on a syntax error or on any exception.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Lint(Config config, string kubeopsroot)
{
    private Config _config { get; set; } = config;
    private string _kubeopsroot { get; set; } = kubeopsroot;
    public readonly string logChannel = "kosi";

    public Command LintHandler()
    {
        var Log = LoggingManager.Instance;
        // The library is made once, when the command is built, and the handler closure reuses that
        // same instance on each run.
        var kosiLib = Application.CreateKosiLib(_config);

        var cmd = new Command("lint", "lint your files for your .kosi package");

        cmd.Handler = CommandHandler.Create(() =>
        {
            try
            {
                var kosiPath = Directory.GetCurrentDirectory();
                kosiPath += "/package.kosi";
                if (!File.Exists(kosiPath))
                {
                    Log.Info(logChannel, "package.kosi not found or exists. Trying package.yaml instead.");
                    kosiPath = Directory.GetCurrentDirectory();
                    kosiPath += "/package.yaml";

                    // Every entry of the result must hold exactly the text successful; the first
                    // entry with other text is logged as an error and stops the loop with -1. A
                    // null result skips the loop, and the run ends with 0.
                    var lintyaml = kosiLib.Lint(kosiPath);
                    try
                    {
                        if (lintyaml != null)
                        {
                            foreach (var key in lintyaml.GetAllKeys())
                            {
                                string r = (string)lintyaml.GetElement(key);
                                if (r == "successful") Log.Info(logChannel, r);
                                else
                                {
                                    Log.Error(logChannel, r);
                                    return -1;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Reached when reading the result fails, for example when an entry can't
                        // be cast to a string; exceptions thrown by the lint call itself go to the
                        // outer catch instead.
                        Log.Error(logChannel, "Unable to read lint result");
                        return -1;
                    }
                }
                else if (File.Exists(kosiPath))
                {
                    var fileContent = File.ReadAllText(kosiPath);
                    var g = new KosiGrammar();

                    if (g.CheckSyntax(fileContent, out var errors))
                    {
                        Log.Info(logChannel, "Kosi syntax validation was successful.");
                    }
                    else
                    {
                        Log.Error(logChannel, "kosi syntax error");
                        foreach (var error in errors)
                        {
                            Log.Error(logChannel, error);
                        }

                        return -1;
                    }
                }
                else
                {
                    Log.Error(logChannel, "package.kosi or package.yaml not found.");

                    return -1;
                }
            }
            catch (Exception ex)
            {
                Log.Error(logChannel, $"Lint of package.kosi or package.yaml failed: {ex.Message}");
                return -1;
            }

            return 0;
        });
        return cmd;
    }
}
