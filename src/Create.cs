/*
 * Defines the create subcommand, whose handler builds a library instance from the shared Config
 * and asks it to generate a package.yaml and template.yaml in the current directory, returning 0
 * on success and 1 after logging any exception.
 */
using KubeOps.Commons.Interface.Logging;
using KubeOps.Commons.Logging;
using KubeOps.Kosi.KosiLib;
using System.CommandLine.Invocation;

namespace KubeOps.Kosi.Cmd
{
    public class Create
    {
        private Config _config { get; set; }
        public string _kubeopsroot { get; set; }
        public readonly string logChannel = "kosi";

        public Create(string kubeopsroot, Config config)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }
        public System.CommandLine.Command CreateHandler()
        {
            var Log = LoggingManager.Instance;
            var create = new System.CommandLine.Command("create", "Creates a package.yaml and a template.yaml for you to manipulate")
            {
                Handler = CommandHandler.Create(
                    () =>
                    {
                        try
                        {
                            // The library is created only when the command runs, so it uses the
                            // Config as it is at invocation.
                            var _kosiLib = Cmd.Application.CreateKosiLib(_config);
                            _kosiLib.Create(Directory.GetCurrentDirectory());
                            return 0;
                        }
                        catch (Exception ex)
                        {
                            Log.Error(logChannel, ex.Message);
                            return 1;
                        }
                    }
                )
            };
            return create;
        }
    }
}
