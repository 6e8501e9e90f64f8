// Stand-in for the hub server (see HubServer.cs): starts it with the users given on the command line.
// Usage: dotnet run --project stubs/Hub -- --user NAME:PASSWORD [--user ...] [--port 8080] [--kosi-version V]
using KosiHub;

var users = new Dictionary<string, string>();
var port = 8080;
var kosiVersion = "0.0.0";
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--user":
            var pair = args[i + 1].Split(':', 2);
            users[pair[0]] = pair[1];
            break;
        case "--port":
            port = int.Parse(args[i + 1]);
            break;
        case "--kosi-version":
            kosiVersion = args[i + 1];
            break;
    }
}
using var hub = new HubServer(port, users, kosiVersion);
hub.Start();
Console.WriteLine($"hub stand-in listening on http://127.0.0.1:{port}/ with users {string.Join(", ", users.Keys)}");
Thread.Sleep(Timeout.Infinite);
