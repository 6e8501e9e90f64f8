/*
 * Groups the yq, docs and sbom subcommands under one "tools" command. Each subcommand class gets
 * the same root path and config, and the command its handler-building method returns is attached
 * here.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;

namespace KubeOps.Kosi.Cmd;

public class Tools : System.CommandLine.Command
{

    private KosiLib.Config _config { get; set; }

    public string _kubeopsroot { get; set; }
    public readonly string logChannel = "kosi";
    public Tools(string kubeopsroot, KosiLib.Config config) : base("tools", "KOSI TOOLS")
    {
        _config = config;
        _kubeopsroot = kubeopsroot;
        AddCommand(new ToolsYQ(kubeopsroot, config).Handler());
        AddCommand(new ToolsDocs(kubeopsroot, config).Handler());
        AddCommand(new ToolsSbom(kubeopsroot, config).Handler());
    }

}
