/*
 * Defines the check subcommand, which verifies a local package file against an expected hash. The
 * handler streams the file given with -p through SHA-256 and compares the result with the hash
 * argument, returning 0 on a match and -1 on a mismatch or any error.
 */
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Security.Cryptography;

namespace KubeOps.Kosi.Cmd;

public class Check
{
    private Config _config { get; set; }
    private string _kubeopsroot { get; set; }
    public readonly string logChannel = "kosi";

    public Check(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command CheckHandler()
    {
        var Log = LoggingManager.Instance;
        var _kosiLib = Cmd.Application.CreateKosiLib(_config);

        Command check = new Command("check", "check your local package hash");

        // Required, so parsing fails before the handler runs when -p is not given.
        var local = new Option<string>("-p", "local package")
        {
            Name = "localPackage",
            Description = "local .tgz file",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        };
        check.Add(local);

        var hash = new Argument<string>("hash")
        {
            Name = "hash",
            Description = "package hash",
            Arity = new ArgumentArity(0, 1)
        };
        check.Add(hash);

        check.Handler = CommandHandler.Create(
            (string localPackage, string hash) =>
            {
                try
                {
                    string hashlocal = string.Empty;
                    using (SHA256 mySHA256 = SHA256.Create())
                    {
                        using (FileStream fileStream = File.OpenRead(localPackage))
                        {
                            // BitConverter gives uppercase pairs joined by dashes, for example
                            // AB-0C, which becomes ab0c. The comparison below is exact, so the
                            // supplied hash must be 64 lowercase hex characters to match.
                            hashlocal = BitConverter.ToString(mySHA256.ComputeHash(fileStream)).Replace("-", "").ToLower();
                        }
                    }
                    if (hashlocal != hash)
                    {
                        Log.Error(logChannel, "Checksum error, local package hash: " + hashlocal);
                        // A mismatch logs the locally computed hash so it can be compared by eye
                        // with the expected one.
                        return -1;
                    }
                    Log.Info(logChannel, "Hash checked succesfully. Is equal");
                }
                catch (Exception ex)
                {
                    // File-access failures, such as a missing or unreadable package, end here with
                    // -1, the same code as a mismatch.
                    Log.Error(logChannel, "Check of hash failed: " + ex.Message);
                    return -1;
                }
                return 0;
            }
        );
        return check;
    }
}
