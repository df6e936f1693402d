// Stands in for the native core's schema (shared/CONTRACT.md "Schema"): the connection options, the
// full-screen bar's items, the key names the program sends and the defaults of the [ui] table.
using System.Text.Json.Nodes;

namespace GoodRDPCore;

/// <summary>One connection option; values are strings, "true"/"false" for a bool.</summary>
sealed record Opt(string Key, string Label, string Kind, string Default, string Section, string Help, params (string Value, string Label)[] Choices);

static class Schema
{
    // Every connection setting but the name and the group; the sessions derive their channels from
    // redirect_clipboard (cliprdr), audio (rdpsnd), drives (rdpdr) and microphone (audin).
    public static readonly Opt[] Options =
    [
        new("host", "Computer", "text", "", "Connection", "Name or IP address of the remote computer."),
        new("port", "Port", "number", "3389", "Connection", "The remote computer's RDP port."),
        new("security", "Security", "choice", "auto", "Connection", "How the connection is protected. Automatic suits almost every server.",
            ("auto", "Automatic"), ("nla", "Network Level Authentication"), ("tls", "TLS"), ("rdp", "Standard RDP (old servers)")),
        new("user", "User name", "text", "", "Sign-in", "Leave it empty to be asked when connecting."),
        new("domain", "Domain", "text", "", "Sign-in", "Only for domain accounts."),
        new("remember_password", "Remember the password", "bool", "true", "Sign-in", "Until GoodRDP closes; passwords are never written to disk."),
        new("width", "Width", "number", "", "Display", "Remote desktop width in pixels. Leave it empty to follow the window."),
        new("height", "Height", "number", "", "Display", "Remote desktop height in pixels. Leave it empty to follow the window."),
        new("view_scale", "Scaling", "choice", "", "Display", "How the remote desktop fits the window.",
            ("fit", "Fit"), ("100", "Actual size (100%)"), ("stretch", "Stretch to fill")),
        new("gfx", "Graphics pipeline", "bool", "true", "Display", "Faster drawing with modern codecs."),
        new("codec", "Codec", "choice", "avc420", "Display", "Used with the graphics pipeline.",
            ("avc444", "AVC444 (H.264, sharpest text)"), ("avc420", "AVC420 (H.264)"), ("rfx", "RemoteFX"), ("progressive", "Progressive")),
        new("redirect_clipboard", "Share the clipboard", "bool", "true", "Devices", "Copy and paste between this computer and the session."),
        new("audio", "Sound", "choice", "local", "Devices", "Where the remote computer's sound plays.",
            ("local", "On this computer"), ("remote", "On the remote computer"), ("off", "Nowhere")),
        new("microphone", "Microphone", "bool", "false", "Devices", "Let the session use this computer's microphone."),
        new("drives", "Share drives", "bool", "false", "Devices", "Make this computer's drives available in the session."),
    ];

    public static Opt? Find(string key) => Options.FirstOrDefault(o => o.Key == key);

    /// <summary>Set-1 scancodes, 0x100 for extended keys: the release keys, the send-keys menu and Ctrl+Alt+Del.</summary>
    public static readonly Dictionary<string, uint> Scancodes = new()
    {
        ["RightCtrl"] = 0x11D, ["RightAlt"] = 0x138, ["ScrollLock"] = 0x46, ["Pause"] = 0x45,
        ["LeftCtrl"] = 0x1D, ["LeftAlt"] = 0x38, ["LeftShift"] = 0x2A, ["LeftWin"] = 0x15B,
        ["Delete"] = 0x153, ["Tab"] = 0x0F, ["F4"] = 0x3E, ["L"] = 0x26, ["Escape"] = 0x01, ["PrintScreen"] = 0x137,
    };

    static readonly string[] barItems =
        ["pin", "session", "quality", "sep", "keys", "ctrlaltdel", "record", "screenshot", "grid", "scale", "minimise", "exit_fullscreen", "disconnect", "release_input"];
    static readonly string[] defaultBar =
        ["pin", "session", "quality", "sep", "keys", "ctrlaltdel", "record", "screenshot", "sep", "grid", "scale", "sep", "minimise", "exit_fullscreen", "disconnect"];

    /// <summary>A new file's [ui] table; each value's type is the one the field keeps.</summary>
    public static JsonObject DefaultUI() => new()
    {
        ["popCloseAction"] = "", ["releaseKey"] = "RightCtrl", ["recordDir"] = "", ["recordFPS"] = 30,
        ["recordHidePointer"] = false, ["focusClickToSession"] = false, ["overlaySize"] = "standard",
        ["overlayAutoHide"] = 2.0, ["overlayPinned"] = false, ["overlayItems"] = Strings(defaultBar), ["overlayOffset"] = 0.5,
    };

    public static JsonArray Strings(IEnumerable<string> s) => new(s.Select(x => (JsonNode?)x).ToArray());

    public static JsonObject Json()
    {
        var codes = new JsonObject();
        foreach (var (k, v) in Scancodes) codes[k] = v;
        var opts = new JsonArray();
        foreach (var o in Options)
            opts.Add((JsonNode)new JsonObject
            {
                ["key"] = o.Key, ["label"] = o.Label, ["kind"] = o.Kind, ["default"] = o.Default, ["section"] = o.Section, ["help"] = o.Help,
                ["choices"] = o.Choices.Length == 0 ? null
                    : new JsonArray(o.Choices.Select(c => (JsonNode?)new JsonObject { ["value"] = c.Value, ["label"] = c.Label }).ToArray()),
            });
        return new() { ["overlayItems"] = Strings(barItems), ["defaultOverlayItems"] = Strings(defaultBar), ["scancodes"] = codes, ["options"] = opts };
    }
}
