using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace GoodRDP;

public sealed class KeyboardHook : IDisposable {
    readonly App app;
    readonly Win32.LowLevelKeyboardProc proc;
    IntPtr hook;

    const uint ScLCtrl = 0x1D, ScRCtrl = 0x11D, ScLAlt = 0x38, ScRAlt = 0x138, ScEnd = 0x14F, ScDelete = 0x153;
    readonly HashSet<uint> down = new();
    readonly Dictionary<uint, uint> sentAs = new();

    public KeyboardHook(App app) {
        this.app = app;
        // Held in a field so the delegate lives as long as the hook; a delegate only passed to
        // SetWindowsHookEx can be collected while Windows still calls it.
        proc = Hook;
        hook = Win32.SetWindowsHookEx(Win32.WH_KEYBOARD_LL, proc, Win32.GetModuleHandle(null), 0);
    }

    public void Dispose() {
        // Held keys are released on the remote before unhooking, or they stay down there.
        ReleaseAll();
        if (hook != IntPtr.Zero) Win32.UnhookWindowsHookEx(hook);
        hook = IntPtr.Zero;
    }

    public void ReleaseAll() {
        var targets = app.KeyTargets();
        foreach (var sc in down) {
            // Each key goes up under the code its down was sent as, so a substituted Delete is
            // released as Delete.
            uint sent = sentAs.TryGetValue(sc, out var s) ? s : sc;
            foreach (int c in targets) Go.GoodRDPKey(c, 0, 0, sent);
        }
        down.Clear(); sentAs.Clear();
    }

    // The configured release key, as scancode + extended bit. 0 = none.
    uint ReleaseScancode() {
        string name = app.UI.ReleaseKey;
        // Pause arrives under the hook's own 0x245 tag (see Hook), not the schema's code.
        return string.IsNullOrEmpty(name) ? 0 : name == "Pause" ? 0x245 :
            app.Schema.Scancodes.TryGetValue(name, out uint sc) ? sc : 0;
    }

    unsafe IntPtr Hook(int nCode, IntPtr wParam, IntPtr lParam) {
        if (nCode < 0) return Win32.CallNextHookEx(hook, nCode, wParam, lParam);
        var k = *(Win32.KBDLLHOOKSTRUCT*)lParam;
        var cap = app.CaptureWindow();
        if (cap == IntPtr.Zero || Win32.GetForegroundWindow() != cap)
            return Win32.CallNextHookEx(hook, nCode, wParam, lParam);
        bool down = (k.flags & 0x80) == 0;

        // Unicode input arrives as VK_PACKET with the character in the scan
        // code; it goes out in the low sixteen bits with the top bit set.
        if (k.vkCode == Win32.VK_PACKET) {
            foreach (int c in app.KeyTargets())
                Go.GoodRDPKey(c, down ? 1 : 0, 0, 0x80000000u | (k.scanCode & 0xFFFF));
            return 1;
        }
        uint sc = k.scanCode & 0xFF;
        // Extended keys gain 0x100: right Ctrl arrives as 0x1D with the extended flag and becomes
        // 0x11D.
        if ((k.flags & 0x01) != 0) sc |= 0x100;
        if (k.vkCode == Win32.VK_NUMLOCK) sc = 0x45;
        if (k.vkCode == Win32.VK_PAUSE) sc = 0x245;
        // Keys with no scan code pass through to local Windows untouched.
        if (sc == 0) return Win32.CallNextHookEx(hook, nCode, wParam, lParam);

        // The release key tears down the capture. Checked before everything
        // below and swallowed whole, so the remote never sees it at all.
        if (down && sc == ReleaseScancode()) { app.ReleaseCapture(); return 1; }

        uint sent = sc;
        // ctrl+alt+end is the remote screen's ctrl+alt+del: end by itself stays
        // End. sentAs records the substitution so the key-up matches the key-
        // down — otherwise a recombined chord strands a down with no up to pair.
        if (down && sc == ScEnd && (this.down.Contains(ScLCtrl) || this.down.Contains(ScRCtrl)) &&
            (this.down.Contains(ScLAlt) || this.down.Contains(ScRAlt))) sent = ScDelete;
        if (!down && sentAs.TryGetValue(sc, out var remembered)) sent = remembered;

        // A down for a key already held is auto-repeat.
        bool repeat = down && this.down.Contains(sc);
        if (down) { this.down.Add(sc); if (sent != sc) sentAs[sc] = sent; }
        else {
            // An up with no recorded down is swallowed. This covers the release key's own up and
            // keys already held when capture began.
            if (!this.down.Remove(sc)) return 1;
            sentAs.Remove(sc);
        }

        // Pause is tagged with 0x200; it goes out as the schema's Pause code,
        // or 0x45 when the schema has none.
        if ((sent & 0x200) != 0) { sent = app.Schema.Scancodes.TryGetValue("Pause", out uint p) ? p : 0x45; }
        foreach (int c in app.KeyTargets()) Go.GoodRDPKey(c, down ? 1 : 0, repeat ? 1 : 0, sent);
        return 1;
    }
}
