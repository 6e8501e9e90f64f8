/*
 * Runs the hub's manage commands end to end through the command-line runner. The constructor
 * starts a hub, logs in two users and has alice push web 1.0.0 to hub alice, so each test starts
 * with that package and no grants. Tests grant, list and remove permissions and group memberships,
 * then check the effect through BobPulls, which succeeds only while bob may read hub alice.
 * Refused arguments end with code 255 and failed operations with code 1, as asserted.
 */
using System.Text.RegularExpressions;
using KosiHub;

namespace Kosi.Tests;

/// <summary>The manage commands against the hub stand-in, alice owning hub alice.</summary>
public sealed class ManageTests : IDisposable
{
    private readonly HubServer _server;
    private readonly KosiRun _alice;
    private readonly KosiRun _bob;

    /// <summary>
    /// Login must come before push, and the package must be built before it is pushed.
    /// </summary>
    public ManageTests()
    {
        var url = KosiRun.StartHub(out _server);
        _alice = new KosiRun(url, logging: "debug1");
        _bob = new KosiRun(url);
        Assert.Equal(0, _alice.Run("login", "-u", "alice", "-p", "pw-a").Code);
        Assert.Equal(0, _bob.Run("login", "-u", "bob", "-p", "pw-b").Code);
        _alice.BuildPackage("web", "1.0.0", "    - cmd:\n        command: true\n");
        Assert.Equal(0, _alice.Run("push", "--hub", "alice").Code);
    }

    public void Dispose()
    {
        _server.Dispose();
        _alice.Dispose();
        _bob.Dispose();
    }

    /// <summary>
    /// Succeeds only if bob currently has read access to web 1.0.0 on hub alice.
    /// </summary>
    private bool BobPulls() => _bob.Run("pull", "--hub", "alice", "web:1.0.0", "-o", "p.tgz").Code == 0;

    [Theory]
    [InlineData("10d", 864000)]
    [InlineData("1y", 31536000)]
    [InlineData("86400s", 86400)]
    [InlineData("", 0)]
    public void AddUserTurnsTheDurationIntoAnExpiry(string duration, long seconds)
    {
        var args = new List<string> { "manage", "add", "user", "-u", "bob", "-a", "read", "--hub", "alice" };
        // An empty duration means no -d flag is passed at all.
        if (duration != "")
            args.AddRange(new[] { "-d", duration });
        // Taken before the run, so expiry minus now is at least the requested seconds. The
        // 60-second upper bound absorbs the run time. For example, "10d" must give an expiry
        // between now+864000 and now+864060.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var (code, output) = _alice.Run(args.ToArray());
        Assert.Equal(0, code);
        // Reads the expiry from the success line that the add command prints.
        var expiry = long.Parse(Regex.Match(output, @"success manage add user .* expiry (\d+)").Groups[1].Value);
        // Without a duration the expiry is the fixed value 99999999999.
        if (duration == "")
            Assert.Equal(99999999999, expiry);
        else
            Assert.InRange(expiry - now, seconds, seconds + 60);
    }

    [Theory]
    [InlineData("user", "-u", "bob", "-a", "read")]
    [InlineData("group", "-g", "devs", "-a", "read")]
    [InlineData("user-to-group", "-u", "bob", "-g", "devs")]
    public void AddRefusesADurationWithoutACountOrAKnownUnit(params string[] grant)
    {
        // Creates the group first, so that the group and user-to-group grants name a group that
        // exists.
        Assert.Equal(0, _alice.Run("manage", "create", "group", "-g", "devs", "--hub", "alice").Code);
        // The three cases are an unknown unit letter, bare digits whose last digit is read as the
        // unit, and a unit with no count.
        foreach (var (duration, message) in new[] { ("5x", "Invalid unit x"), ("10", "Invalid unit 0"), ("d", "Invalid count") })
        {
            var (code, output) = _alice.Run(new[] { "manage", "add" }.Concat(grant).Concat(new[] { "-d", duration, "--hub", "alice" }).ToArray());
            Assert.Equal(255, code);
            Assert.Contains(message, output);
        }
    }

    [Fact]
    public void AddRefusesAnInvalidActionAndANonOwner()
    {
        // "admin" is not an accepted action, so the command is refused with 255.
        var (code, output) = _alice.Run("manage", "add", "user", "-u", "bob", "-a", "admin");
        Assert.Equal(255, code);
        Assert.Contains("Invalid action admin", output);
        (code, output) = _bob.Run("manage", "add", "user", "-u", "bob", "-a", "owner", "--hub", "alice");
        Assert.Equal(255, code);
        Assert.Contains("User bob has no owner permission on hub alice.", output);
        Assert.Contains("failed manage add user bob", output);
        // Neither refused command left a grant behind.
        Assert.Contains("No permissions on hub alice", _alice.Run("manage", "list", "permissions", "--hub", "alice").Out);
    }

    [Fact]
    public void GrantsTakeEffectAndAreRemoved()
    {
        Assert.False(BobPulls());
        Assert.Equal(0, _alice.Run("manage", "add", "user", "-u", "bob", "-a", "read", "--hub", "alice").Code);
        Assert.True(BobPulls());
        _bob.BuildPackage("web", "2.0.0", "    - cmd:\n        command: true\n");
        // A read grant does not allow bob to push, so the push fails with 1.
        Assert.Equal(1, _bob.Run("push", "--hub", "alice").Code);
        var list = _alice.Run("manage", "list", "permissions").Out;
        // The row lists the grantee, action, hub and the expiry date of a grant made without a
        // duration.
        Assert.Matches(@"user:bob +\| read +\| alice +\| 16\.11\.5138", list);

        // Naming both a user and a group is rejected.
        var (code, output) = _alice.Run("manage", "remove", "permission", "-u", "bob", "-g", "devs", "-a", "read");
        Assert.Equal(1, code);
        Assert.Contains("Either remove a permission from a user or a group", output);
        Assert.Equal(0, _alice.Run("manage", "remove", "permission", "-u", "bob", "-a", "read", "--hub", "alice").Code);
        Assert.False(BobPulls());
        // Removing the same permission again reports it as missing.
        Assert.Contains("No such permission on hub alice.", _alice.Run("manage", "remove", "permission", "-u", "bob", "-a", "read").Out);

        // The result is not checked. Removing the user afterwards drops this view grant, so the
        // list becomes empty.
        _alice.Run("manage", "add", "user", "-u", "bob", "-a", "view");
        Assert.Equal(0, _alice.Run("manage", "remove", "user", "-u", "bob").Code);
        Assert.Contains("No permissions on hub", _alice.Run("manage", "list", "permissions").Out);
        (code, output) = _alice.Run("manage", "remove", "user", "-u", "bob");
        Assert.Equal(1, code);
        Assert.Contains("No such permission on hub alice.", output);
    }

    [Fact]
    public void GroupsGrantTheirMembers()
    {
        Assert.Contains("You are not in any groups.", _bob.Run("manage", "list", "groups").Out);
        Assert.Equal(0, _alice.Run("manage", "create", "group", "-g", "devs", "--hub", "alice").Code);
        Assert.Equal(0, _alice.Run("manage", "add", "group", "-g", "devs", "-a", "read", "--hub", "alice").Code);
        Assert.False(BobPulls());
        // Membership in devs gives bob the group's read grant, expiring in 10 days.
        Assert.Equal(0, _alice.Run("manage", "add", "user-to-group", "-u", "bob", "-g", "devs", "-d", "10d", "--hub", "alice").Code);
        Assert.True(BobPulls());

        var users = _alice.Run("manage", "list", "users", "--groupname", "devs").Out;
        Assert.Contains(DateTimeOffset.UtcNow.AddDays(10).ToString("dd.MM.yyyy"), users);
        Assert.Matches(@"alice +│ owner", users);
        var groups = _bob.Run("manage", "list", "groups").Out;
        Assert.Contains("alice/devs", groups);
        Assert.Contains("member", groups);
        Assert.Contains("read", groups);

        // A negative duration updates the existing membership with an expiry in the past, so the
        // group grant stops applying.
        Assert.Equal(0, _alice.Run("manage", "add", "user-to-group", "-u", "bob", "-g", "devs", "-d", "-10s").Code);
        Assert.False(BobPulls());
        Assert.Equal(0, _alice.Run("manage", "remove", "user-from-group", "-u", "bob", "-g", "devs").Code);
        // Only the text after the last "debug" is checked, so alice's debug log lines that mention
        // bob do not count.
        Assert.DoesNotContain("bob", _alice.Run("manage", "list", "users", "--groupname", "devs").Out.Split("debug")[^1]);
        // The second removal fails because bob is no longer a member.
        Assert.Equal(1, _alice.Run("manage", "remove", "user-from-group", "-u", "bob", "-g", "devs").Code);

        Assert.Equal(0, _alice.Run("manage", "remove", "permission", "-g", "devs", "-a", "read").Code);
        Assert.Equal(0, _alice.Run("manage", "remove", "group", "-g", "devs").Code);
        Assert.Contains("You are not in any groups.", _alice.Run("manage", "list", "groups").Out);
        // Deleting the group again reports that it is not found.
        var (code, output) = _alice.Run("manage", "remove", "group", "-g", "devs");
        Assert.Equal(1, code);
        Assert.Contains("Group devs not found on hub alice.", output);
    }
}
