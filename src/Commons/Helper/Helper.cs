using System.Diagnostics;
using KubeOps.Commons.Logging;

namespace KubeOps.Commons.Helper;

public static class Helper
{
    /// <summary>
    /// Runs commandLine with /bin/sh -c and returns its exit code, stdout and stderr. logCommand
    /// logs the line at debug1 on the "kosi" channel; without captureOutput the output goes to the
    /// console and empty strings are returned.
    /// </summary>
    public static (int, string, string) RunCommand(string commandLine, bool logCommand, bool captureOutput,
        string input = null, string workingDirectory = null, IDictionary<string, string> environment = null)
    {
        if (logCommand)
            LoggingManager.Instance.Debug1("kosi", "Run: " + commandLine);
        var info = new ProcessStartInfo("/bin/sh")
        {
            RedirectStandardOutput = captureOutput,
            RedirectStandardError = captureOutput,
            RedirectStandardInput = true,
            WorkingDirectory = workingDirectory ?? ""
        };
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add(commandLine);
        foreach (var variable in environment ?? new Dictionary<string, string>())
            info.Environment[variable.Key] = variable.Value;
        using var process = Process.Start(info);
        var stdout = captureOutput ? process.StandardOutput.ReadToEndAsync() : Task.FromResult("");
        var stderr = captureOutput ? process.StandardError.ReadToEndAsync() : Task.FromResult("");
        try
        {
            process.StandardInput.Write(input ?? "");
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // the command ended without reading its input
        }
        process.WaitForExit();
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>Quotes a word for /bin/sh.</summary>
    public static string Quote(string word) => "'" + word.Replace("'", "'\\''") + "'";
}
