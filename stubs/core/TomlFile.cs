// Stands in for the native core's connections file (shared/CONTRACT.md): TOML read and written through
// Tomlyn's model types ([ui], [[groups]] with [groups.defaults], [[connections]] with
// [connections.options] and [connections.layout]); "exportTOML" and "importTOML" use the same shape.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Tomlyn;
using Tomlyn.Model;
using Tomlyn.Serialization;

namespace GoodRDPCore;

// Generated metadata for the model types, so no reflection is needed under Native AOT.
[TomlSerializable(typeof(TomlTable))]
partial class TomlContext : TomlSerializerContext;

public static partial class Config
{
    static void Save()
    {
        // Writing over a change made outside GoodRDP would lose it; "reload" reads it first.
        if (File.Exists(path) && File.GetLastWriteTimeUtc(path) != stamp)
            throw new CoreError($"{path} was changed outside GoodRDP, so nothing was saved. Close the editors so GoodRDP can read the change, then try again.");
        try { Write(path, groups, conns, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new CoreError($"Couldn't save {path}: {e.Message}"); }
        stamp = File.GetLastWriteTimeUtc(path);
    }

    static void Load(string file)
    {
        var root = Read(file);
        var u = Schema.DefaultUI();
        if (root.TryGetValue("ui", out var o) && o is TomlTable t)
            foreach (var (k, def) in Schema.DefaultUI())
                if (t.TryGetValue(k, out var v) && Coerce(Json(v), def!, k) is { } x) u[k] = x;
        (groups, conns) = Model(root);
        (ui, path, stamp) = (u, file, File.GetLastWriteTimeUtc(file));
        Normalize();
    }

    static TomlTable Read(string file)
    {
        string text;
        try { text = File.ReadAllText(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { throw new CoreError($"Couldn't read {file}: {e.Message}"); }
        try { return TomlSerializer.Deserialize<TomlTable>(text, TomlContext.Default) ?? new(); }
        catch (TomlException e)
        {
            // The innermost error is the parser's own, without the converter's wrapping.
            while (e.InnerException is TomlException inner) e = inner;
            string why = Regex.Replace(e.Message, @"^\(\d+,\d+\) : error : ", "", RegexOptions.Multiline).Split('\n')[0].Trim();
            throw new CoreError($"{file} can't be read: line {e.Line}, column {e.Column}: {why}");
        }
    }

    static void Write(string file, IEnumerable<Group> gs, IEnumerable<Conn> cs, bool whole)
    {
        var root = new TomlTable();
        if (whole)
        {
            var u = new TomlTable();
            foreach (var (k, v) in ui) u[k] = Toml(v!);
            root["ui"] = u;
        }
        var ga = new TomlTableArray();
        var ids = gs.Select(g => g.Id).ToHashSet();
        foreach (var g in gs)
        {
            // A parent left out of the file makes the group a top-level one.
            var t = new TomlTable { ["id"] = g.Id, ["name"] = g.Name, ["parent"] = ids.Contains(g.Parent) ? g.Parent : "", ["order"] = (long)g.Order };
            if (g.Own.Count > 0) t["defaults"] = Table(g.Own);
            ga.Add(t);
        }
        var ca = new TomlTableArray();
        foreach (var c in cs)
        {
            var t = new TomlTable { ["id"] = c.Id, ["name"] = c.Name, ["group"] = c.Group };
            if (c.Fingerprint != "") t["fingerprint"] = c.Fingerprint;
            if (c.Own.Count > 0) t["options"] = Table(c.Own);
            if (whole && c.Layout is { } l)
                t["layout"] = new TomlTable
                {
                    ["own"] = l.Own, ["x"] = (long)l.X, ["y"] = (long)l.Y, ["w"] = (long)l.W, ["h"] = (long)l.H,
                    ["fullscreen"] = l.Fullscreen, ["display"] = l.Display,
                };
            ca.Add(t);
        }
        if (ga.Count > 0) root["groups"] = ga;
        if (ca.Count > 0) root["connections"] = ca;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // Written whole and then moved over the old file, so a failed write never leaves half a file.
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, "# GoodRDP connections. Passwords are never stored in this file.\n\n" + TomlSerializer.Serialize(root, TomlContext.Default));
        File.Move(tmp, file, true);
    }

    static (List<Group>, List<Conn>) Model(TomlTable root)
    {
        var gs = Tables(root, "groups").Select(t => new Group
            { Id = S(t, "id"), Name = S(t, "name"), Parent = S(t, "parent"), Order = (int)N(t, "order"), Own = Dict(t, "defaults") }).ToList();
        var cs = Tables(root, "connections").Select(t => new Conn
        {
            Id = S(t, "id"), Name = S(t, "name"), Group = S(t, "group"), Fingerprint = S(t, "fingerprint"), Own = Dict(t, "options"),
            Layout = t.TryGetValue("layout", out var o) && o is TomlTable l
                ? new(S(l, "own") == "true", (int)N(l, "x"), (int)N(l, "y"), (int)N(l, "w"), (int)N(l, "h"), S(l, "fullscreen") == "true", S(l, "display"))
                : null,
        }).ToList();
        return (gs, cs);
    }

    /// <summary>Repairs what a hand edit can break: missing or repeated ids, unknown groups, parent loops.</summary>
    static void Normalize()
    {
        var seen = new HashSet<string>();
        foreach (var g in groups) if (g.Id == "" || !seen.Add(g.Id)) seen.Add(g.Id = NewId("g"));
        foreach (var c in conns) if (c.Id == "" || !seen.Add(c.Id)) seen.Add(c.Id = NewId("c"));
        foreach (var g in groups)
        {
            string p = g.Parent;
            for (int n = 0; FindGroup(p) is { } up && n <= groups.Count; n++) p = up.Parent;
            if (p != "") g.Parent = "";
        }
        foreach (var c in conns) if (FindGroup(c.Group) == null) c.Group = "";
    }

    static void ExportTOML(JsonObject a)
    {
        string group = Str(a, "group"), file = Str(a, "dir");
        if (group != "") NeedGroup(group);
        var set = Subtree(group);
        try { Write(file, groups.Where(g => set.Contains(g.Id)), conns.Where(c => set.Contains(c.Group)), false); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { throw new CoreError($"Couldn't write {file}: {e.Message}"); }
    }

    static JsonObject ImportTOML(JsonObject a)
    {
        var (gs, cs) = Model(Read(Str(a, "path")));
        if (Bool(a, "replace")) { (groups, conns) = (gs, cs); passwords.Clear(); }
        else
        {
            // Merged: an id already in use gets a fresh one, and what pointed at it follows.
            var map = gs.Where(g => g.Id != "").DistinctBy(g => g.Id).ToDictionary(g => g.Id, g => FindGroup(g.Id) == null ? g.Id : NewId("g"));
            foreach (var g in gs) (g.Id, g.Parent) = (map.GetValueOrDefault(g.Id, g.Id), map.GetValueOrDefault(g.Parent, g.Parent));
            groups.AddRange(gs);
            foreach (var c in cs)
            {
                c.Group = map.GetValueOrDefault(c.Group, c.Group);
                if (FindConn(c.Id) != null) c.Id = NewId("c");
                conns.Add(c);
            }
        }
        Normalize();
        Save();
        return new() { ["groups"] = gs.Count, ["connections"] = cs.Count };
    }

    static IEnumerable<TomlTable> Tables(TomlTable t, string k) => t.TryGetValue(k, out var o) && o is TomlTableArray a ? a : [];
    static string S(TomlTable t, string k) => t.TryGetValue(k, out var o) ? Text(o) : "";
    static double N(TomlTable t, string k) => t.TryGetValue(k, out var o) ? o switch { long l => l, double d => d, _ => 0 } : 0;
    static string Text(object? o) => o switch
    {
        string s => s, bool b => b ? "true" : "false", IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), _ => "",
    };

    static Dictionary<string, string> Dict(TomlTable t, string k) =>
        t.TryGetValue(k, out var o) && o is TomlTable d ? d.ToDictionary(kv => kv.Key, kv => Text(kv.Value)) : new();

    static TomlTable Table(Dictionary<string, string> d)
    {
        var t = new TomlTable();
        foreach (var (k, v) in d) t[k] = v;
        return t;
    }

    static JsonNode? Json(object? o) => o switch
    {
        string s => s, bool b => b, long l => (double)l, double d => d,
        TomlArray a => new JsonArray(a.Select(Json).ToArray()), _ => null,
    };

    static object Toml(JsonNode n)
    {
        if (n is JsonArray a)
        {
            var t = new TomlArray();
            foreach (var x in a) t.Add((string?)x ?? "");
            return t;
        }
        var v = n.AsValue();
        if (v.TryGetValue(out string? s)) return s;
        if (v.TryGetValue(out bool b)) return b;
        return v.TryGetValue(out int i) ? (object)(long)i : v.GetValue<double>();
    }
}
