// Stands in for one remote desktop session of the native core. No server is reached: the session walks
// through the certificate and sign-in steps on the user's answers, paints its own desktop from the input
// it gets, and measures what it really hands the program.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GoodRDPCore;

sealed class Session
{
    static ulong cursorSerials;
    static double Now => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
    const int Band = 28; // the strip along the bottom that holds a bar per key pressed

    public readonly int Id;
    public readonly string Conn, Name;
    readonly Dictionary<string, string> opts;
    string State = "Connecting";
    bool ended, certAsked, authAsked;
    JsonObject? cert, auth;
    string user, domain;
    readonly List<(string At, string Text)> log = new();

    // The desktop: BGRA pixels (null until connected) and the union of changes since the last copy.
    int w, h;
    byte[]? pix;
    int dx0, dy0, dx1, dy1;
    readonly List<(int X, int Y, uint C)> marks = new();
    readonly List<uint> keys = new();
    readonly HashSet<uint> held = new();
    int buttons, px, py;
    public ulong CursorSerial;
    string typed = "";
    public string Clip = "";
    public bool ClipNew;
    public (int X, int Y, int W, int H)? Region;
    (int W, int H)? heldSize;
    Recorder? rec;

    // What was really copied to the program, and when the oldest input not yet shown arrived.
    readonly Queue<(double T, long Bytes)> copies = new();
    long frames, bytes;
    double rtt, inputAt, connectedAt;

    public Session(int id, string conn, Dictionary<string, string> opts)
    {
        Id = id;
        Conn = conn;
        this.opts = opts;
        Name = Config.ConnName(conn) ?? conn;
        user = Opt("user");
        domain = Opt("domain");
        w = Size("width", 1280);
        h = Size("height", 800);
        Log($"Connecting to {Host}:{Port}" + (user == "" ? "" : " as " + Who));
        Advance();
    }

    string Opt(string k) => opts.TryGetValue(k, out var v) ? v : "";
    int Size(string k, int fallback) => int.TryParse(Opt(k), out var v) && v > 0 ? v : fallback;
    string Host => Opt("host");
    int Port => int.TryParse(Opt("port"), out var p) && p > 0 ? p : 3389;
    string Who => domain == "" ? user : domain + "\\" + user;
    bool Connected => State == "Connected";
    void Log(string text) => log.Add((DateTime.Now.ToString("HH:mm:ss"), text));

    IEnumerable<string> Channels()
    {
        if (Opt("redirect_clipboard") == "true") yield return "cliprdr";
        if (Opt("audio") is "local" or "true") yield return "rdpsnd";
        if (Opt("drives") == "true") yield return "rdpdr";
        if (Opt("microphone") == "true") yield return "audin";
    }

    // ---------- connecting: each step waits for its answer, then the next one runs

    void Advance()
    {
        if (cert != null || auth != null || ended || Connected) return;
        if (!certAsked)
        {
            certAsked = true;
            // The fingerprint is a SHA-256 of the "host:port" text rather than of any certificate,
            // so the same host and port always give the same value; a real RDP server's
            // fingerprint comes from the certificate it presents during the TLS handshake.
            string fp = string.Join(":", SHA256.HashData(Encoding.UTF8.GetBytes($"{Host}:{Port}")).Select(b => b.ToString("X2")));
            string old = Config.TrustedFingerprint(Conn);
            Log("Server certificate SHA-256 " + fp);
            if (old != fp)
            {
                // A server's own RDP certificate is self-signed: issued to and by its name.
                cert = new() { ["host"] = Host, ["port"] = Port, ["commonName"] = Host, ["subject"] = "CN=" + Host,
                    ["issuer"] = "CN=" + Host, ["fingerprint"] = fp, ["oldFingerprint"] = old, ["changed"] = old != "" };
                Log(old == "" ? "The certificate isn't trusted yet: waiting for your answer"
                    : "The certificate differs from the one you trusted: waiting for your answer");
                return;
            }
            Log("The certificate is the one you trusted");
        }
        if (!authAsked)
        {
            authAsked = true;
            if (Config.Password(Conn) == null)
            {
                auth = new() { ["user"] = user, ["domain"] = domain, ["reason"] = "" };
                Log("No password is remembered: waiting for you to sign in");
                return;
            }
            Log($"Signing in as {Who} with the remembered password");
        }
        // The connection succeeds as soon as the certificate and sign-in steps are answered, with
        // no network step, so a host that can't be reached or a wrong port never makes it fail,
        // unlike a real RDP connection.
        State = "Connected";
        connectedAt = Now;
        pix = new byte[w * h * 4];
        Paint();
        CursorSerial = ++cursorSerials;
        var ch = string.Join(", ", Channels());
        Log($"Connected: {w}×{h}, security {Opt("security")}" + (ch == "" ? "" : ", channels " + ch));
    }

    public void AnswerCert(string answer)
    {
        if (cert == null) throw new CoreError("This session isn't waiting for an answer about a certificate.");
        string fp = (string)cert["fingerprint"]!;
        cert = null;
        switch (answer)
        {
            case "once": Log("Certificate accepted for this connection only"); break;
            case "trust": Config.Trust(Conn, fp); Log("Certificate trusted and remembered for this connection"); break;
            default: Fail("You didn't trust the server's certificate, so the connection was cancelled"); return;
        }
        Advance();
    }

    public void AnswerAuth(bool ok, string u, string password, string d, bool remember)
    {
        if (auth == null) throw new CoreError("This session isn't waiting for you to sign in.");
        if (!ok) { auth = null; Fail("Sign-in was cancelled"); return; }
        // Only an empty password is refused here; any other password is accepted without being
        // checked, whereas a real server verifies the credentials and can reject them.
        if (password == "")
        {
            // The question stays open, now with the server's reason.
            auth = new() { ["user"] = u, ["domain"] = d, ["reason"] = "The server refused an empty password. Enter the password for " + (u == "" ? "your account." : u + ".") };
            Log("The server refused an empty password");
            return;
        }
        auth = null;
        user = u;
        domain = d;
        if (remember) Config.RememberPassword(Conn, password);
        Log($"Signing in as {Who}" + (remember ? "; the password is remembered until GoodRDP closes" : ""));
        Advance();
    }

    void Fail(string why)
    {
        State = "Failed";
        ended = true;
        cert = auth = null;
        Log(why);
    }

    public void End(string why)
    {
        if (ended) return;
        StopRecording();
        State = "Disconnected";
        ended = true;
        cert = auth = null;
        Log(why);
    }

    // ---------- the desktop

    uint Background()
    {
        uint x = 2166136261; // FNV-1a of the connection id: each connection keeps its own colour
        foreach (char c in Conn) x = (x ^ c) * 16777619;
        return 0xFF000000 | (0x30 + (x & 0x5F)) << 16 | (0x30 + (x >> 8 & 0x5F)) << 8 | (0x30 + (x >> 16 & 0x5F));
    }

    void Paint()
    {
        Fill(0, 0, w, h, Background());
        Fill(0, h - Band, w, Band, 0xFF202020);
        foreach (var m in marks) Fill(m.X - 4, m.Y - 4, 8, 8, m.C);
        for (int i = Math.Max(0, keys.Count - PerRow); i < keys.Count; i++) Bar(i);
    }

    int PerRow => Math.Max(1, (w - 8) / 8);

    void Bar(int i)
    {
        // Bars take their slots in turn, the newest replacing the oldest once the row is full.
        int x = 4 + i % PerRow * 8, sc = (int)(keys[i] & 0xFF), bh = 6 + sc % 17;
        Fill(x, h - Band, 8, Band, 0xFF202020);
        Fill(x + 1, h - 4 - bh, 6, bh, keys[i] >= 0x80000000 ? 0xFFF0C040u : (keys[i] & 0x100) != 0 ? 0xFF60B0FFu : 0xFFE8E8E8u);
    }

    void Fill(int x, int y, int fw, int fh, uint c)
    {
        int x0 = Math.Max(x, 0), y0 = Math.Max(y, 0), x1 = Math.Min(x + fw, w), y1 = Math.Min(y + fh, h);
        if (pix == null || x1 <= x0 || y1 <= y0) return;
        var p = MemoryMarshal.Cast<byte, uint>(pix.AsSpan());
        for (int r = y0; r < y1; r++) p.Slice(r * w + x0, x1 - x0).Fill(c);
        if (dx1 <= dx0) (dx0, dy0, dx1, dy1) = (x0, y0, x1, y1);
        else (dx0, dy0, dx1, dy1) = (Math.Min(dx0, x0), Math.Min(dy0, y0), Math.Max(dx1, x1), Math.Max(dy1, y1));
    }

    public unsafe int Frame(byte* buf, int stride, int* fw, int* fh, int* dirty)
    {
        if (pix == null) return 0;
        // The caller's next copy after it takes a new size gets the whole frame.
        if (*fw != w || *fh != h) { *fw = w; *fh = h; (dx0, dy0, dx1, dy1) = (0, 0, w, h); return 2; }
        if (dx1 <= dx0 || buf == null) return 0;
        int row = (dx1 - dx0) * 4;
        fixed (byte* src = pix)
            for (int r = dy0; r < dy1; r++)
                Buffer.MemoryCopy(src + ((long)r * w + dx0) * 4, buf + (long)r * stride + dx0 * 4, row, row);
        dirty[0] = dx0; dirty[1] = dy0; dirty[2] = dx1 - dx0; dirty[3] = dy1 - dy0;
        long n = (long)row * (dy1 - dy0);
        dx0 = dx1 = 0;
        double now = Now;
        copies.Enqueue((now, n));
        frames++;
        bytes += n;
        Trim();
        // The round trip: from the first input not yet shown to the copy that shows it, smoothed as TCP does.
        if (inputAt > 0)
        {
            rtt = rtt == 0 ? now - inputAt : rtt * 0.875 + (now - inputAt) * 0.125;
            inputAt = 0;
        }
        return 1;
    }

    public void Resize(int nw, int nh)
    {
        // A connection with both a width and a height keeps that size.
        if (nw <= 0 || nh <= 0 || ended || Opt("width") != "" && Opt("height") != "") return;
        if (rec != null) heldSize = nw == w && nh == h ? null : (nw, nh);
        else SetSize(nw, nh);
    }

    void SetSize(int nw, int nh)
    {
        if (nw == w && nh == h) return;
        (w, h) = (nw, nh);
        if (pix == null) return;
        pix = new byte[w * h * 4];
        Paint();
        Log($"Desktop resized to {w}×{h}");
    }

    // ---------- input

    const string Letters = "1234567890-=\0\0qwertyuiop[]\0\0asdfghjkl;'`\0\\zxcvbnm,./"; // scancodes 0x02..0x35, US layout

    public void Key(bool down, bool repeat, uint sc)
    {
        if (!Connected) return;
        if (!down) { held.Remove(sc); return; }
        held.Add(sc);
        bool ctrl = held.Contains(0x1D) || held.Contains(0x11D), alt = held.Contains(0x38) || held.Contains(0x138);
        bool shift = held.Contains(0x2A) || held.Contains(0x36);
        if (!repeat)
        {
            keys.Add(sc);
            Bar(keys.Count - 1);
            Input();
        }
        char ch = sc >= 0x80000000 ? (char)(sc & 0xFFFF) : sc == 0x39 ? ' ' : sc is >= 0x02 and <= 0x35 ? Letters[(int)sc - 2] : '\0';
        if (sc is 0x53 or 0x153 && ctrl && alt) Log("Ctrl+Alt+Del sent to the session");
        else if (ctrl && sc == 0x2E && typed != "")
        {
            Clip = typed;
            ClipNew = Channels().Contains("cliprdr");
            Log($"Copied {typed.Length} characters in the session");
        }
        else if (ctrl && sc == 0x2F) typed += Clip;
        else if (sc is 0x1C or 0x11C) typed = "";
        else if (sc == 0x0E) typed = typed[..Math.Max(0, typed.Length - 1)];
        else if (!ctrl && !alt && ch != '\0') typed += shift ? char.ToUpperInvariant(ch) : ch;
    }

    public void Mouse(int x, int y, int b)
    {
        if (!Connected) return;
        (px, py) = (x, y);
        int pressed = b & ~buttons;
        buttons = b;
        if (pressed == 0) return;
        uint c = (pressed & 1) != 0 ? 0xFFFFFFFF : (pressed & 2) != 0 ? 0xFF101010 : 0xFFFFD000;
        marks.Add((x, y, c));
        Fill(x - 4, y - 4, 8, 8, c);
        Input();
    }

    void Input()
    {
        if (inputAt == 0) inputAt = Now;
    }

    public void SetClip(string local)
    {
        if (Connected && Channels().Contains("cliprdr")) Clip = local;
    }

    // ---------- what the program shows

    void Trim()
    {
        double t = Now - 1000;
        while (copies.Count > 0 && copies.Peek().T < t) copies.Dequeue();
    }

    double Fps { get { Trim(); return copies.Count; } }
    double Kbps { get { Trim(); return Math.Round(copies.Sum(c => c.Bytes) * 8 / 1000.0, 1); } }
    string Quality => rtt < 80 ? "Good" : rtt < 200 ? "Fair" : "Poor";

    string Reason() => rtt == 0
        ? "No round trip measured yet: it is timed from your next click or key press to the picture that shows it."
        : $"The round trip takes {rtt:0} ms, " + Quality switch
        {
            "Good" => "so the desktop answers at once.",
            "Fair" => "so typing and pointing may lag a little.",
            _ => "so expect clear lag when typing and pointing.",
        };

    static JsonArray Strings(IEnumerable<string> xs) => new(xs.Select(x => (JsonNode?)x).ToArray());

    public JsonObject Info() => new()
    {
        ["id"] = Id, ["conn"] = Conn, ["name"] = Name, ["host"] = Host, ["state"] = State, ["connected"] = Connected,
        ["ended"] = ended, ["cert"] = cert?.DeepClone(), ["auth"] = auth?.DeepClone(), ["rtt"] = Math.Round(rtt, 1),
        ["fps"] = Fps, ["inKbps"] = Kbps, ["width"] = w, ["height"] = h, ["security"] = Opt("security"),
        ["channels"] = Strings(Channels()), ["recording"] = rec?.Dir ?? "", ["heldResize"] = heldSize != null,
        ["quality"] = Quality, ["logCount"] = log.Count,
        ["options"] = new JsonObject(opts.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
    };

    public JsonObject Detail()
    {
        var stats = new List<string>();
        if (Connected) stats.Add($"Connected for {TimeSpan.FromMilliseconds(Now - connectedAt):h\\:mm\\:ss}");
        stats.Add($"Last second: {Fps:0} frames, {Kbps:0} kbit/s");
        stats.Add($"Since connecting: {frames} frames, {bytes / 1048576.0:0.0} MB of picture");
        stats.Add($"Input: key presses {keys.Count}, clicks {marks.Count}");
        if (rec != null) stats.Add($"Recording: {rec.Frames} frames so far");
        return new()
        {
            ["session"] = Info(), ["quality"] = Quality, ["reasons"] = Strings([Reason()]), ["stats"] = Strings(stats),
            ["log"] = new JsonArray(log.Select(l => (JsonNode?)new JsonObject { ["at"] = l.At, ["text"] = l.Text }).ToArray()),
        };
    }

    // ---------- recording and screenshots

    /// <summary>A copy of the picture cropped to the region, with the pointer drawn in when asked.</summary>
    public (byte[] Pix, int W, int H) Crop(bool pointer)
    {
        var (x, y, cw, ch) = (0, 0, w, h);
        if (Region is { } g)
        {
            int x0 = Math.Clamp(g.X, 0, w), y0 = Math.Clamp(g.Y, 0, h), x1 = Math.Clamp(g.X + g.W, 0, w), y1 = Math.Clamp(g.Y + g.H, 0, h);
            if (x1 > x0 && y1 > y0) (x, y, cw, ch) = (x0, y0, x1 - x0, y1 - y0);
        }
        var o = new byte[cw * ch * 4];
        for (int r = 0; r < ch; r++) Array.Copy(pix!, ((y + r) * w + x) * 4, o, r * cw * 4, cw * 4);
        if (pointer)
            for (int r = 0; r < 12; r++)
                for (int c = 0; c <= r / 2; c++)
                {
                    int X = px + c - x, Y = py + r - y;
                    if (X >= 0 && X < cw && Y >= 0 && Y < ch)
                        BinaryPrimitives.WriteUInt32LittleEndian(o.AsSpan((Y * cw + X) * 4), c == 0 || c == r / 2 || r == 11 ? 0xFF000000 : 0xFFFFFFFF);
                }
        return (o, cw, ch);
    }

    string FileName() =>
        string.Concat(Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + $" {DateTime.Now:yyyy-MM-dd HH.mm.ss}";

    static JsonObject Message(bool ok, string text) => new() { ["ok"] = ok, ["text"] = text };

    public JsonObject ToggleRecording()
    {
        if (rec != null)
        {
            string dir = rec.Dir;
            return Message(true, $"Saved {StopRecording()} frames to {dir}");
        }
        if (!Connected) throw new CoreError("Only a connected session can be recorded.");
        string to = Path.Combine(Config.RecordDir, FileName());
        try { Directory.CreateDirectory(to); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new CoreError("Couldn't start recording: " + e.Message); }
        rec = new Recorder(this, to, Config.RecordFps, Config.RecordHidePointer);
        Log("Recording to " + to);
        return Message(true, "Recording to " + to);
    }

    int StopRecording()
    {
        if (rec == null) return 0;
        int n = rec.Stop();
        Log($"Saved {n} frames to {rec.Dir}");
        rec = null;
        if (heldSize is { } s) { heldSize = null; SetSize(s.W, s.H); }
        return n;
    }

    public void RecordingFailed(Recorder r, string why)
    {
        if (rec != r) return;
        Config.Toast(false, "Recording stopped: " + why);
        StopRecording();
    }

    public void Screenshot()
    {
        if (pix == null) { Config.Toast(false, "There's no picture to save yet"); return; }
        var (p, cw, ch) = Crop(!Config.RecordHidePointer);
        try
        {
            Directory.CreateDirectory(Config.RecordDir);
            string f = Path.Combine(Config.RecordDir, FileName());
            string file = f + ".png";
            for (int i = 2; File.Exists(file); i++) file = $"{f} ({i}).png";
            File.WriteAllBytes(file, Png.Encode(p, cw, ch));
            Config.Toast(true, "Screenshot saved to " + file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Config.Toast(false, "Couldn't save the screenshot: " + e.Message);
        }
    }
}

/// <summary>Writes a session's picture as numbered PNG files at a fixed rate.</summary>
sealed class Recorder
{
    public readonly string Dir;
    public int Frames;
    readonly Session s;
    readonly bool pointer;
    readonly Timer timer;
    readonly object io = new();
    bool stopped;

    public Recorder(Session s, string dir, int fps, bool hidePointer)
    {
        this.s = s;
        Dir = dir;
        pointer = !hidePointer;
        timer = new Timer(_ => Tick(), null, 0, 1000 / Math.Max(1, fps));
    }

    void Tick()
    {
        // The picture is taken under the gate; encoding and writing happen outside it, so the program
        // isn't held up. A tick that finds the previous frame still being written is skipped.
        (byte[] Pix, int W, int H) f;
        lock (Exports.Gate)
        {
            if (stopped || !Monitor.TryEnter(io)) return;
            f = s.Crop(pointer);
        }
        string? err = null;
        try
        {
            File.WriteAllBytes(Path.Combine(Dir, $"frame{Frames + 1:D5}.png"), Png.Encode(f.Pix, f.W, f.H));
            Frames++;
        }
        catch (Exception e) { err = e.Message; }
        finally { Monitor.Exit(io); }
        if (err != null) lock (Exports.Gate) s.RecordingFailed(this, err);
    }

    /// <summary>Under the gate: no frame is taken after this, and the one being written is finished.</summary>
    public int Stop()
    {
        stopped = true;
        timer.Dispose();
        lock (io) return Frames;
    }
}
