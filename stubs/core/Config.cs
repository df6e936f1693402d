// Stands in for the native core's configuration (shared/CONTRACT.md): the connections file and the
// commands that read and change it, passwords in memory, layouts and the toast queue.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GoodRDPCore;

sealed class Group { public string Id = "", Name = "", Parent = ""; public int Order; public Dictionary<string, string> Own = new(); }

sealed class Conn
{
    public string Id = "", Name = "", Group = "", Fingerprint = "";
    public Dictionary<string, string> Own = new();
    public Layout? Layout;
}

/// <summary>Where a connection was last shown; Display is the name of the monitor that held the rectangle.</summary>
sealed record Layout(bool Own, int X, int Y, int W, int H, bool Fullscreen, string Display);

public static partial class Config
{
    static string path = "";
    static DateTime stamp;
    static List<Group> groups = new();
    static List<Conn> conns = new();
    static JsonObject ui = Schema.DefaultUI();
    static readonly Dictionary<string, string> passwords = new();
    static readonly List<(bool Ok, string Text)> toasts = new();

    public static JsonNode? Handle(string cmd, JsonObject a)
    {
        switch (cmd)
        {
            case "init": return Init(Str(a, "configPath"));
            case "schema": return Schema.Json();
            case "freerdp": return FreeRDP();
            case "licences": return Licences();
            case "versions": return Versions();
            case "keyringWarning": return "Passwords are kept in memory only, until GoodRDP closes; they're never written to disk.";
            case "messages":
                var m = new JsonArray(toasts.Select(t => (JsonNode?)new JsonObject { ["ok"] = t.Ok, ["text"] = t.Text }).ToArray());
                toasts.Clear();
                return m;
            case "shutdown":
                Sessions.EndAll();
                // Every change is saved as it's made; this save must not undo an edit made outside GoodRDP.
                if (path != "" && File.GetLastWriteTimeUtc(path) == stamp) Save();
                return null;
        }
        if (path == "") throw new CoreError("The connections file isn't open yet.");
        switch (cmd)
        {
            case "tree": return Tree();
            case "setUI":
                foreach (var (k, def) in Schema.DefaultUI())
                    if (a[k] != null && Coerce(a[k], def!, k) is { } v) ui[k] = v;
                break;
            case "reload": return Reload();
            case "item":
                if (a.ContainsKey("group")) { var g = NeedGroup(Str(a, "group")); return ItemData(g.Parent, g.Name, g.Own); }
                var c = NeedConn(Str(a, "id"));
                return ItemData(c.Group, c.Name, c.Own);
            case "saveConn": return SaveConn(a);
            case "saveGroup": return SaveGroup(a);
            case "delete": Delete(a); break;
            case "move": Move(a); break;
            case "duplicate":
                var from = NeedConn(Str(a, "id"));
                var dup = new Conn { Id = NewId("c"), Name = from.Name + " (copy)", Group = from.Group, Fingerprint = from.Fingerprint, Own = new(from.Own) };
                conns.Add(dup);
                Save();
                return new JsonObject { ["id"] = dup.Id };
            case "secrets": return new JsonObject { ["password"] = passwords.ContainsKey(NeedConn(Str(a, "id")).Id) };
            case "forgetPassword": passwords.Remove(Str(a, "id")); return null;
            case "command": return CommandLine(NeedConn(Str(a, "id")));
            case "importRDP": return ImportRDP(a);
            case "exportRDP": return ExportRDP(a);
            case "exportTOML": ExportTOML(a); return null;
            case "importTOML": return ImportTOML(a);
            case "layoutFor": return LayoutFor(a);
            case "rememberLayout": RememberLayout(a); break;
            default: throw new CoreError($"GoodRDP's core doesn't know the command “{cmd}”.");
        }
        Save();
        return null;
    }

    // --- what the sessions use
    /// <summary>Every schema option of the connection, resolved (own, group chain, default); null when unknown.</summary>
    public static Dictionary<string, string>? Effective(string connId) => FindConn(connId) is { } c ? Resolve(c.Own, c.Group) : null;
    public static string? ConnName(string connId) => FindConn(connId)?.Name;
    /// <summary>"" when none is trusted.</summary>
    public static string TrustedFingerprint(string connId) => FindConn(connId)?.Fingerprint ?? "";
    /// <summary>Stores the fingerprint with the connection and saves the file; a refused save is a toast, so the session goes on.</summary>
    public static void Trust(string connId, string fingerprint)
    {
        if (FindConn(connId) is not { } c) return;
        c.Fingerprint = fingerprint;
        try { Save(); }
        catch (CoreError e) { Toast(false, e.Message); }
    }
    /// <summary>Passwords live in memory only.</summary>
    public static string? Password(string connId) => passwords.GetValueOrDefault(connId);
    public static void RememberPassword(string connId, string password) => passwords[connId] = password;
    public static IReadOnlyDictionary<string, uint> Scancodes => Schema.Scancodes;
    /// <summary>UIPrefs.recordDir with %VARIABLES% expanded; the Videos folder when empty.</summary>
    public static string RecordDir => (string?)ui["recordDir"] is { Length: > 0 } d ? Environment.ExpandEnvironmentVariables(d)
        : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify);
    public static int RecordFps => (int)ui["recordFPS"]!;
    public static bool RecordHidePointer => (bool)ui["recordHidePointer"]!;
    /// <summary>Queues a toast for the "messages" command.</summary>
    public static void Toast(bool ok, string text) => toasts.Add((ok, text));

    // --- the file

    static JsonObject Init(string p)
    {
        // The folder may not exist yet: the first save creates it.
        if (p == "") p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "GoodRDP", "connections.toml");
        p = Path.GetFullPath(p);
        if (File.Exists(p)) Load(p);
        else { groups = new(); conns = new(); ui = Schema.DefaultUI(); path = p; Save(); }
        passwords.Clear();
        toasts.Clear();
        return new() { ["path"] = p, ["freerdp"] = FreeRDP(), ["versionLine"] = VersionLine() };
    }

    static JsonNode Reload()
    {
        if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) == stamp) return false;
        // A broken edit is reported once, not on every poll, and the connections in memory stay.
        stamp = File.GetLastWriteTimeUtc(path);
        try { Load(path); return true; }
        catch (CoreError e) { Toast(false, e.Message); return false; }
    }

    /// <summary>A [ui] value (from the program or the file) as the type of the field's default; null when it doesn't fit.</summary>
    static JsonNode? Coerce(JsonNode? v, JsonNode def, string key)
    {
        try
        {
            return def.GetValueKind() switch
            {
                JsonValueKind.String => v!.GetValue<string>(),
                JsonValueKind.True or JsonValueKind.False => v!.GetValue<bool>(),
                JsonValueKind.Array => Schema.Strings(v!.AsArray().Select(x => x!.GetValue<string>()).ToArray()),
                _ => key == "recordFPS" ? (JsonNode)(int)v!.GetValue<double>() : v!.GetValue<double>(),
            };
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException or NullReferenceException) { return null; }
    }

    static JsonObject Tree() => new()
    {
        ["groups"] = new JsonArray(groups.OrderBy(g => g.Order).Select(g => (JsonNode?)new JsonObject
            { ["id"] = g.Id, ["name"] = g.Name, ["parent"] = g.Parent, ["order"] = g.Order }).ToArray()),
        ["connections"] = new JsonArray(conns.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(c =>
        {
            var e = Resolve(c.Own, c.Group);
            return (JsonNode?)new JsonObject { ["id"] = c.Id, ["name"] = c.Name, ["group"] = c.Group, ["host"] = e["host"], ["port"] = e["port"], ["user"] = e["user"] };
        }).ToArray()),
        ["ui"] = ui.DeepClone(),
    };

    static JsonObject ItemData(string group, string name, Dictionary<string, string> own)
    {
        var o = new JsonObject();
        foreach (var (k, v) in own) o[k] = v;
        return new() { ["group"] = group, ["name"] = name, ["own"] = o };
    }

    // --- groups and connections

    /// <summary>The item's own values, else its group's defaults up the parent chain, else the schema's.</summary>
    static Dictionary<string, string> Resolve(Dictionary<string, string> own, string group)
    {
        var r = new Dictionary<string, string>(own);
        for (int n = 0; FindGroup(group) is { } g && n++ < groups.Count; group = g.Parent)
            foreach (var (k, v) in g.Own) r.TryAdd(k, v);
        foreach (var o in Schema.Options) r.TryAdd(o.Key, o.Default);
        return r;
    }

    static Conn? FindConn(string id) => conns.Find(c => c.Id == id);
    static Group? FindGroup(string id) => id == "" ? null : groups.Find(g => g.Id == id);
    static Conn NeedConn(string id) => FindConn(id) ?? throw new CoreError("That connection no longer exists.");
    static Group NeedGroup(string id) => FindGroup(id) ?? throw new CoreError("That group no longer exists.");

    static string NewId(string prefix)
    {
        string id;
        do id = prefix + Guid.NewGuid().ToString("N")[..8];
        while (FindConn(id) != null || FindGroup(id) != null);
        return id;
    }

    /// <summary>The group and every group below it; "" stands for the root, so Subtree("") is everything.</summary>
    static HashSet<string> Subtree(string root)
    {
        var set = new HashSet<string> { root };
        for (bool grew = true; grew;)
        {
            grew = false;
            foreach (var g in groups) grew |= set.Contains(g.Parent) && set.Add(g.Id);
        }
        return set;
    }

    static int NextOrder(string parent) => groups.Where(g => g.Parent == parent).Select(g => g.Order + 1).DefaultIfEmpty(0).Max();

    /// <summary>Values from the editor, as strings; an empty value leaves the option to the group or the default.</summary>
    static Dictionary<string, string> Own(JsonNode? n)
    {
        var d = new Dictionary<string, string>();
        if (n is JsonObject o)
            foreach (var (k, v) in o)
                if (Schema.Find(k) != null && v is JsonValue j && Text(j) is { Length: > 0 } s) d[k] = s;
        return d;
    }

    static JsonObject SaveConn(JsonObject a)
    {
        string id = Str(a, "id"), group = Str(a, "group"), name = Str(a, "name").Trim();
        var own = Own(a["own"]);
        var c = id == "" ? new Conn { Id = NewId("c") } : NeedConn(id);
        if (name == "") throw new CoreError("A connection needs a name.");
        if (group != "") NeedGroup(group);
        var e = Resolve(own, group);
        if (e["host"].Trim() == "") throw new CoreError("A connection needs a host: the name or address of the remote computer.");
        if (!int.TryParse(e["port"], out int port) || port is < 1 or > 65535) throw new CoreError("The port must be a number from 1 to 65535.");
        (c.Name, c.Group, c.Own) = (name, group, own);
        if (id == "") conns.Add(c);
        Save();
        return new() { ["id"] = c.Id };
    }

    static JsonObject SaveGroup(JsonObject a)
    {
        string id = Str(a, "id"), parent = Str(a, "parent"), name = Str(a, "name").Trim();
        var g = id == "" ? new Group { Id = NewId("g") } : NeedGroup(id);
        if (name == "") throw new CoreError("A group needs a name.");
        Place(g, parent);
        (g.Name, g.Own) = (name, Own(a["own"]));
        if (id == "") groups.Add(g);
        Save();
        return new() { ["id"] = g.Id };
    }

    /// <summary>Puts the group under parent, last among its new siblings.</summary>
    static void Place(Group g, string parent)
    {
        if (parent != "") NeedGroup(parent);
        if (Subtree(g.Id).Contains(parent)) throw new CoreError("A group can't go inside itself or one of its subgroups.");
        if (g.Parent == parent && groups.Contains(g)) return;
        g.Order = NextOrder(parent);
        g.Parent = parent;
    }

    static void Delete(JsonObject a)
    {
        if (a.ContainsKey("conn"))
        {
            var c = NeedConn(Str(a, "conn"));
            conns.Remove(c);
            passwords.Remove(c.Id);
            return;
        }
        // What was inside the group moves up to its parent.
        var g = NeedGroup(Str(a, "group"));
        foreach (var x in groups) if (x.Parent == g.Id) x.Parent = g.Parent;
        foreach (var c in conns) if (c.Group == g.Id) c.Group = g.Parent;
        groups.Remove(g);
    }

    static void Move(JsonObject a)
    {
        if (!a.ContainsKey("conn")) { Place(NeedGroup(Str(a, "id")), Str(a, "parent")); return; }
        var c = NeedConn(Str(a, "conn"));
        string group = Str(a, "group");
        if (group != "") NeedGroup(group);
        c.Group = group;
    }

    // --- layouts

    record Monitor(string Name, int X, int Y, int W, int H, bool Primary);

    static List<Monitor> Monitors(JsonObject a) =>
        (a["monitors"] as JsonArray ?? []).OfType<JsonObject>()
        .Select(m => new Monitor(Str(m, "name"), Int(m, "x"), Int(m, "y"), Int(m, "w"), Int(m, "h"), Bool(m, "primary"))).ToList();

    static void RememberLayout(JsonObject a)
    {
        var c = NeedConn(Str(a, "conn"));
        if (!Bool(a, "own")) { c.Layout = c.Layout is { } l ? l with { Own = false } : null; return; }
        var r = (a["xywh"] as JsonArray ?? []).Select(n => n is JsonValue v && v.TryGetValue(out double d) ? (int)d : 0).Concat([0, 0, 0, 0]).ToArray();
        // The display is the one holding most of the rectangle.
        string display = Monitors(a).Select(m => (m.Name, Area: Math.Max(0, Math.Min(r[0] + r[2], m.X + m.W) - Math.Max(r[0], m.X))
                * (long)Math.Max(0, Math.Min(r[1] + r[3], m.Y + m.H) - Math.Max(r[1], m.Y))))
            .Where(m => m.Area > 0).OrderByDescending(m => m.Area).Select(m => m.Name).FirstOrDefault() ?? "";
        c.Layout = new(true, r[0], r[1], r[2], r[3], Bool(a, "fullscreen"), display);
    }

    static JsonObject LayoutFor(JsonObject a)
    {
        var l = NeedConn(Str(a, "id")).Layout;
        if (l is not { Own: true }) return Answer(false, 0, 0, 0, 0, false, "");
        var mons = Monitors(a);
        if (l.Display == "" || mons.Count == 0 || mons.Any(m => m.Name == l.Display)) return Answer(true, l.X, l.Y, l.W, l.H, l.Fullscreen, "");
        // Its display is gone: the same size, as far as it fits, centred on the primary.
        var p = mons.FirstOrDefault(m => m.Primary) ?? mons[0];
        int w = Math.Min(l.W, p.W), h = Math.Min(l.H, p.H);
        return Answer(true, p.X + (p.W - w) / 2, p.Y + (p.H - h) / 2, w, h, l.Fullscreen, l.Display);
    }

    static JsonObject Answer(bool own, int x, int y, int w, int h, bool full, string missing) =>
        new() { ["own"] = own, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h, ["fullscreen"] = full, ["missing"] = missing };

    // --- arguments

    static string Text(JsonValue v) => v.TryGetValue(out string? s) ? s : v.ToJsonString();
    static string Str(JsonObject a, string k) => a[k] is JsonValue v ? Text(v) : "";
    static bool Bool(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue(out bool b) && b;
    static int Int(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue(out double d) ? (int)d : 0;
}
