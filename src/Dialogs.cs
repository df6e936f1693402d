/*
 * Builds the app's modal prompts and file pickers: fatal errors, confirmations, certificate and
 * sign-in prompts, connection info, and .rdp and .toml import and export. Every ContentDialog goes
 * through Show, which holds a single-permit semaphore while the dialog is open, so a second dialog
 * from any window waits until the first closes. Import and export methods pass a command name and
 * an anonymous argument object to Core, then reload the tree and report per-file results through
 * Report or a toast. A CoreException becomes an error toast. Certificate and SignIn answer a
 * pending session prompt through Core.Send only if that prompt still exists once the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace GoodRDP;

public static class Dialogs
{
    /// <summary>
    /// Native Win32 MessageBox, used by Fatal because it needs no XAML window or XamlRoot.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBox(nint hwnd, string text, string caption, uint type);

    /// <summary>
    /// One permit shared by all windows, held for the whole ShowAsync call. WinUI allows only one
    /// open ContentDialog at a time, so later callers queue on WaitAsync instead of failing.
    /// </summary>
    static readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Attaches the dialog to the window's XamlRoot, applies the shared style and the window's
    /// resolved theme, and returns the button the user chose.
    /// </summary>
    public static async Task<ContentDialogResult> Show(Window w, ContentDialog d)
    {
        await gate.WaitAsync();
        try
        {
            // WinUI 3 dialogs have no implicit root; ShowAsync throws unless XamlRoot is set
            // first.
            d.XamlRoot = w.Content.XamlRoot;
            d.Style = Ui.Style("DefaultContentDialogStyle");
            // ActualTheme is the theme the window's content really resolved to, so the dialog
            // matches that window rather than the app default.
            d.RequestedTheme = ((FrameworkElement)w.Content).ActualTheme;
            return await d.ShowAsync();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns the session window that is currently in the foreground, or the main window when no
    /// session window matches. The cast to Window? lets the ?? operator combine it with app.Main.
    /// </summary>
    static Window Host(App app) =>
        (Window?)app.SessionWindows.Values.FirstOrDefault(x => x.Hwnd == Win32.GetForegroundWindow()) ?? app.Main;

    /// <summary>
    /// 0x10 shows the error icon with a single OK button, and owner 0 means no parent window.
    /// MessageBox blocks until dismissed, and only then does the app exit.
    /// </summary>
    public static void Fatal(string title, string message)
    {
        MessageBox(0, message, title, 0x10);
        Application.Current.Exit();
    }

    /// <summary>
    /// Retry loop by recursion. After "Check again", a failed non-quiet check shows this dialog
    /// again; "Close" ends the loop. The recursive call runs after Show has returned and released
    /// the gate, so it does not wait on itself.
    /// </summary>
    public static async void FreeRDPMissing(App app)
    {
        var d = new ContentDialog
        {
            Title = "FreeRDP is needed to connect",
            Content = Ui.Text("GoodRDP uses FreeRDP for the connection itself, and its DLLs aren't next to GoodRDP.exe. " +
                app.FreeRDP.What + (app.FreeRDP.Detail is { } detail ? "\n\n" + detail : "")),
            PrimaryButtonText = "Check again",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await Show(app.Main, d) == ContentDialogResult.Primary && !app.CheckFreeRDP(quiet: false))
            FreeRDPMissing(app);
    }

    /// <summary>
    /// Silently does nothing if the id has no popped-out window or no session. Otherwise it asks
    /// whether to move the session back or disconnect it, and can store that choice as the default.
    /// </summary>
    public static async Task AskPopClose(App app, int id)
    {
        if (!app.SessionWindows.TryGetValue(id, out var w) || app.Session(id) is not { } s)
            return;
        var remember = new CheckBox { Content = "Do this every time" };
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(Ui.Text("You can change this later in Settings."));
        body.Children.Add(remember);
        var d = new ContentDialog
        {
            Title = $"Move “{s.Name}” back to the main window, or disconnect it?",
            Content = body,
            PrimaryButtonText = "Move to main window",
            SecondaryButtonText = "Disconnect",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        var r = await Show(w, d);
        // Read after the dialog closes, so it reflects the box's final state. On Cancel the choice
        // is not stored even if the box was checked.
        bool always = remember.IsChecked == true;
        if (r == ContentDialogResult.Primary)
        {
            // Saves the preference as the string "return" before moving the session back into the
            // main window.
            if (always)
                app.SetUI(u => u.PopCloseAction = "return");
            app.PopIn(id);
        }
        else if (r == ContentDialogResult.Secondary)
        {
            // Saves the preference as "disconnect" before closing the session.
            if (always)
                app.SetUI(u => u.PopCloseAction = "disconnect");
            app.Close(id);
        }
    }

    /// <summary>
    /// Returns true at once when every session has ended, without showing a dialog. Otherwise it
    /// shows the count, e.g. 3 open gives "Disconnect 3 open sessions…".
    /// </summary>
    public static async Task<bool> ConfirmQuit(App app, Window w)
    {
        int open = app.Sessions.Values.Count(s => !s.Ended);
        if (open == 0)
            return true;
        // DefaultButton is Close, so pressing Enter cancels the quit rather than disconnecting.
        var d = new ContentDialog
        {
            Title = open == 1
                ? "Disconnect the open session and close GoodRDP?"
                : $"Disconnect {open} open sessions and close GoodRDP?",
            Content = Ui.Text("Recordings in progress are finished and saved."),
            PrimaryButtonText = "Disconnect and close",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        return await Show(w, d) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Looks up the group or connection first. An unknown id returns without showing a dialog. Only
    /// the Delete button proceeds.
    /// </summary>
    public static async Task ConfirmDelete(App app, bool group, string id)
    {
        string title, body;
        if (group)
        {
            if (app.Group(id) is not { } g)
                return;
            title = $"Delete the group “{g.Name}”?";
            body = "Its connections and subgroups move up to the group it's in. Its default settings are deleted.";
        }
        else
        {
            if (app.Conn(id) is not { } c)
                return;
            title = $"Delete “{c.Name}”?";
            body = "Its saved password is removed from Credential Manager too. You can't undo this.";
        }
        var d = new ContentDialog
        {
            Title = title,
            Content = Ui.Text(body),
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await Show(app.Main, d) != ContentDialogResult.Primary)
            return;
        // The cast to object gives the two different anonymous types a common type for the
        // conditional expression.
        try { Core.Call("delete", group ? new { group = id } : (object)new { conn = id }); }
        catch (CoreException e) { app.Toast(false, e.Message); }
        // Runs even after a failed delete, so the tree is refreshed either way.
        app.ReloadTree();
    }

    /// <summary>
    /// Shows the server certificate's details and fingerprint, then sends "once", "trust" or
    /// "reject" for the session.
    /// </summary>
    public static async Task Certificate(App app, SessionInfo s, CertInfo c)
    {
        var host = app.WindowFor(s.Id) ?? app.Main;
        // The port is hidden when it is 0 or 3389. For example, port 3390 shows as "host:3390".
        string addr = c.Port is 0 or 3389 ? c.Host : $"{c.Host}:{c.Port}";
        var body = new StackPanel { Spacing = 12 };
        // A changed certificate gets a non-closable error banner, and further down its default
        // button becomes Cancel.
        if (c.Changed)
            body.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                IsOpen = true,
                IsClosable = false,
                Title = "The certificate has changed",
                Message = "Someone may be intercepting the connection, or the server has a new certificate. " +
                    "Check the fingerprint with the server's administrator before you trust it.",
            });
        else
            body.Children.Add(Ui.Text("GoodRDP can't confirm the identity of this server. Check the fingerprint " +
                $"with the server's administrator. If you trust it, GoodRDP remembers it for “{s.Name}” and warns you " +
                "if it changes."));
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 6 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // Appends one label and value row. The row index is read from RowDefinitions.Count before
        // a new row is added, so rows are numbered 0, 1, 2… in call order.
        void Row(string label, string value, bool mono = false)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var l = Ui.Secondary(label, wrap: false);
            Grid.SetRow(l, row);
            grid.Children.Add(l);
            // Empty values show an em dash. Selectable text lets the user copy the fingerprint.
            var v = new TextBlock { Text = value == "" ? "—" : value, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
            if (mono) v.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            grid.Children.Add(v);
        }
        Row("Server", addr);
        // Falls back to the full subject when the certificate has no common name.
        Row("Issued to", c.CommonName == "" ? c.Subject : c.CommonName);
        Row("Issued by", c.Issuer);
        Row("SHA-256", c.Fingerprint, true);
        // The previous fingerprint is shown only for a changed certificate whose old value is
        // known.
        if (c.Changed && c.OldFingerprint != "")
            Row("Trusted before", c.OldFingerprint, true);
        body.Children.Add(grid);
        var d = new ContentDialog
        {
            Title = c.Changed ? $"The certificate of {addr} has changed" : $"Do you trust the certificate of {addr}?",
            Content = body,
            PrimaryButtonText = "Connect once",
            SecondaryButtonText = "Always trust",
            CloseButtonText = "Cancel",
            DefaultButton = c.Changed ? ContentDialogButton.Close : ContentDialogButton.Primary,
        };
        var r = await Show(host, d);
        // While the dialog was open, the session may have ended or its certificate prompt may have
        // been cleared. In either case nothing is sent.
        if (app.Session(s.Id)?.Cert == null)
            return; // cancelled from our side
        // Any result other than the two action buttons, including Cancel and closing the dialog,
        // counts as a rejection.
        string answer = r switch
        {
            ContentDialogResult.Primary => "once",
            ContentDialogResult.Secondary => "trust",
            _ => "reject",
        };
        Core.Send("answerCert", new { id = s.Id, answer });
        if (answer == "trust")
            app.Toast(true, $"The certificate is trusted for “{s.Name}” from now on");
    }

    /// <summary>
    /// Collects user name, password, domain and the remember choice for the session's
    /// authentication prompt, then sends an answer that says yes or no.
    /// </summary>
    public static async Task SignIn(App app, SessionInfo s, AuthInfo a)
    {
        var host = app.WindowFor(s.Id) ?? app.Main;
        var user = new TextBox { Header = "User name", Text = a.User };
        var pass = new PasswordBox { Header = "Password" };
        var domain = new TextBox { Header = "Domain", Text = a.Domain, PlaceholderText = "Optional" };
        // Checked unless the session option is exactly "false", so a missing or other value leaves
        // it checked.
        var remember = new CheckBox { Content = "Remember me", IsChecked = s.Option("remember_password") != "false" };
        ToolTipService.SetToolTip(remember, "Keep the password in Windows Credential Manager");
        var body = new StackPanel { Spacing = 12, MinWidth = 340 };
        // A reason of 12 characters or fewer is replaced with a generic prompt naming the host.
        body.Children.Add(Ui.Secondary(a.Reason.Length > 12 ? a.Reason : $"Enter your credentials for {s.Host}.", wrap: true));
        body.Children.Add(user);
        body.Children.Add(pass);
        body.Children.Add(domain);
        body.Children.Add(remember);
        var d = new ContentDialog
        {
            Title = $"Sign in to {s.Name}",
            Content = body,
            PrimaryButtonText = "Sign in",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Focus is queued at low priority from Opened, so it runs after work already queued on the
        // dispatcher. It goes to the user box when no user name was supplied, and to the password
        // box otherwise.
        d.Opened += (_, _) => d.DispatcherQueue.TryEnqueue(
            Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            () => (a.User == "" ? (UIElement)user : pass).Focus(FocusState.Programmatic));
        var r = await Show(host, d);
        // As with certificates, an answer is sent only if the session still has a pending sign-in
        // prompt.
        if (app.Session(s.Id)?.Auth == null)
            return; // cancelled from our side
        if (r == ContentDialogResult.Primary)
            Core.Send("answerAuth", new
            {
                id = s.Id,
                ok = true,
                user = user.Text,
                password = pass.Password,
                domain = domain.Text,
                remember = remember.IsChecked == true,
            });
        else
            Core.Send("answerAuth", new { id = s.Id, ok = false });
    }

    /// <summary>
    /// Builds the quality heading, reasons, server details and statistics for a session. If the
    /// detail request fails, it returns an empty panel, so the dialog or flyout still opens.
    /// </summary>
    static StackPanel InfoContent(App app, int id)
    {
        var content = new StackPanel { Spacing = 10, MaxWidth = 420 };
        SessionDetail det;
        try { det = Core.Get<SessionDetail>("detail", new { id }); }
        catch (CoreException) { return content; }
        var x = det.Session;
        var q = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var icon = Ui.Icon("\uEC05", 20);
        icon.Foreground = new SolidColorBrush(Ui.QualityColor(det.Quality));
        q.Children.Add(icon);
        // Connected sessions show their quality label. Otherwise the heading shows the session's
        // state text.
        q.Children.Add(Ui.Text(x.Connected ? $"Connection quality: {det.Quality}" : Ui.StateText(x), "BodyStrongTextBlockStyle", false));
        content.Children.Add(q);
        // Null reasons become an empty list, which joins to "", so no reasons block is added.
        string reasons = string.Join("\n", det.Reasons ?? new());
        if (reasons != "")
            content.Children.Add(Ui.Text(reasons));
        var lines = new List<string> { "Server: " + x.Host };
        // Desktop size, security and channels are listed only for a connected session. Channels
        // are listed only when at least one exists.
        if (x.Connected)
        {
            lines.Add($"Desktop: {x.Width}×{x.Height}");
            lines.Add("Security: " + Ui.SecurityLabel(x.Security));
            if (x.Channels is { Count: > 0 })
                lines.Add("Channels: " + string.Join(", ", x.Channels));
        }
        content.Children.Add(Ui.Text(string.Join("\n", lines)));
        content.Children.Add(Ui.Secondary(string.Join("\n", det.Stats)));
        return content;
    }

    /// <summary>
    /// Id 0 is treated as no session and shows nothing.
    /// </summary>
    public static async void Info(App app, int id)
    {
        if (id == 0)
            return;
        var host = app.WindowFor(id) ?? app.Main;
        var content = InfoContent(app, id);
        var d = new ContentDialog
        {
            Title = "Connection info",
            Content = content,
            PrimaryButtonText = "Session log",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        };
        // The log always opens in the main window, even when the dialog was shown over a session
        // window.
        if (await Show(host, d) == ContentDialogResult.Primary)
            app.Main.ShowLog(id);
    }

    /// <summary>
    /// Shows the same info content as a flyout below the anchor. It is not a ContentDialog, so it
    /// does not wait on the gate.
    /// </summary>
    public static void InfoFlyout(App app, int id, FrameworkElement anchor)
    {
        if (id == 0)
            return;
        var flyout = new Flyout { Content = InfoContent(app, id), Placement = FlyoutPlacementMode.Bottom };
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Imports with open = true. A result counts as opened when it has no error and has a
    /// connection id, and the last one opened is selected in the sidebar.
    /// </summary>
    public static void OpenRDPFiles(App app, List<string> paths, bool connect)
    {
        List<RDPResult> results;
        try { results = Core.Get<List<RDPResult>>("importRDP", new { paths, group = "", open = true }) ?? new(); }
        catch (CoreException e) { app.Toast(false, e.Message); return; }
        app.ReloadTree();
        var opened = results.Where(r => r.Err == "" && r.ConnID != "").ToList();
        var last = opened.LastOrDefault();
        if (last != null)
            app.Main.Sidebar.Select(false, last.ConnID);
        // Connects every opened file when asked, or when exactly one opened. For example, dropping
        // three files with connect false connects none.
        if (connect || opened.Count == 1)
            foreach (var r in opened)
                app.Connect(r.ConnID);
        // Notes starting with "Already" do not justify a report on their own, but ignored settings
        // do.
        bool noted = opened.Any(r => (r.Ignored?.Count ?? 0) > 0 ||
            (r.Notes ?? new()).Any(n => !n.StartsWith("Already")));
        // Otherwise, several silent imports get a toast, e.g. "Imported 3 connections".
        if (results.Any(r => r.Err != "") || noted)
            Report(app, "Opened .rdp files", results);
        else if (!connect && opened.Count > 1)
            app.Toast(true, $"Imported {opened.Count} connections");
    }

    /// <summary>
    /// Desktop WinUI 3 pickers need an owner window handle before use. Here the owner is always the
    /// main window.
    /// </summary>
    static FileOpenPicker OpenPicker(App app, params string[] types)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        foreach (var t in types)
            picker.FileTypeFilter.Add(t);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, app.Main.Hwnd);
        return picker;
    }

    /// <summary>
    /// Opens and connects every picked .rdp file. Cancelling gives an empty list, so nothing
    /// happens.
    /// </summary>
    public static async void OpenRDPPicker(App app)
    {
        var files = await OpenPicker(app, ".rdp").PickMultipleFilesAsync();
        if (files.Count > 0)
            OpenRDPFiles(app, files.Select(f => f.Path).ToList(), connect: true);
    }

    /// <summary>
    /// Imports the picked files into the given group without connecting them.
    /// </summary>
    public static async void ImportRDPPicker(App app, string group)
    {
        var files = await OpenPicker(app, ".rdp").PickMultipleFilesAsync();
        if (files.Count > 0)
            ImportRDP(app, files.Select(f => f.Path).ToList(), group);
    }

    /// <summary>
    /// Always shows the report, even when every file succeeded. The tree reloads only if the import
    /// call itself did not throw.
    /// </summary>
    public static void ImportRDP(App app, List<string> paths, string group)
    {
        try
        {
            var results = Core.Get<List<RDPResult>>("importRDP", new { paths, group, open = false }) ?? new();
            app.ReloadTree();
            var last = results.LastOrDefault(r => r.Err == "" && r.ConnID != "");
            if (last != null)
                app.Main.Sidebar.Select(false, last.ConnID);
            Report(app, "Imported .rdp files", results);
        }
        catch (CoreException e) { app.Toast(false, e.Message); }
    }

    /// <summary>
    /// Exports one connection. The chosen file's full path is passed as dir, and a cancelled picker
    /// returns null.
    /// </summary>
    public static async void ExportRDP(App app, string conn)
    {
        if (app.Conn(conn) is not { } c)
            return;
        var picker = new FileSavePicker { SuggestedFileName = c.Name, SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeChoices.Add("Remote Desktop file", new List<string> { ".rdp" });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, app.Main.Hwnd);
        var file = await picker.PickSaveFileAsync();
        if (file == null)
            return;
        try
        {
            var results = Core.Get<List<RDPResult>>("exportRDP", new { conn, dir = file.Path }) ?? new();
            // Any error or note leads to the full report. A clean export only shows a toast.
            if (results.Any(r => r.Err != "" || (r.Notes?.Count ?? 0) > 0))
                Report(app, "Exported " + c.Name, results);
            else
                app.Toast(true, "Exported “" + c.Name + "”");
        }
        catch (CoreException e) { app.Toast(false, e.Message); }
    }

    public static async void ExportRDPFolder(App app, string group)
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // FolderPicker requires at least one filter entry, and "*" allows any.
        picker.FileTypeFilter.Add("*");
        WinRT.Interop.InitializeWithWindow.Initialize(picker, app.Main.Hwnd);
        var folder = await picker.PickSingleFolderAsync();
        if (folder == null)
            return;
        try
        {
            var results = Core.Get<List<RDPResult>>("exportRDP", new { group, dir = folder.Path }) ?? new();
            Report(app, "Exported .rdp files", results);
        }
        catch (CoreException e) { app.Toast(false, e.Message); }
    }

    public static async void ExportTOML(App app, string group)
    {
        // The suggested name is "connections" for an empty group id. Otherwise it is the group's
        // name, or the id itself when no such group exists.
        var picker = new FileSavePicker
        {
            SuggestedFileName = group == "" ? "connections" : (app.Group(group)?.Name ?? group),
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
        };
        picker.FileTypeChoices.Add("GoodRDP connections", new List<string> { ".toml" });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, app.Main.Hwnd);
        var file = await picker.PickSaveFileAsync();
        if (file == null)
            return;
        try
        {
            Core.Call("exportTOML", new { group, dir = file.Path });
            app.Toast(true, "Exported to " + file.Name);
        }
        catch (CoreException e) { app.Toast(false, e.Message); }
    }

    /// <summary>
    /// Shape of the importTOML reply: how many groups and connections were imported.
    /// </summary>
    record Counts(int Groups, int Connections);

    public static async void ImportTOML(App app)
    {
        var file = await OpenPicker(app, ".toml").PickSingleFileAsync();
        if (file == null)
            return;
        // Unchecked by default, so replace is false unless the user opts in.
        var check = new CheckBox { Content = "Replace all my groups and connections" };
        var d = new ContentDialog
        {
            Title = $"Import {file.Name}?",
            Content = check,
            PrimaryButtonText = "Import",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await Show(app.Main, d) != ContentDialogResult.Primary)
            return;
        try
        {
            var n = Core.Get<Counts>("importTOML", new { path = file.Path, replace = check.IsChecked == true });
            app.ReloadTree();
            // Each noun is singular only for exactly 1, e.g. "Imported 1 connection and 0 groups".
            app.Toast(true, $"Imported {n.Connections} connection{(n.Connections == 1 ? "" : "s")} and {n.Groups} group{(n.Groups == 1 ? "" : "s")}");
        }
        catch (CoreException e) { app.Toast(false, e.Message); }
    }

    /// <summary>
    /// Lists each result with a ✓ or ✗, its notes and any ignored settings. The summary reads, for
    /// example, "1 of 4 couldn't be read." It is async void, so callers continue without waiting
    /// for the dialog.
    /// </summary>
    public static async void Report(App app, string title, List<RDPResult> items)
    {
        int bad = items.Count(i => i.Err != "");
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Ui.Secondary(
            bad == 0 ? $"{items.Count} file{(items.Count == 1 ? "" : "s")}, all done." : $"{bad} of {items.Count} couldn't be read."));
        foreach (var i in items)
        {
            var row = new StackPanel { Spacing = 2 };
            // Successful rows use the connection name, falling back to the file name when the name
            // is empty. Failed rows show the file name and its error.
            row.Children.Add(Ui.Text(i.Err == "" ? "✓ " + (i.Name == "" ? Path.GetFileName(i.File) : i.Name)
                : "✗ " + Path.GetFileName(i.File) + ": " + i.Err));
            foreach (var n in i.Notes ?? new())
                row.Children.Add(Ui.Secondary(n));
            if (i.Ignored is { Count: > 0 })
                row.Children.Add(Ui.Secondary("Not used: " + string.Join(", ", i.Ignored)));
            body.Children.Add(row);
        }
        var d = new ContentDialog
        {
            Title = title,
            Content = new ScrollViewer { Content = body, MaxHeight = 360 },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
        };
        await Show(app.Main, d);
    }

    /// <summary>
    /// Shows a command line in a read-only, selectable monospace box. Copy puts the same text on
    /// the clipboard.
    /// </summary>
    public static async void Command(Window w, string command)
    {
        var box = new TextBox { Text = command, IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
        box.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        box.Height = 160;
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(Ui.Secondary("Passwords aren't included. Use this to try the same settings with FreeRDP itself."));
        body.Children.Add(box);
        var d = new ContentDialog
        {
            Title = "Equivalent FreeRDP command",
            Content = body,
            PrimaryButtonText = "Copy",
            CloseButtonText = "Close",
        };
        if (await Show(w, d) == ContentDialogResult.Primary)
        {
            // The clipboard takes a DataPackage, so the text is wrapped in one before SetContent.
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(command);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        }
    }
}
