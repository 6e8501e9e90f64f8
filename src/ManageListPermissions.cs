/*
 * Implements the "permissions" listing for an optional hub: the handler fetches permission entries
 * from the kosi library and prints them to the console as a plain-text, pipe-separated table. It
 * makes two passes over the entries, first to size the columns and then to print them, so both
 * loops must read the same fields. Exceptions and unsuccessful results return -1, and a successful
 * empty list prints a notice and returns 0.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using KubeOps.Commons.Interface.Fio;

namespace KubeOps.Kosi.Cmd;

public class ManageListPermissions
{
    private Config _config { get; set; }
    public string _kubeopsroot { get; set; }

    public readonly string logChannel = "kosi";

    public ManageListPermissions(string kubeopsroot, Config config)
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
    }

    public Command Handler()
    {
        ILogging Log = LoggingManager.Instance;

        var command = new Command("permissions", "List permissions on hub")
        {
            new Option<string>("--hub", "hub")
            {
                IsRequired = false
            }
        };
        // The lambda parameter name hub is what binds it to the --hub option; when the option is
        // omitted it arrives as null and appears as empty text in the concatenated messages.
        command.Handler = CommandHandler.Create<string>((hub) =>
            {
                Log.Debug1(logChannel, "Call manage list permissions hub " + hub);

                ITree result = new KubeOps.Commons.Fio.Tree();

                try
                {
                    result = Application.CreateKosiLib(_config).ManageListPermissions(hub);
                }
                catch (Exception ex)
                {
                    Log.Error(logChannel, ex.Message);
                    return -1;
                }

                if (result.GetElement("success"))
                {
                    Log.Info(logChannel, "success get permissions for hub " + hub);

                    var permList = result.GetSubTreeList("permissions");

                    if (permList.Any())
                    {
                        // calculate padding: each column is at least as wide as its header word
                        var permHeaderPad = new int[] { 6, 6, 6, 10 };
                        // Only the entity and object columns grow to fit their longest value;
                        // action keeps width 6 and expiry keeps width 10, the length of a
                        // dd.MM.yyyy date. For example, entities "team" and "developers" widen
                        // column 0 from 6 to 10.
                        foreach (var permission in permList)
                        {
                            String ent = (String)permission.Value.GetElement("permissionEnt");
                            if (ent.Length > permHeaderPad[0])
                            {
                                permHeaderPad[0] = ent.Length;
                            }
                            String obj = (String)permission.Value.GetElement("permissionObject");
                            if (obj.Length > permHeaderPad[2])
                            {
                                permHeaderPad[2] = obj.Length;
                            }
                        }
                        // build header
                        var permHeaderArr = new string[]
                        { "entity".PadRight(permHeaderPad[0], ' '), "action".PadRight(permHeaderPad[1], ' '), "object".PadRight(permHeaderPad[2], ' '), "expiry".PadRight(permHeaderPad[3], ' ') };
                        // Dashes fill each column's width and are joined with "-|-", which is as
                        // long as the " | " header separator, so the divider lines up with the
                        // header; a width of 10 yields ten dashes.
                        var permHeaderDividerArr = new string[]
                        { "-".PadRight(permHeaderPad[0], '-'), "-".PadRight(permHeaderPad[1], '-'), "-".PadRight(permHeaderPad[2], '-'), "-".PadRight(permHeaderPad[3], '-') };
                        // print header
                        System.Console.WriteLine(
                            string.Join(" | ", permHeaderArr)
                            );
                        System.Console.WriteLine(
                            string.Join("-|-", permHeaderDividerArr)
                            );
                        // print permissions
                        foreach (var permission in permList)
                        {
                            String ent = (String)permission.Value.GetElement("permissionEnt");
                            String action = (String)permission.Value.GetElement("permissionAction");
                            String obj = (String)permission.Value.GetElement("permissionObject");
                            // permissionTimestamp holds Unix seconds and is converted in UTC
                            // before it is formatted as dd.MM.yyyy.
                            DateTimeOffset expiryDate = DateTimeOffset.FromUnixTimeSeconds((long)permission.Value.GetElement("permissionTimestamp"));
                            // Expiry is the last column, so it is not padded.
                            System.Console.WriteLine(
                                ent.PadRight(permHeaderPad[0], ' ') + " | " +
                                action.PadRight(permHeaderPad[1], ' ') + " | " +
                                obj.PadRight(permHeaderPad[2], ' ') + " | " +
                                expiryDate.ToString("dd.MM.yyyy")
                            );

                        }

                    }
                    else
                    {
                        // This path still returns 0, since an empty list is a successful result.
                        System.Console.WriteLine("No permissions on hub " + hub);
                    }

                    return 0;
                }

                Log.Error(logChannel, "failed manage list permissions hub " + hub);
                return -1;
            });
        return command;
    }
}
