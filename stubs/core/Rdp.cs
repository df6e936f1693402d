// Stands in for the native core's .rdp import and export and its FreeRDP command line
// (shared/CONTRACT.md "importRDP", "exportRDP", "command").
using System.Text;
using System.Text.Json.Nodes;

namespace GoodRDPCore;

public static partial class Config
{
    static JsonObject RdpResult(string file, string name = "", string id = "", string err = "", List<string>? notes = null, List<string>? ignored = null) =>
        new() { ["file"] = file, ["name"] = name, ["connID"] = id, ["err"] = err, ["notes"] = Schema.Strings(notes ?? []), ["ignored"] = Schema.Strings(ignored ?? []) };

    static JsonArray ImportRDP(JsonObject a)
    {
        string group = Str(a, "group");
        if (group != "") NeedGroup(group);
        var results = new JsonArray();
        foreach (var p in a["paths"] as JsonArray ?? []) results.Add((JsonNode)ImportRdp(p is JsonValue v ? Text(v) : "", group, Bool(a, "open")));
        Save();
        return results;
    }

    static JsonObject ImportRdp(string file, string group, bool open)
    {
        string text;
        // The reader takes UTF-16 and UTF-8 by their byte order mark, UTF-8 without one.
        try { text = File.ReadAllText(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return RdpResult(file, err: e.Message); }
        var own = new Dictionary<string, string>();
        var ignored = new List<string>();
        foreach (var line in text.Split('\n'))
        {
            var f = line.Trim().Split(':', 3);
            if (f.Length < 3) continue;
            string key = f[0].Trim(), v = f[2].Trim();
            switch (key.ToLowerInvariant())
            {
                case "full address":
                    var (host, port) = SplitAddress(v);
                    own["host"] = host;
                    if (port != "") own["port"] = port;
                    break;
                case "server port": own["port"] = v; break;
                case "username":
                    if (v.Split('\\', 2) is [var d, var u]) (own["domain"], own["user"]) = (d, u);
                    else own["user"] = v;
                    break;
                case "domain": if (v != "") own["domain"] = v; break;
                case "desktopwidth": own["width"] = v; break;
                case "desktopheight": own["height"] = v; break;
                case "redirectclipboard": own["redirect_clipboard"] = v == "1" ? "true" : "false"; break;
                case "audiomode": own["audio"] = v switch { "1" => "remote", "2" => "off", _ => "local" }; break;
                case "audiocapturemode": own["microphone"] = v == "1" ? "true" : "false"; break;
                case "drivestoredirect": own["drives"] = v != "" ? "true" : "false"; break;
                case "dynamic resolution": break; // the default: the desktop follows the window
                default: ignored.Add(key); break;
            }
        }
        foreach (var k in own.Where(kv => kv.Value == "").Select(kv => kv.Key).ToList()) own.Remove(k);
        if (!own.ContainsKey("host")) return RdpResult(file, err: "The file doesn't say which computer to connect to (no “full address”).");
        if (open)
        {
            var e = Resolve(own, group);
            var same = conns.FirstOrDefault(c => Resolve(c.Own, c.Group) is var x && x["host"].Equals(e["host"], StringComparison.OrdinalIgnoreCase)
                && x["port"] == e["port"] && x["user"].Equals(e["user"], StringComparison.OrdinalIgnoreCase));
            if (same != null) return RdpResult(file, same.Name, same.Id, notes: [$"Already in your connections as “{same.Name}”"]);
        }
        var conn = new Conn { Id = NewId("c"), Name = Path.GetFileNameWithoutExtension(file), Group = group, Own = own };
        conns.Add(conn);
        return RdpResult(file, conn.Name, conn.Id, ignored: ignored);
    }

    static (string Host, string Port) SplitAddress(string v)
    {
        // [IPv6]:port, host:port, or a bare IPv6 address.
        if (v.StartsWith('[') && v.IndexOf(']') is > 0 and var end)
            return (v[1..end], v.Length > end + 2 && v[end + 1] == ':' ? v[(end + 2)..] : "");
        int i = v.IndexOf(':');
        return i > 0 && i == v.LastIndexOf(':') ? (v[..i], v[(i + 1)..]) : (v, "");
    }

    static string Address(Dictionary<string, string> e) =>
        (e["host"].Contains(':') ? $"[{e["host"]}]" : e["host"]) + (e["port"] is "" or "3389" ? "" : ":" + e["port"]);

    static JsonArray ExportRDP(JsonObject a)
    {
        string dir = Str(a, "dir");
        if (a.ContainsKey("conn")) return new(ExportRdp(NeedConn(Str(a, "conn")), dir));
        string group = Str(a, "group");
        if (group != "") NeedGroup(group);
        var set = Subtree(group);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new JsonArray();
        foreach (var c in conns.Where(c => set.Contains(c.Group)))
        {
            // One file per connection, named after it; characters Windows refuses in names become "_".
            string name = string.Concat(c.Name.Select(ch => "\\/:*?\"<>|".Contains(ch) || char.IsControl(ch) ? '_' : ch)).Trim(), file = name == "" ? "connection" : name;
            for (int i = 2; !used.Add(file); i++) file = $"{name} ({i})";
            results.Add((JsonNode)ExportRdp(c, Path.Combine(dir, file + ".rdp")));
        }
        return results;
    }

    static JsonObject ExportRdp(Conn c, string file)
    {
        var e = Resolve(c.Own, c.Group);
        var sb = new StringBuilder();
        void Put(string key, string v) => sb.Append(key).Append(v).Append("\r\n");
        Put("full address:s:", Address(e));
        if (e["user"] != "") Put("username:s:", e["domain"] != "" ? e["domain"] + "\\" + e["user"] : e["user"]);
        if (e["width"] != "" && e["height"] != "") { Put("desktopwidth:i:", e["width"]); Put("desktopheight:i:", e["height"]); }
        else Put("dynamic resolution:i:", "1");
        Put("redirectclipboard:i:", e["redirect_clipboard"] == "true" ? "1" : "0");
        Put("audiomode:i:", e["audio"] switch { "remote" => "1", "off" => "2", _ => "0" });
        Put("audiocapturemode:i:", e["microphone"] == "true" ? "1" : "0");
        Put("drivestoredirect:s:", e["drives"] == "true" ? "*" : "");
        var notes = Schema.Options.Where(o => o.Key is "view_scale" or "gfx" or "codec" or "security" && e[o.Key] != o.Default)
            .Select(o => $"“{o.Label}” isn't kept: a .rdp file has no such setting.").ToList();
        // UTF-16 with a byte order mark, as Remote Desktop Connection writes them.
        try { File.WriteAllText(file, sb.ToString(), Encoding.Unicode); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or ArgumentException) { return RdpResult(file, c.Name, c.Id, x.Message); }
        return RdpResult(file, c.Name, c.Id, notes: notes);
    }

    static string CommandLine(Conn c)
    {
        var e = Resolve(c.Own, c.Group);
        var args = new List<string> { OperatingSystem.IsWindows() ? "wfreerdp" : "xfreerdp", "/v:" + Address(e), "/title:" + c.Name };
        if (e["user"] != "") args.Add("/u:" + e["user"]);
        if (e["domain"] != "") args.Add("/d:" + e["domain"]);
        if (e["security"] != "auto") args.Add("/sec:" + e["security"]);
        args.Add(e["width"] != "" && e["height"] != "" ? $"/size:{e["width"]}x{e["height"]}" : "/dynamic-resolution");
        args.Add(e["gfx"] != "true" ? "-gfx" : "/gfx:" + e["codec"] switch { "avc444" => "AVC444", "rfx" => "RFX", "progressive" => "progressive", _ => "AVC420" });
        args.Add(e["redirect_clipboard"] == "true" ? "+clipboard" : "-clipboard");
        args.Add(e["audio"] switch { "remote" => "/audio-mode:1", "off" => "/audio-mode:2", _ => "/sound" });
        if (e["microphone"] == "true") args.Add("/microphone");
        if (e["drives"] == "true") args.Add("/drives");
        return string.Join(" ", args.Select(x => x.Contains(' ') || x.Contains('"') ? "\"" + x.Replace("\"", "\\\"") + "\"" : x));
    }
}
