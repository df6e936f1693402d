using Xunit;

// The core is one library per process: tests that use it take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoodRDP.Tests;

/// <summary>Each test starts the stand-in core on a connections file of its own.</summary>
public abstract class CoreTest
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("goodrdp-tests").FullName;
    protected readonly InitResult Init;

    protected CoreTest() => Init = Core.Get<InitResult>("init", new { configPath = Path.Combine(Dir, "connections.toml") });

    protected record Saved(string Id);
    protected record Started(int Id, string Name);

    protected static string SaveConn(string name, string host, string group = "", Dictionary<string, string>? own = null)
    {
        own ??= new();
        own["host"] = host;
        return Core.Get<Saved>("saveConn", new { id = "", group, name, own }).Id;
    }

    protected static string SaveGroup(string name, string parent = "", Dictionary<string, string>? own = null) =>
        Core.Get<Saved>("saveGroup", new { id = "", parent, name, own = own ?? new() }).Id;

    protected static Tree Tree() => Core.Get<Tree>("tree");
    protected static SessionInfo Session(int id) => Core.Get<List<SessionInfo>>("sessions").Single(s => s.Id == id);

    /// <summary>Connects and answers the certificate and sign-in prompts as the dialogs would.</summary>
    protected static int Connect(string conn)
    {
        int id = Core.Get<Started>("connect", new { id = conn }).Id;
        Core.Call("answerCert", new { id, answer = "once" });
        Core.Call("answerAuth", new { id, ok = true, user = "bob", password = "pw", domain = "", remember = false });
        return id;
    }
}
