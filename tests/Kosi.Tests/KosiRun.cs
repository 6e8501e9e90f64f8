using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using KosiHub;

namespace Kosi.Tests;

/// <summary>
/// One user's machine: a KUBEOPSROOT and a working folder in a temporary folder, a config.yaml
/// pointing at the given hub and at stubs/plugins, and the built kosi run as a child process.
/// </summary>
public sealed class KosiRun : IDisposable
{
    public static readonly string Repo = FindRepo();
    public static readonly string Plugins = Path.Combine(Repo, "stubs", "plugins");
    private readonly string _top = Directory.CreateTempSubdirectory("kosi-test-").FullName;
    public string Root => Path.Combine(_top, "root");
    public string Work => Path.Combine(_top, "work");
    public string Hub { get; }
    public string Home { get; set; }

    public KosiRun(string hub = "http://127.0.0.1:9/", string logging = "info", bool checkForUpdates = false, bool writeConfig = true)
    {
        Hub = hub;
        Directory.CreateDirectory(Path.Combine(Root, "kosi"));
        Directory.CreateDirectory(Path.Combine(_top, "tmp"));
        Directory.CreateDirectory(Work);
        if (writeConfig)
            File.WriteAllText(Path.Combine(Root, "kosi", "config.yaml"),
                $"apiversion: mivavia/sina/config/v3\nspec:\n  hub: {hub}\n  plugins: {Plugins}\n  housekeeping: true\n" +
                $"  logging: {logging}\n  proxy: false\n  checkforupdates: {checkForUpdates.ToString().ToLower()}\n");
    }

    public string this[string file] => Path.Combine(Work, file);

    public void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this[file]));
        File.WriteAllText(this[file], text);
    }

    /// <summary>Runs kosi with args in the working folder; returns its exit code and its output.</summary>
    public (int Code, string Out) Run(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Work, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(typeof(KubeOps.Kosi.Cmd.Application).Assembly.Location);
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        info.Environment["KUBEOPSROOT"] = Root;
        info.Environment["TMPDIR"] = Path.Combine(_top, "tmp");
        info.Environment["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        info.Environment["COLUMNS"] = "200";
        if (Home != null)
            info.Environment["HOME"] = Home;
        using var process = Process.Start(info);
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout + stderr.Result);
    }

    /// <summary>The library as the commands make it, for the jobs that read a password from the console.</summary>
    public KubeOps.Kosi.KosiLib.KosiLib Lib()
    {
        var lib = new KubeOps.Kosi.KosiLib.KosiLib();
        lib.SetConfig(Root, Hub, true, new Dictionary<string, int> { { "kosi", 4 } }, Plugins, false, false);
        return lib;
    }

    /// <summary>Writes package.yaml with the given installation tasks (and more YAML) and builds it.</summary>
    public void BuildPackage(string name, string version, string tasks, string more = "")
    {
        Write("package.yaml", $"apiversion: v1\nname: {name}\nversion: {version}\ndescription: {name} package\n" +
            $"installation:\n  tasks:\n{tasks}{more}");
        var (code, output) = Run("build");
        Assert.True(code == 0, output);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts the hub stand-in with users alice (pw-a) and bob (pw-b); returns its URL.</summary>
    public static string StartHub(out HubServer hub, string kosiVersion = "0.0.1")
    {
        var port = FreePort();
        hub = new HubServer(port, new Dictionary<string, string> { ["alice"] = "pw-a", ["bob"] = "pw-b" }, kosiVersion);
        hub.Start();
        return $"http://localhost:{port}/";
    }

    private static string FindRepo()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "plugins")))
            folder = folder.Parent;
        return folder.FullName;
    }

    public void Dispose() => Directory.Delete(_top, true);
}
