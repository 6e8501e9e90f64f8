/*
 * Builds the "users" subcommand, which asks the library created from the stored config for the
 * members of a group, optionally on a named hub, and prints them as a console table. Handler wires
 * the two options to HandleListUsers by name. HandleListUsers returns -1 when the library throws
 * or reports failure. It returns 0 for a successful listing, even when the group is empty. Users
 * whose expiration time lies in the past are shown in red.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using Spectre.Console;

namespace KubeOps.Kosi.Cmd;

public class ManageListUsers
{
    public readonly string logChannel = "kosi";

    private Config _config { get; set; }

    public string _kubeopsroot { get; set; }

    public ManageListUsers(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Handler()
    {
        var command = new Command("users", "List users from a group");

        // --groupname is required, so the parser rejects a call without it before HandleListUsers
        // runs; --hub below is optional and binds as null when omitted.
        var optionGroup = new Option<string>("--groupname", "groupname")
        {
            Name = "groupname",
            Argument = new Argument<string>(),
            AllowMultipleArgumentsPerToken = false,
            IsRequired = true
        };
        command.Add(optionGroup);

        var optionHub = new Option<string>("--hub", "hubname")
        {
            Name = "hub",
            Argument = new Argument<string>(),
            AllowMultipleArgumentsPerToken = false,
            IsRequired = false
        };
        command.Add(optionHub);

        // CommandHandler.Create binds options to parameters by name, so the Name values
        // "groupname" and "hub" must stay equal to HandleListUsers' parameter names.
        command.Handler = CommandHandler.Create<string, string>(HandleListUsers);

        return command;
    }

    private int HandleListUsers(string groupname, string hub)
    {
        var Log = LoggingManager.Instance;
        Log.Debug1(logChannel, "Called users from group " + groupname, false);

        ITree result;

        try
        {
            // A new library instance is created for each invocation from _config; any exception it
            // throws is logged by its message only and turned into -1.
            result = Application.CreateKosiLib(_config).ManageListUsers(groupname, hub);
        }
        catch (Exception e)
        {
            Log.Error(logChannel, e.Message, false);
            return -1;
        }

        // A false success flag is not an exception, so it falls through to the error log at the
        // end of the method.
        if (result.GetElement("success"))
        {
            Log.Info(logChannel, "Got users from group " + groupname, false);
            var users = result.GetSubTreeList("users");

            // An empty list prints a plain message instead of an empty table, and the command
            // still returns 0.
            if (users.Any())
            {
                Table table = new Table();
                table.Border(TableBorder.HeavyHead);
                table.BorderColor(Color.Silver);
                table.ShowRowSeparators();
                // Headers use Spectre markup for bold, while cell values below are escaped so
                // brackets inside names or roles are not read as markup.
                table.AddColumn("[bold]User[/]");
                table.AddColumn("[bold]Role[/]");
                table.AddColumn("[bold]Expiration Date[/]");

                // Get current date as Unix timestamp
                var currentUnixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                foreach (var user in users)
                {
                    // Extract user details
                    string user_name = user.Value.GetElement("userName");
                    string user_role = user.Value.GetElement("permission");
                    // expirationTime is treated as seconds since the Unix epoch, with zero or a
                    // negative value meaning no expiry.
                    long expiration_date = user.Value.GetElement("expirationTime");

                    // Check if expiration is  set and date is before the current date or between 0 and currentUnixTime
                    bool isExpired = (expiration_date > 0 && expiration_date < currentUnixTime);

                    string formattedDate;
                    // A value of 0 or -1 shows "never" and is never red, since isExpired needs a
                    // positive value; FromUnixTimeSeconds yields a zero offset, so dates print in
                    // UTC.
                    if (expiration_date <= 0)
                    {
                        formattedDate = "never";
                    }
                    else
                    {
                        formattedDate = DateTimeOffset.FromUnixTimeSeconds(expiration_date).ToString("dd.MM.yyyy");
                    }

                    // Apply color formatting if the expiration date is in the past
                    string colored_user_name = isExpired ? "[red]" + Markup.Escape(user_name) + "[/]" : Markup.Escape(user_name);
                    string colored_user_role = isExpired ? "[red]" + Markup.Escape(user_role) + "[/]" : Markup.Escape(user_role);
                    string colored_expiration_date = isExpired ? "[red]" + Markup.Escape(formattedDate) + "[/]" : Markup.Escape(formattedDate);

                    // Add row to the table
                    table.AddRow(colored_user_name, colored_user_role, colored_expiration_date);
                }

                AnsiConsole.Write(table);
            }
            else
            {
                Console.WriteLine("No users in group " + groupname);
            }

            return 0;
        }

        Log.Error(logChannel, "Failed listing users from group " + groupname, false);
        return -1;
    }
}
