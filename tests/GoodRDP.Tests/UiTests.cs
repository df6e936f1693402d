/*
 * Checks the texts that Ui's static helpers build for tabs, the status bar and prompts, using
 * SessionInfo values made in the test with no core running. Connected gives a connected 1920×1080
 * NLA session at 30 fps and 640 kbit/s, and each test changes only the fields it checks.
 */
using System.Runtime.CompilerServices;
using Xunit;

namespace GoodRDP.Tests;

// The texts that the tabs, the status bar and the prompts show.
public class UiTests
{
    /// <summary>
    /// The change callback runs after the defaults are set, so a test can override any of them.
    /// </summary>
    static SessionInfo Connected(Action<SessionInfo>? change = null)
    {
        var s = new SessionInfo
        {
            State = "Connected", Connected = true, Host = "srv", Security = "nla",
            Width = 1920, Height = 1080, Fps = 30, InKbps = 640,
        };
        change?.Invoke(s);
        return s;
    }

    // App can't be constructed off Windows; StatusRight only reads its prefs.
    static App AppWithReleaseKey(string key)
    {
        // GetUninitializedObject skips every constructor, so Tree is the only member set and
        // nothing else of App may be touched.
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
        app.Tree = new Tree { Ui = new UIPrefs { ReleaseKey = key } };
        return app;
    }

    [Fact]
    public void StateText_PromptsWinOverTheState()
    {
        var s = new SessionInfo { State = "Failed", Cert = new CertInfo(), Auth = new AuthInfo() };
        // A certificate prompt outranks a sign-in prompt, and both outrank the Failed state.
        Assert.Equal("Checking certificate", Ui.StateText(s));
        s.Cert = null;
        Assert.Equal("Waiting for sign-in", Ui.StateText(s));
        s.Auth = null;
        // Failed is shown as "Couldn't connect", while Reconnecting is shown as it is.
        Assert.Equal("Couldn't connect", Ui.StateText(s));
        s.State = "Reconnecting";
        Assert.Equal("Reconnecting", Ui.StateText(s));
    }

    [Fact]
    public void Subtitle_NamesSecurityRoundTripAndRecording()
    {
        // The round trip is left out until the session is connected.
        Assert.Equal("Connecting", Ui.Subtitle(new SessionInfo { State = "Connecting", Rtt = 40 }));
        // Worked case: an Rtt of 23.6 rounds to 24 ms, and any Recording value adds "Recording";
        // the security "nla" is shown as NLA.
        Assert.Equal("Connected · NLA · 24 ms · Recording", Ui.Subtitle(Connected(s => { s.Rtt = 23.6; s.Recording = "x"; })));
        // With no round trip and no recording, only the state and security are shown.
        Assert.Equal("Connected · NLA", Ui.Subtitle(Connected()));
    }

    [Fact]
    public void StatusLeft_ShowsHostUntilConnected() =>
        Assert.Equal("srv", Ui.StatusLeft(new SessionInfo { Host = "srv", State = "Connecting" }, 1));

    [Fact]
    public void StatusLeft_ShowsScaleOnlyPastOnePercent()
    {
        // Worked case: a scale of 1.005 is within one percent of 1 and is left out, while 1.25 is
        // shown as "@ 125%".
        Assert.StartsWith("1920×1080  ·", Ui.StatusLeft(Connected(), 1.005));
        Assert.StartsWith("1920×1080 @ 125%  ·", Ui.StatusLeft(Connected(), 1.25));
    }

    [Fact]
    public void StatusLeft_NamesTheCodecOnlyWithGfx()
    {
        var s = Connected(s => s.Options["codec"] = "avc444");
        // A codec option alone names nothing; only with gfx on is avc444 shown as "H.264 AVC444",
        // and an unknown codec is shown as plain GFX.
        Assert.DoesNotContain("H.264", Ui.StatusLeft(s, 1));
        s.Options["gfx"] = "true";
        Assert.Contains("  ·  H.264 AVC444  ·  ", Ui.StatusLeft(s, 1));
        s.Options["codec"] = "other";
        Assert.Contains("  ·  GFX  ·  ", Ui.StatusLeft(s, 1));
    }

    [Fact]
    public void StatusLeft_NamesKnownChannelsAndTheHeldSize()
    {
        var s = Connected(s => { s.Channels = ["cliprdr", "drdynvc", "rdpsnd"]; s.HeldResize = true; });
        // drdynvc has no label and is left out, while cliprdr and rdpsnd become Clipboard and
        // Audio, followed by the held-size notice.
        Assert.Equal("1920×1080  ·  30 fps  ·  640 kbit/s  ·  Clipboard · Audio  ·  Size held while recording", Ui.StatusLeft(s, 1));
    }

    [Fact]
    public void StatusRight_DependsOnCaptureAndReleaseKey()
    {
        // A session that isn't connected gets no hint, even while keys are captured.
        Assert.Equal("", Ui.StatusRight(AppWithReleaseKey("RightCtrl"), new SessionInfo(), true));
        Assert.Equal("Click the desktop to type into it", Ui.StatusRight(AppWithReleaseKey("RightCtrl"), Connected(), false));
        Assert.Equal("All keys go to the remote desktop (Ctrl+Alt+End for Ctrl+Alt+Del) · Right Ctrl releases them",
            Ui.StatusRight(AppWithReleaseKey("RightCtrl"), Connected(), true));
        // An empty release key drops the part that names the key.
        Assert.Equal("All keys go to the remote desktop (Ctrl+Alt+End for Ctrl+Alt+Del)",
            Ui.StatusRight(AppWithReleaseKey(""), Connected(), true));
    }

    [Fact]
    public void Kbps_SwitchesToMegabitsAtAThousand()
    {
        Assert.Equal("999 kbit/s", Ui.Kbps(999));
        // Worked case: 999 stays in kbit/s, while 1500 is divided by 1000 and shown as 1.5 Mbit/s.
        Assert.Equal("1.5 Mbit/s", Ui.Kbps(1500));
    }
}
