/*
 * Drives the connection-file commands through Core's Get, Call and Send, the way the sidebar,
 * editor and import and export dialogs use them. Each test builds groups and connections with the
 * CoreTest helpers, then reads back what Core kept through Tree, the "item" command, the secrets
 * query or the file on disk. The tests cover option inheritance, moving and deleting in the group
 * tree, duplication, RDP and TOML import and export, remembered window layouts, settings reload
 * and parse errors.
 */
using System.Text;
using Xunit;

namespace GoodRDP.Tests;

// The connections file through Core: what the sidebar, the editor and the import and export dialogs rest on.
public class ConnectionsTests : CoreTest
{
    [Fact]
    public void ARefusedCommandReachesTheCallerWithTheCoresSentence()
    {
        // A connection with no host in its own options is refused, and Get turns the refusal into
        // a CoreException that carries the core's message.
        var e = Assert.Throws<CoreException>(() => Core.Get<Saved>("saveConn", new { id = "", group = "", name = "Office", own = new { } }));
        Assert.StartsWith("A connection needs a host", e.Message);
        // Send is Call that never throws.
        Core.Send("saveConn", new { id = "", group = "", name = "Office", own = new { } });
        Assert.Empty(Tree().Connections!);
    }

    [Fact]
    public void OptionsComeFromTheConnectionThenItsGroupsThenTheSchema()
    {
        // Worked case: Outer sets user alice and port 3390, Inner sets port 4000, and the
        // connection sets only host srv.
        string outer = SaveGroup("Outer", own: new() { ["user"] = "alice", ["port"] = "3390" });
        string inner = SaveGroup("Inner", outer, new() { ["port"] = "4000" });
        string id = SaveConn("Server", "srv", inner);
        var c = Tree().Connections!.Single();
        // Port 4000 comes from Inner and beats Outer's 3390, while user alice is only on Outer, so
        // the nearest group that sets a key wins.
        Assert.Equal(("srv", "4000", "alice"), (c.Host, c.Port, c.User));
        // The item keeps only what the connection set itself; inherited values are resolved when
        // read and not copied into it.
        Assert.Equal(new() { ["host"] = "srv" }, Core.Get<ItemData>("item", new { id }).Own);
        var defaults = Core.Get<Schema>("schema").Options.ToDictionary(o => o.Key, o => o.Default);
        int session = Connect(id);
        // Security is set at no level, so the session must fall back to the schema default.
        Assert.Equal(defaults["security"], Session(session).Option("security"));
    }

    [Fact]
    public void DeletingAGroupMovesItsContentsUpToItsParent()
    {
        // A three-level chain Top > Mid > Low, with the connection placed in the middle group.
        string top = SaveGroup("Top"), mid = SaveGroup("Mid", top), low = SaveGroup("Low", mid);
        string conn = SaveConn("Server", "srv", mid);
        Core.Call("delete", new { group = mid });
        var t = Tree();
        // Deleting Mid hands both its child group and its connection to Top, and Mid itself is
        // gone.
        Assert.Equal(top, t.Groups!.Single(g => g.Id == low).Parent);
        Assert.Equal(top, t.Connections!.Single(c => c.Id == conn).Group);
        Assert.DoesNotContain(t.Groups!, g => g.Id == mid);
    }

    [Fact]
    public void AGroupCannotMoveIntoItselfOrBelowIt()
    {
        string top = SaveGroup("Top"), low = SaveGroup("Low", top);
        // Moving Top under its own child would make a loop, so Core refuses it; the next call
        // refuses a move into itself.
        Assert.Throws<CoreException>(() => Core.Call("move", new { Id = top, Parent = low }));
        Assert.Throws<CoreException>(() => Core.Call("move", new { Id = top, Parent = top }));
        // A connection cannot move into a group that doesn't exist.
        Assert.Throws<CoreException>(() => Core.Call("move", new { Conn = SaveConn("S", "srv"), Group = "missing" }));
        // After the refused moves Top is still top-level, so a failed move leaves the tree
        // unchanged.
        Assert.Equal("", Tree().Groups!.Single(g => g.Id == top).Parent);
    }

    [Fact]
    public void ADuplicateIsACopyWithoutThePassword()
    {
        string id = SaveConn("Server", "srv", own: new() { ["user"] = "bob" });
        // The certificate is accepted once and the sign-in is answered with remember set, which
        // stores the password for this connection.
        int s = Core.Get<Started>("connect", new { id }).Id;
        Core.Call("answerCert", new { id = s, answer = "once" });
        Core.Call("answerAuth", new { id = s, ok = true, user = "bob", password = "pw", domain = "", remember = true });
        Assert.True(Core.Get<Dictionary<string, bool>>("secrets", new { Id = id })["password"]);
        // The copy gets " (copy)" added to its name and the same own options, but the secrets
        // query shows no stored password for it.
        string copy = Core.Get<Saved>("duplicate", new { Id = id }).Id;
        Assert.Equal("Server (copy)", Tree().Connections!.Single(c => c.Id == copy).Name);
        Assert.Equal(Core.Get<ItemData>("item", new { id }).Own, Core.Get<ItemData>("item", new { id = copy }).Own);
        Assert.False(Core.Get<Dictionary<string, bool>>("secrets", new { Id = copy })["password"]);
    }

    [Fact]
    public void AnRdpFileBecomesAConnectionAndOpeningItAgainReusesIt()
    {
        string file = Path.Combine(Dir, "Office PC.rdp");
        // The .rdp file is written as UTF-16 with CRLF line ends; its username carries a CORP\
        // domain prefix, and its keyboardhook line is the one the test expects to be reported as
        // ignored.
        File.WriteAllText(file, "full address:s:pc.example:3390\r\nusername:s:CORP\\bob\r\nredirectclipboard:i:1\r\nkeyboardhook:i:2\r\n", Encoding.Unicode);
        var r = Core.Get<List<RDPResult>>("importRDP", new { paths = new[] { file }, group = "", open = true }).Single();
        // The connection name comes from the file name without its extension.
        Assert.Equal(("", "Office PC"), (r.Err, r.Name));
        Assert.Equal(["keyboardhook"], r.Ignored);
        var own = Core.Get<ItemData>("item", new { id = r.ConnID }).Own!;
        // The address is split into host and port 3390, the username into user bob and domain
        // CORP, and redirectclipboard:i:1 becomes redirect_clipboard "true".
        Assert.Equal(("pc.example", "3390", "bob", "CORP", "true"), (own["host"], own["port"], own["user"], own["domain"], own["redirect_clipboard"]));
        // Importing the same file again reuses the first connection and adds a note; the missing
        // file in the same call gets its own error and doesn't stop the rest.
        var again = Core.Get<List<RDPResult>>("importRDP", new { paths = new[] { file, Path.Combine(Dir, "gone.rdp") }, group = "", open = true });
        Assert.Equal(r.ConnID, again[0].ConnID);
        Assert.StartsWith("Already in your connections", again[0].Notes!.Single());
        Assert.NotEqual("", again[1].Err);
        Assert.Single(Tree().Connections!);
    }

    [Fact]
    public void ExportedRdpFilesImportAsTheSameConnections()
    {
        string group = SaveGroup("Lab");
        SaveConn("One", "one.example", group, new() { ["user"] = "amy" });
        SaveConn("Two", "two.example", SaveGroup("Inner", group));
        // Exporting Lab writes both connections, including the one in the nested Inner group.
        var written = Core.Get<List<RDPResult>>("exportRDP", new { group, dir = Dir });
        Assert.Equal(2, written.Count(w => w.Err == ""));
        // Pointing init at a different file in Dir starts over before the files are read back in.
        Init_Fresh();
        var read = Core.Get<List<RDPResult>>("importRDP", new { paths = written.Select(w => w.File).ToList(), group = "", open = false });
        Assert.All(read, r => Assert.Equal("", r.Err));
        Assert.Equal(["amy@one.example", "two.example"], Tree().Connections!.OrderBy(c => c.Name).Select(c => (c.User == "" ? "" : c.User + "@") + c.Host));
    }

    [Fact]
    public void TomlImportMergesWithFreshIdsOrReplaces()
    {
        string group = SaveGroup("Lab", own: new() { ["user"] = "amy" });
        SaveConn("One", "one.example", group);
        string file = Path.Combine(Dir, "export.toml");
        // An empty group exports the whole tree, and "dir" here holds the target file path.
        Core.Call("exportTOML", new { group = "", dir = file });
        var merged = Core.Get<Dictionary<string, int>>("importTOML", new { path = file, replace = false });
        Assert.Equal((1, 1), (merged["groups"], merged["connections"]));
        var t = Tree();
        // The merged copy must not reuse the existing ids, so two distinct connection ids remain.
        Assert.Equal(2, t.Connections!.Select(c => c.Id).Distinct().Count());
        // Both connections show user amy, which only the group's defaults supply, so the imported
        // connection points at the imported group.
        Assert.All(t.Connections!, c => Assert.Equal("amy", c.User));
        // Replace discards what was there and keeps only the file's one connection.
        Core.Get<Dictionary<string, int>>("importTOML", new { path = file, replace = true });
        Assert.Single(Tree().Connections!);
    }

    [Fact]
    public void AWindowWhoseDisplayIsGoneOpensOnThePrimary()
    {
        string conn = SaveConn("Server", "srv");
        // The primary display is 1920×1080 at 0,0; the second is 2560×1440 and starts at x 1920,
        // so a window at 2000,100 lies on it.
        object[] two = [new { name = "Primary", x = 0, y = 0, w = 1920, h = 1080, primary = true },
                        new { name = "Display 2 (2560×1440)", x = 1920, y = 0, w = 2560, h = 1440, primary = false }];
        Core.Call("rememberLayout", new { conn, own = true, fullscreen = true, xywh = new[] { 2000, 100, 1280, 800 }, monitors = two });
        var same = Core.Get<LayoutAnswer>("layoutFor", new { id = conn, monitors = two });
        // With both displays present the saved layout comes back as stored, and nothing is
        // reported missing.
        Assert.Equal((true, 2000, 1280, true, ""), (same.Own, same.X, same.W, same.Fullscreen, same.Missing));
        var moved = Core.Get<LayoutAnswer>("layoutFor", new { id = conn, monitors = two.Take(1).ToArray() });
        // With only the primary left, the missing display is named and the 1280×800 window is
        // centred on the primary: (1920 − 1280) / 2 = 320 and (1080 − 800) / 2 = 140.
        Assert.Equal(("Display 2 (2560×1440)", 320, 140), (moved.Missing, moved.X, moved.Y));
        // Remembering with own false turns the connection's own layout off.
        Core.Call("rememberLayout", new { conn, own = false, monitors = two });
        Assert.False(Core.Get<LayoutAnswer>("layoutFor", new { id = conn, monitors = two }).Own);
    }

    [Fact]
    public void SettingsAreKeptInTheFileAndOutsideChangesAreReloaded()
    {
        var ui = Tree().Ui;
        ui.OverlayItems = ["pin", "sep"];
        ui.RecordFPS = 60;
        Core.Call("setUI", ui);
        // Nothing changed the file since setUI saved it, so reload reports no change.
        Assert.False(Core.Get<bool>("reload"));
        string text = File.ReadAllText(Init.Path);
        File.WriteAllText(Init.Path, text.Replace("recordFPS = 60", "recordFPS = 10"));
        // The write time is pushed 5 seconds ahead so it cannot match the time Core recorded when
        // it saved.
        File.SetLastWriteTimeUtc(Init.Path, DateTime.UtcNow.AddSeconds(5));
        Assert.True(Core.Get<bool>("reload"));
        Assert.Equal(10, Tree().Ui.RecordFPS);
        // The edited recordFPS is read in, and the overlay items saved earlier survive the reload.
        Assert.Equal(["pin", "sep"], Tree().Ui.OverlayItems);
    }

    [Fact]
    public void AnUnreadableFileFailsInitWithTheParsersLine()
    {
        string file = Path.Combine(Dir, "broken.toml");
        File.WriteAllText(file, "[ui]\nrecordFPS = \n");
        var e = Assert.Throws<CoreException>(() => Core.Get<InitResult>("init", new { configPath = file }));
        Assert.Contains("line 2", e.Message);
    }

    [Fact]
    public void TheCommandLineCarriesTheOptionsButNoPassword()
    {
        string id = SaveConn("Server", "srv", own: new() { ["port"] = "3390", ["user"] = "bob" });
        int s = Core.Get<Started>("connect", new { id }).Id;
        Core.Call("answerCert", new { id = s, answer = "once" });
        Core.Call("answerAuth", new { id = s, ok = true, user = "bob", password = "secret", domain = "", remember = true });
        // The command line carries host and port as /v:srv:3390 and the user as /u:bob, while the
        // remembered password stays out of it.
        string line = Core.Get<string>("command", new { id });
        Assert.Contains("/v:srv:3390", line);
        Assert.Contains("/u:bob", line);
        Assert.DoesNotContain("secret", line);
    }

    /// <summary>
    /// Re-runs init on fresh.toml in Dir, which the export round-trip test uses to start again from
    /// that file.
    /// </summary>
    void Init_Fresh() => Core.Get<InitResult>("init", new { configPath = Path.Combine(Dir, "fresh.toml") });
}
