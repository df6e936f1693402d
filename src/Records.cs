namespace GoodRDP;

// The core's data shapes (shared/CONTRACT.md), read case-insensitively from its camelCase JSON.

public sealed class InitResult
{
    public string Path { get; set; } = "";
    public FreeRDPStatus Freerdp { get; set; } = new();
    public string VersionLine { get; set; } = "";
}

public sealed class FreeRDPStatus
{
    public bool Ok { get; set; }
    public string What { get; set; } = "";
    public string? Detail { get; set; }
    public string? Version { get; set; }
}

public sealed class Schema
{
    public List<string> OverlayItems { get; set; } = new();
    public List<string> DefaultOverlayItems { get; set; } = new();
    public Dictionary<string, uint> Scancodes { get; set; } = new();
    public List<OptionDef> Options { get; set; } = new();
}

public sealed class OptionDef
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "text";
    public List<Choice>? Choices { get; set; }
    public string Default { get; set; } = "";
    public string Section { get; set; } = "";
    public string Help { get; set; } = "";
}

public sealed class Choice
{
    public string Value { get; set; } = "";
    public string Label { get; set; } = "";
}

public sealed class Tree
{
    public List<GroupItem>? Groups { get; set; }
    public List<ConnItem>? Connections { get; set; }
    public UIPrefs Ui { get; set; } = new();
}

public sealed class GroupItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Parent { get; set; } = "";
    public int Order { get; set; }
}

public sealed class ConnItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Host { get; set; } = "";
    public string Port { get; set; } = "";
    public string User { get; set; } = "";
}

public sealed class UIPrefs
{
    public string PopCloseAction { get; set; } = "";
    public string ReleaseKey { get; set; } = "";
    public string RecordDir { get; set; } = "";
    public int RecordFPS { get; set; }
    public bool RecordHidePointer { get; set; }
    public bool FocusClickToSession { get; set; }
    public string OverlaySize { get; set; } = "";
    public double OverlayAutoHide { get; set; }
    public bool OverlayPinned { get; set; }
    public List<string> OverlayItems { get; set; } = new();
    public double OverlayOffset { get; set; }

    public UIPrefs Clone()
    {
        var c = (UIPrefs)MemberwiseClone();
        c.OverlayItems = new(OverlayItems);
        return c;
    }
}

public sealed class ItemData
{
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
    public Dictionary<string, string>? Own { get; set; }
}

public sealed class SessionInfo
{
    public int Id { get; set; }
    public string Conn { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string State { get; set; } = "";
    public bool Connected { get; set; }
    public bool Ended { get; set; }
    public CertInfo? Cert { get; set; }
    public AuthInfo? Auth { get; set; }
    public double Rtt { get; set; }
    public double Fps { get; set; }
    public double InKbps { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string Security { get; set; } = "";
    public List<string>? Channels { get; set; }
    public string Recording { get; set; } = "";
    public bool HeldResize { get; set; }
    public string Quality { get; set; } = "";
    public int LogCount { get; set; }
    public Dictionary<string, string> Options { get; set; } = new();

    /// <summary>The effective value of a connection option, "" when unset.</summary>
    public string Option(string key) => Options.TryGetValue(key, out var v) ? v : "";
}

public sealed class CertInfo
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string CommonName { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string OldFingerprint { get; set; } = "";
    public bool Changed { get; set; }
}

public sealed class AuthInfo
{
    public string User { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Reason { get; set; } = "";
}

public sealed class LayoutAnswer
{
    public bool Own { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public bool Fullscreen { get; set; }
    public string Missing { get; set; } = "";
}

public sealed class Message
{
    public bool Ok { get; set; }
    public string Text { get; set; } = "";
}

public sealed class SessionDetail
{
    public SessionInfo Session { get; set; } = new();
    public string Quality { get; set; } = "";
    public List<string>? Reasons { get; set; }
    public List<string> Stats { get; set; } = new();
    public List<LogLine>? Log { get; set; }
}

public sealed class LogLine
{
    public string At { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class RDPResult
{
    public string File { get; set; } = "";
    public string Name { get; set; } = "";
    public string ConnID { get; set; } = "";
    public string Err { get; set; } = "";
    public List<string>? Notes { get; set; }
    public List<string>? Ignored { get; set; }
}

public sealed class LicenceEntry
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string License { get; set; } = "";
    public bool Bundled { get; set; }
    public string Where { get; set; } = "";
    public bool Optional { get; set; }
    public string Note { get; set; } = "";
    public string Url { get; set; } = "";
    public string LicenceText { get; set; } = "";
}

public sealed class Versions
{
    public string? Line { get; set; }
    public List<VersionComponent> Components { get; set; } = new();
}

public sealed class VersionComponent
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
}
