// Stands in for the native core library goodrdp (shared/CONTRACT.md): the JSON command export.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace GoodRDPCore;

/// <summary>A refusal; the message is a sentence for the user.</summary>
public sealed class CoreError(string message) : Exception(message);

public static unsafe class Exports
{
    /// <summary>Held by every export and by the sessions' own timers.</summary>
    public static readonly object Gate = new();

    // Names are matched case-insensitively, as the program reads results.
    static readonly JsonNodeOptions names = new() { PropertyNameCaseInsensitive = true };

    [UnmanagedCallersOnly(EntryPoint = "GoodRDPCall")]
    public static byte* Call(byte* request)
    {
        JsonObject answer;
        lock (Gate)
        {
            try
            {
                var req = JsonNode.Parse(Marshal.PtrToStringUTF8((nint)request) ?? "", names) as JsonObject
                    ?? throw new CoreError("The request to the core wasn't a JSON object.");
                string cmd = req["cmd"] is JsonValue c && c.TryGetValue(out string? s) ? s : "";
                var args = req["args"] as JsonObject ?? new JsonObject(names);
                answer = new() { ["ok"] = true, ["result"] = Dispatch(cmd, args) };
            }
            catch (CoreError e) { answer = new() { ["ok"] = false, ["error"] = e.Message }; }
            catch (Exception e) { answer = new() { ["ok"] = false, ["error"] = "Something went wrong in GoodRDP's core: " + e.Message }; }
        }
        // An exception must never leave an export, so the answer is written outside the try only
        // once it exists.
        byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
        var p = (byte*)NativeMemory.Alloc((nuint)bytes.Length + 1);
        bytes.CopyTo(new Span<byte>(p, bytes.Length));
        p[bytes.Length] = 0;
        return p;
    }

    [UnmanagedCallersOnly(EntryPoint = "GoodRDPFree")]
    public static void Free(byte* p) => NativeMemory.Free(p);

    static JsonNode? Dispatch(string cmd, JsonObject args) =>
        Sessions.TryHandle(cmd, args, out var result) ? result : Config.Handle(cmd, args);
}
