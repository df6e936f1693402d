/*
 * Runs sessions started through Core and checks what the program sees of them: pixels copied by
 * FrameBuffer after input sent through Go, buffer reallocation on resize, the certificate and
 * sign-in prompts, the log and statistics, clipboard hand-off, and recording and screenshots
 * cropped to a region. Most tests call Connect to get a session past its prompts, while the prompt
 * tests call "connect" directly and answer each prompt themselves.
 */
using Xunit;

namespace GoodRDP.Tests;

// Sessions of the stand-in core, driven through Core, Go and FrameBuffer as the program drives them.
public class SessionTests : CoreTest
{
    [Fact]
    public void TheFirstUpdateCopiesTheWholeFrameAndLaterOnesOnlyWhatChanged()
    {
        int id = Connect(SaveConn("Server", "srv", own: new() { ["width"] = "320", ["height"] = "200" }));
        var fb = new FrameBuffer();
        Assert.True(fb.Update(id));
        // The first update copies a 320×200 frame and sets the generation to 1, and the frame must
        // not be all zero bytes.
        Assert.Equal((320, 200, 1), (fb.Width, fb.Height, fb.Generation));
        var before = fb.Bitmap!.GetPixelBytes();
        Assert.Contains(before, b => b != 0);
        // With nothing changed since, a second update reports no copy.
        Assert.False(fb.Update(id));

        Go.GoodRDPMouse(id, 100, 50, 1, 0);
        // A mouse event at 100,50 makes the next update copy again.
        Assert.True(fb.Update(id));
        var after = fb.Bitmap!.GetPixelBytes();
        // Four bytes per pixel on rows 320 pixels wide, so for example (100, 50) starts at (50 ×
        // 320 + 100) × 4 = 64400.
        int Pixel(int x, int y) => (y * 320 + x) * 4;
        Assert.NotEqual(before[Pixel(100, 50)..(Pixel(100, 50) + 4)], after[Pixel(100, 50)..(Pixel(100, 50) + 4)]);
        // i / 4 % 320 is the pixel's x and i / 4 / 320 its y; every pixel more than 8 away from
        // (100, 50) on either axis must be unchanged, so only the area near the pointer was
        // copied.
        for (int i = 0; i < after.Length; i += 4)
            if (Math.Abs(i / 4 % 320 - 100) > 8 || Math.Abs(i / 4 / 320 - 50) > 8)
                Assert.Equal(before[i..(i + 4)], after[i..(i + 4)]);
    }

    [Fact]
    public void ANewSizeReallocatesTheBuffer()
    {
        int id = Connect(SaveConn("Server", "srv"));
        var fb = new FrameBuffer();
        fb.Update(id);
        Core.Call("resize", new { id, w = 640, h = 480 });
        // After resize the next update must report a copy and the bitmap has the new 640×480 size,
        // matching what the session reports.
        Assert.True(fb.Update(id));
        Assert.Equal((640u, 480u), (fb.Bitmap!.SizeInPixels.Width, fb.Bitmap.SizeInPixels.Height));
        Assert.Equal((640, 480), (Session(id).Width, Session(id).Height));
    }

    [Fact]
    public void TheCertificateIsAskedUntilTrustedAndAgainWhenItChanges()
    {
        string conn = SaveConn("Server", "srv");
        int first = Core.Get<Started>("connect", new { id = conn }).Id;
        var cert = Session(first).Cert!;
        // The first connect asks about the certificate for srv on port 3389, the port used when
        // none is set, and it is not marked as changed.
        Assert.Equal(("srv", 3389, false), (cert.Host, cert.Port, cert.Changed));
        Core.Call("answerCert", new { id = first, answer = "trust" });
        // Trusting moves the session on to the sign-in prompt.
        Assert.NotNull(Session(first).Auth);

        int second = Core.Get<Started>("connect", new { id = conn }).Id;
        // A second connect to the same connection asks nothing, because the certificate is now
        // trusted.
        Assert.Null(Session(second).Cert);
        Core.Call("saveConn", new { id = conn, group = "", name = "Server", own = new { host = "other" } });
        var changed = Core.Get<Started>("connect", new { id = conn }).Id;
        // After the host changes, the next connect marks the certificate as changed and shows the
        // first fingerprint as the old one.
        Assert.Equal((true, cert.Fingerprint), (Session(changed).Cert!.Changed, Session(changed).Cert!.OldFingerprint));
        Core.Call("answerCert", new { id = changed, answer = "reject" });
        // Rejecting ends the session as Failed and clears the prompt.
        Assert.Equal(("Failed", true, null), (Session(changed).State, Session(changed).Ended, Session(changed).Cert));
    }

    [Fact]
    public void ACancelledSignInFailsAndARememberedPasswordSkipsIt()
    {
        string conn = SaveConn("Server", "srv", own: new() { ["user"] = "bob", ["domain"] = "CORP" });
        int id = Core.Get<Started>("connect", new { id = conn }).Id;
        Core.Call("answerCert", new { id, answer = "trust" });
        // The sign-in prompt is filled in with the user and domain from the connection's options.
        Assert.Equal(("bob", "CORP"), (Session(id).Auth!.User, Session(id).Auth!.Domain));
        Core.Call("answerAuth", new { id, ok = false });
        // Cancelling the sign-in fails the session.
        Assert.Equal("Failed", Session(id).State);

        int again = Core.Get<Started>("reconnect", new { id }).Id;
        // Reconnect starts a new session under a new id and drops the failed one from the list.
        Assert.DoesNotContain(Core.Get<List<SessionInfo>>("sessions"), s => s.Id == id);
        Core.Call("answerAuth", new { id = again, ok = true, user = "bob", password = "pw", domain = "CORP", remember = true });
        Assert.True(Session(again).Connected);
        int third = Core.Get<Started>("connect", new { id = conn }).Id;
        // The certificate was trusted and the password remembered, so a later connect is connected
        // without a prompt.
        Assert.True(Session(third).Connected);
    }

    [Fact]
    public void TheLogAndStatsComeFromWhatTheSessionDid()
    {
        int id = Connect(SaveConn("Server", "srv", own: new() { ["redirect_clipboard"] = "true", ["audio"] = "local" }));
        Core.Call("combo", new { ids = new[] { id }, keys = new[] { "LeftCtrl", "LeftAlt", "Delete" } });
        var fb = new FrameBuffer();
        fb.Update(id);
        var d = Core.Get<SessionDetail>("detail", new { id });
        Assert.Contains(d.Log!, l => l.Text.Contains("Ctrl+Alt+Del"));
        Assert.Equal(d.Log!.Count, d.Session.LogCount);
        // redirect_clipboard and local audio give the cliprdr and rdpsnd channels, in that order.
        Assert.Equal(["cliprdr", "rdpsnd"], d.Session.Channels);
        // One frame update is enough for nonzero frame rate and incoming bit rate.
        Assert.True(d.Session.Fps >= 1 && d.Session.InKbps > 0);
        // An unknown key name makes the whole combo fail.
        Assert.Throws<CoreException>(() => Core.Call("combo", new { ids = new[] { id }, keys = new[] { "NoSuchKey" } }));
    }

    [Fact]
    public void TextCopiedInTheSessionReachesTheLocalClipboardOnce()
    {
        int id = Connect(SaveConn("Server", "srv", own: new() { ["redirect_clipboard"] = "true" }));
        // Each character of "hi" is sent as a press followed by a release.
        foreach (char c in "hi")
        {
            Go.GoodRDPKey(id, 1, 0, 0x80000000u | c);
            Go.GoodRDPKey(id, 0, 0, 0x80000000u | c);
        }
        foreach (uint sc in new uint[] { 0x1D, 0x2E }) Go.GoodRDPKey(id, 1, 0, sc);  // Ctrl+C, as the hook sends it
        Assert.Equal("hi", Core.Get<string>("clipboard", new { local = "" }));
        // The copied text is handed over once; asking again gives null.
        Assert.Null(Core.Get<string>("clipboard", new { local = "" }));
    }

    [Fact]
    public void RecordingHoldsTheSizeAndScreenshotsAreCroppedToTheRegion()
    {
        var ui = Tree().Ui;
        ui.RecordDir = Dir;
        // Recordings and screenshots go under the test's own Dir.
        Core.Call("setUI", ui);
        int id = Connect(SaveConn("Server", "srv"));
        Core.Call("region", new { id, x = 10, y = 20, w = 64, h = 32 });
        // Recording starts with a 64×32 region set at 10,20.
        Assert.True(Core.Get<Message>("record", new { id }).Ok);
        Core.Call("resize", new { id, w = 800, h = 600 });
        // A resize during recording is held, not applied.
        Assert.True(Session(id).HeldResize);
        Thread.Sleep(300);
        // The second record call stops the recording and saves it; the held size is then applied,
        // giving 800×600 with nothing held.
        var saved = Core.Get<Message>("record", new { id });
        Assert.StartsWith("Saved ", saved.Text);
        Assert.Equal((800, 600, false), (Session(id).Width, Session(id).Height, Session(id).HeldResize));

        Core.Call("screenshot", new { id });
        Assert.StartsWith("Screenshot saved to ", Core.Get<List<Message>>("messages").Last().Text);
        // Every PNG under Dir, including any the recording left in subfolders, is checked.
        var png = Directory.GetFiles(Dir, "*.png", SearchOption.AllDirectories).Select(File.ReadAllBytes).ToList();
        Assert.NotEmpty(png);
        // IHDR: width and height, big-endian, at bytes 16 and 20.
        Assert.All(png, p => Assert.Equal((64, 32), (p[16] << 24 | p[17] << 16 | p[18] << 8 | p[19], p[20] << 24 | p[21] << 16 | p[22] << 8 | p[23])));
    }
}
