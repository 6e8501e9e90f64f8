/*
 * Exposes the external yq tool as the "yq" subcommand and passes all following tokens through as
 * one command line. The handler joins the tokens, and RunProcessString runs "yq" with them and
 * returns either standard output or an error string, which is printed. The handler returns 0
 * whatever yq reports.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Commons.Helper;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class ToolsYQ
{
    private KosiLib.Config _config { get; set; }

    public string _kubeopsroot { get; set; }
    public readonly string logChannel = "kosi";
    public ToolsYQ(string kubeopsroot, KosiLib.Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }
    public System.CommandLine.Command Handler()
    {
        _ = LoggingManager.Instance;
        // TreatUnmatchedTokensAsErrors is false, so tokens the parser cannot match do not fail
        // parsing before yq receives them.
        var yqcommand = new System.CommandLine.Command("yq", "KOSI tool yq")
        {
            TreatUnmatchedTokensAsErrors = false
        };
        Argument<string[]> query =
            new Argument<string[]>("query", "parameter for yq")
            {
                Arity = ArgumentArity.ZeroOrMore
            };
        yqcommand.AddArgument(query);

        yqcommand.Handler = System.CommandLine.Invocation.CommandHandler.Create((string[] query) =>
        {
            if (query == null || query.Length == 0)
                if (query == null)
                    query = Array.Empty<string>();
                else query = Array.Empty<string>();

            // A token containing a space is wrapped in double quotes with its inner quotes
            // backslash-escaped, so .a | .b becomes ".a | .b". Tokens without spaces pass
            // unchanged, including any quotes they contain.
            string args = string.Join(" ", query.Select(arg =>
                    (arg.Contains(" ") == true) ? "\"" + arg.Replace("\"", "\\\"") + "\"" : arg));
            Console.WriteLine(RunProcessString("yq", args, true));
            return 0;
        });
        return yqcommand;
    }

    public string RunProcessString(string fileNameArg, string arguments, bool showOutput)
    {
        string fileNameToRun = fileNameArg;
        if (arguments != null) fileNameToRun += " " + arguments;
        var helperOutput = Helper.RunCommand(fileNameToRun, false, true);
        var exitCode = helperOutput.Item1;
        var stdOutLines = helperOutput.Item2;
        var stdErr = helperOutput.Item3;

        // On a non-zero exit the caller gets "Error (code): stderr" as ordinary text, not an
        // exception.
        if (exitCode != 0)
        {
            return $"Error ({exitCode}): {stdErr}";
        };
        return stdOutLines;
    }
}
