/*
 * Implements the "groups" listing: the handler fetches the caller's group memberships from the
 * kosi library and renders them as a Spectre.Console table with one row per group. Within a row,
 * each role and its expiry sit on matching lines of the Role and Expiration Date cells, so they
 * read side by side. Exceptions and failed results return -1, and an empty membership list logs a
 * warning and returns 0 without drawing a table.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using Spectre.Console;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Interface.Fio;

namespace KubeOps.Kosi.Cmd;

public class ManageListGroups
{
    private Config _config { get; set; }
    public string _kubeopsroot { get; set; }

    public readonly string logChannel = "kosi";

    public ManageListGroups(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Handler()
    {
        ILogging Log = LoggingManager.Instance;

        return new Command("groups", "List all groups the user is part of")
        {
            Handler = CommandHandler.Create(() =>
            {
                Log.Debug1(logChannel, "Call manage list groups");

                ITree result;

                try
                {
                    result = Application.CreateKosiLib(_config).ManageListGroups();
                }
                catch (Exception ex)
                {
                    Log.Error(logChannel, ex.Message);
                    return -1;
                }

                if (!result.GetElement("success"))
                {
                    Log.Error(logChannel, "Failed to list groups.");
                    return -1;
                }

                var groups = result.GetSubTreeList("groups");
                if (!groups.Any())
                {
                    Log.Warning(logChannel, "You are not in any groups.");
                    return 0;
                }

                var table = CreateTable();

                foreach (var group in groups)
                {
                    RenderGroupRows(table, group.Value);
                }

                AnsiConsole.Write(table);
                return 0;
            })
        };
    }

    private Table CreateTable()
    {
        var table = new Table();
        table.AddColumn("[bold]Group[/]");
        table.AddColumn(new TableColumn("[bold]Role[/]").NoWrap());
        table.AddColumn(new TableColumn("[bold]Expiration Date[/]").NoWrap());
        table.Border(TableBorder.HeavyHead).BorderColor(Color.Silver);
        table.ShowRowSeparators();
        return table;
    }

    /// <summary>
    /// Builds one table row for a group. Roles and expiries go into parallel lists that are joined
    /// with newlines, so the n-th role line lines up with the n-th expiry line. A group with no
    /// roles gets a single "-" and "Never".
    /// </summary>
    private void RenderGroupRows(Table table, ITree groupTree)
    {
        string groupName = groupTree.GetElement("groupName")?.ToString() ?? "";

        var roles = groupTree.GetSubTreeList("roles");
        var roleRows = new List<string>();
        var expiryRows = new List<string>();

        if (roles != null && roles.Any())
        {
            foreach (var role in roles)
            {
                string roleName = role.Value.GetElement("roleName")?.ToString() ?? "";
                // Starting at -1 means a role without an expirationTime element is shown as Never
                // by FormatExpiry.
                long expiry = -1;

                var expiryValue = role.Value.GetElement("expirationTime");
                if (expiryValue != null)
                {
                    expiry = Convert.ToInt64(expiryValue);
                }

                roleRows.Add(FormatRole(roleName));
                expiryRows.Add(FormatExpiry(expiry));
            }
        }
        else
        {
            roleRows.Add("-");
            expiryRows.Add("[gray69]Never[/]");
        }

        // The group name is escaped because Spectre treats square brackets as markup; the role and
        // expiry strings are already formatted markup and are passed as they are.
        table.AddRow(
            new Markup($"[bold]{Markup.Escape(groupName)}[/]"),
            new Markup(string.Join("\n", roleRows)),
            new Markup(string.Join("\n", expiryRows))
        );
    }
    
    /// <summary>
    /// Matches the role case-insensitively to pick a color while keeping the original casing in the
    /// displayed text, so "Owner" renders green. Unknown roles are shown escaped and without color.
    /// </summary>
    private string FormatRole(string role)
    {
        return role.ToLower() switch
        {
            "owner" => $"[green]{Markup.Escape(role)}[/]",
            "member" => $"[blue]{Markup.Escape(role)}[/]",
            "view" => $"[yellow]{Markup.Escape(role)}[/]",
            "read" => $"[orange1]{Markup.Escape(role)}[/]",
            "write" => $"[violet]{Markup.Escape(role)}[/]",
            _ => Markup.Escape(role)
        };
    }

    private string FormatExpiry(long expiry)
    {
        if (expiry <= 0)
            return "[gray69]Never[/]";

        // The value is read as seconds since the Unix epoch in UTC; for example, 86400 gives
        // 02.01.1970, which lies in the past and is therefore shown in red.
        var date = DateTimeOffset.FromUnixTimeSeconds(expiry);
        return date < DateTimeOffset.Now
            ? $"[red]{date:dd.MM.yyyy}[/]"
            : date.ToString("dd.MM.yyyy");
    }
}
