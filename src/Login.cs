/*
 * Builds the login command, which takes a username and an optional password and passes both to the
 * package library's login. When no password or an empty one is given, it is read from the console
 * one key at a time, and each accepted key is echoed as an asterisk. Any exception, including
 * rejected credentials, is logged and ends the command with 1; success gives 0.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Security.Authentication;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Login(string kubeopsroot, Config config)
{
    private Config _config { get; } = config;
    public string _kubeopsroot { get; } = kubeopsroot;
    public readonly string logChannel = "kosi";

    #region kosi login

    public Command Handler()
    {
        var Log = LoggingManager.Instance;
        Command cmd = new("login", "Login");
        cmd.Add(new Option("-u")
        {
            Name = "username",
            Argument = new Argument<string>(),
            Description = "your username for the login.",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        });
        cmd.Add(new Option("-p")
        {
            Name = "password",
            Argument = new Argument<string>(),
            Description = "your password for the login.",
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        });

        cmd.Handler = CommandHandler.Create<string, string>(
            (string username, string password) =>
            {
                try
                {
                    if (password == null || password.Length == 0)
                    {
                        Log.Info(logChannel, "Please enter password");
                        password = string.Empty;
                        ConsoleKeyInfo key;
                        // The loop runs until Enter. Backspace drops the last character and erases
                        // one asterisk only when something has been typed. Control keys, including
                        // Enter and a Backspace on empty input, are neither stored nor echoed. For
                        // example, typing a, b, Backspace, c, Enter leaves ac.
                        do
                        {
                            key = Console.ReadKey(intercept: true);

                            if (key.Key == ConsoleKey.Backspace && password.Length > 0)
                            {
                                Console.Write("\b \b");
                                password = password[0..^1];
                            }
                            else if ((!char.IsControl(key.KeyChar)))
                            {
                                Console.Write("*");
                                password += key.KeyChar;
                            }
                        } while (key.Key != ConsoleKey.Enter);
                    }

                    // The library is created on each run, after the password is known.
                    KosiLib.KosiLib kosiLib = Application.CreateKosiLib(_config);
                    kosiLib.Login(username, password);

                    return 0;
                }
                catch (InvalidCredentialException e)
                {
                    Log.Error(logChannel, e.Message);
                    return 1;
                }
                catch (Exception e)
                {
                    Log.Error(logChannel, e.Message);
                    return 1;
                }
            });

        return cmd;
    }

    #endregion
}
