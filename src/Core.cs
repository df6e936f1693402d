using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GoodRDP;

/// <summary>The native core (shared/CONTRACT.md). Every export is cdecl.</summary>
public static unsafe class Go
{
    const string Dll = "goodrdp";
    [DllImport(Dll)] public static extern byte* GoodRDPCall(byte* request);
    [DllImport(Dll)] public static extern void GoodRDPFree(byte* p);
    [DllImport(Dll)] public static extern int GoodRDPFrame(int id, byte* buf, int stride, int* w, int* h, int* dirty);
    [DllImport(Dll)] public static extern int GoodRDPCursor(int id, ulong have, CursorImage* img);
    [DllImport(Dll)] public static extern void GoodRDPKey(int id, int down, int repeat, uint scancode);
    [DllImport(Dll)] public static extern void GoodRDPMouse(int id, int x, int y, int buttons, int wheel);
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct CursorImage
{
    public ulong Serial;
    public int Hidden;
    public int IsDefault;
    public byte* Pixels;
    public int W, H, HotX, HotY;
}

/// <summary>The core refused a command; the message is a sentence for the user.</summary>
public sealed class CoreException(string message) : Exception(message);

/// <summary>JSON commands to the core, synchronous, on the UI thread.</summary>
public static class Core
{
    // camelCase out, case-insensitive in.
    static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    static unsafe JsonElement Result(string command, object? args)
    {
        var request = new JsonObject
        {
            ["cmd"] = command,
            ["args"] = args == null ? new JsonObject() : JsonSerializer.SerializeToNode(args, args.GetType(), json),
        };
        byte[] bytes = Encoding.UTF8.GetBytes(request.ToJsonString() + "\0");
        byte* answer;
        fixed (byte* p = bytes) answer = Go.GoodRDPCall(p);
        string text;
        try { text = Marshal.PtrToStringUTF8((nint)answer) ?? ""; }
        finally { Go.GoodRDPFree(answer); }
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            throw new CoreException(root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "The core gave no answer");
        return root.TryGetProperty("result", out var r) ? r.Clone() : default;
    }

    public static T Get<T>(string command, object? args = null)
    {
        var r = Result(command, args);
        return r.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? default! : r.Deserialize<T>(json)!;
    }

    public static void Call(string command, object? args = null) => Result(command, args);

    public static void Send(string command, object? args = null)
    {
        try { Result(command, args); } catch (CoreException) { }
    }
}
