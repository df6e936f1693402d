// Stands in for the native core's sessions (shared/CONTRACT.md): the session commands and the exports
// GoodRDPFrame, GoodRDPCursor, GoodRDPKey and GoodRDPMouse. No server is reached: see Session.cs.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace GoodRDPCore;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct CursorImage
{
    public ulong Serial;
    public int Hidden;
    public int IsDefault;
    public byte* Pixels;
    public int W, H, HotX, HotY;
}

public static unsafe class Sessions
{
    static readonly SortedDictionary<int, Session> all = new();
    static int nextId;

    /// <summary>Handles the session commands (connect, reconnect, disconnect, remove, sessions, detail, answerCert,
    /// answerAuth, resize, combo, record, screenshot, region, clipboard); false for any other command.</summary>
    public static bool TryHandle(string cmd, JsonObject args, out JsonNode? result)
    {
        result = null;
        switch (cmd)
        {
            case "connect": result = Start(Str(args, "id")); break;
            case "reconnect":
                {
                    // Started first, so the old session stays when its connection is gone.
                    var old = Get(args);
                    result = Start(old.Conn);
                    Drop(old, "Disconnected to reconnect");
                    break;
                }
            case "disconnect": Get(args).End("Disconnected"); break;
            case "remove": Drop(Get(args), "Disconnected"); break;
            case "sessions": result = new JsonArray(all.Values.Select(s => (JsonNode)s.Info()).ToArray()); break;
            case "detail": result = Get(args).Detail(); break;
            case "answerCert": Get(args).AnswerCert(Str(args, "answer")); break;
            case "answerAuth":
                Get(args).AnswerAuth(Bool(args, "ok"), Str(args, "user"), Str(args, "password"), Str(args, "domain"), Bool(args, "remember"));
                break;
            case "resize": Get(args).Resize(Int(args, "w"), Int(args, "h")); break;
            case "combo": Combo(args); break;
            case "record": result = Get(args).ToggleRecording(); break;
            case "screenshot": Get(args).Screenshot(); break;
            case "region":
                Get(args).Region = args["w"] is null ? null : (Int(args, "x"), Int(args, "y"), Int(args, "w"), Int(args, "h"));
                break;
            case "clipboard": result = Clipboard(Str(args, "local")); break;
            default: return false;
        }
        return true;
    }

    /// <summary>Ends every session (shutdown): recordings are finished and saved.</summary>
    public static void EndAll()
    {
        foreach (var s in all.Values) s.End("GoodRDP closed");
    }

    static JsonObject Start(string conn)
    {
        var opts = Config.Effective(conn) ?? throw new CoreError("That connection doesn't exist any more.");
        var s = new Session(++nextId, conn, opts);
        all[s.Id] = s;
        return new() { ["id"] = s.Id, ["name"] = s.Name };
    }

    static void Drop(Session s, string why)
    {
        s.End(why);
        all.Remove(s.Id);
    }

    static Session Get(JsonObject args) =>
        all.TryGetValue(Int(args, "id"), out var s) ? s : throw new CoreError("That session is no longer open.");

    static void Combo(JsonObject args)
    {
        var codes = (args["keys"]?.AsArray() ?? []).Select(k => (string?)k ?? "")
            .Select(n => Config.Scancodes.TryGetValue(n, out var sc) ? sc : throw new CoreError($"GoodRDP doesn't know the key “{n}”."))
            .ToList();
        foreach (var node in args["ids"]?.AsArray() ?? [])
        {
            if (node is not JsonValue v || !v.TryGetValue(out int id) || !all.TryGetValue(id, out var s)) continue;
            foreach (var sc in codes) s.Key(true, false, sc);
            for (int i = codes.Count - 1; i >= 0; i--) s.Key(false, false, codes[i]);
        }
    }

    static JsonNode? Clipboard(string local)
    {
        // One session's copy is answered per call; every other session takes the local text.
        var copied = all.Values.FirstOrDefault(s => s.ClipNew);
        if (copied != null) copied.ClipNew = false;
        foreach (var s in all.Values)
            if (s != copied) s.SetClip(local);
        return copied?.Clip;
    }

    static string Str(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
    static int Int(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue(out int i) ? i : 0;
    static bool Bool(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue(out bool b) && b;

    // --- exports; an exception must never leave them, so they only call what cannot throw.

    [UnmanagedCallersOnly(EntryPoint = "GoodRDPFrame")]
    public static int Frame(int id, byte* buf, int stride, int* w, int* h, int* dirty)
    {
        lock (Exports.Gate) return all.TryGetValue(id, out var s) ? s.Frame(buf, stride, w, h, dirty) : 0;
    }

    [UnmanagedCallersOnly(EntryPoint = "GoodRDPCursor")]
    public static int Cursor(int id, ulong have, CursorImage* img)
    {
        lock (Exports.Gate)
        {
            // The simulated desktop always shows the system arrow.
            if (!all.TryGetValue(id, out var s) || s.CursorSerial == have) return 0;
            *img = new CursorImage { Serial = s.CursorSerial, IsDefault = 1 };
            return 1;
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "GoodRDPKey")]
    public static void Key(int id, int down, int repeat, uint scancode)
    {
        lock (Exports.Gate) if (all.TryGetValue(id, out var s)) s.Key(down != 0, repeat != 0, scancode);
    }

    [UnmanagedCallersOnly(EntryPoint = "GoodRDPMouse")]
    public static void Mouse(int id, int x, int y, int buttons, int wheel)
    {
        lock (Exports.Gate) if (all.TryGetValue(id, out var s)) s.Mouse(x, y, buttons);
    }
}
