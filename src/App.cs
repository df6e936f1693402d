/*
 * Acts as the hub of the program: it parses the command line, opens the configuration through
 * Core, builds the main window, and then runs two loops. Tick runs on every rendered frame and
 * pushes new frame buffers and cursors to views. SlowTick runs every 250 ms and polls Core for
 * sessions, messages, clipboard text, prompts and outside config changes. Each live session is
 * tracked by the same integer id across several dictionaries, and it is either a tab listed in
 * TabIds or a SessionWindow of its own; PopOut, PopIn and CloseUI keep those collections in step.
 * Launch must finish first, because most methods use Main without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;

namespace GoodRDP
{
    public partial class App : Application
    {
        /// <summary>
        /// Assigned in the constructor so other classes can reach the single instance without being
        /// passed it.
        /// </summary>
        public static App Current { get; private set; }
        /// <summary>
        /// Kept for Launch, which reads these process arguments rather than the
        /// LaunchActivatedEventArgs it is given.
        /// </summary>
        private readonly string[] args;

        // The current data, refreshed by re-reading rather than by events — polling is simple
        // and the data is tiny.
        public List<GroupItem> Groups => Tree.Groups ?? new();
        /// <summary>
        /// When the tree has no list, a fresh empty one is returned each time, so anything added to
        /// it is not kept.
        /// </summary>
        public List<ConnItem> Connections => Tree.Connections ?? new();
        public UIPrefs UI => Tree.Ui;

        /// <summary>
        /// These defaults keep the fields non-null until Launch replaces each of them with Core's
        /// answer.
        /// </summary>
        public Schema Schema = new();
        public Tree Tree = new();
        public string ConfigPath = "";
        public FreeRDPStatus FreeRDP = new();
        public string VersionLine = "";
        /// <summary>
        /// 0 means nothing holds the keyboard, -1 means the grid's selected tiles hold it, and a
        /// positive value is a session id; it changes only through SetCapture so held keys are
        /// released first.
        /// </summary>
        public int Capture { get; private set; }
        /// <summary>
        /// Id of the session whose view is picking a recording area, or 0 when none is.
        /// </summary>
        public int Selecting;

        /// <summary>
        /// RefreshSessions replaces this dictionary wholesale, so a reference held across a slow
        /// tick goes stale.
        /// </summary>
        public Dictionary<int, SessionInfo> Sessions = new();
        /// <summary>
        /// Frames, Pages, cursors and ViewScale share the session id as key; CloseUI removes an id
        /// from all of them together.
        /// </summary>
        public Dictionary<int, FrameBuffer> Frames = new();
        public Dictionary<int, SessionPage> Pages = new();
        public Dictionary<int, SessionWindow> SessionWindows = new();
        /// <summary>
        /// Only sessions shown as tabs in the main window, in tab order; PopOut removes an id and
        /// PopIn appends it.
        /// </summary>
        public List<int> TabIds = new();
        /// <summary>
        /// A per-session zoom override; when an id is absent, Scale falls back to the connection
        /// option or "fit".
        /// </summary>
        public Dictionary<int, string> ViewScale = new();

        public MainWindow Main;
        /// <summary>
        /// Keyed "conn:&lt;id&gt;", "group:&lt;id&gt;" or a unique new-* key; while it has any
        /// entry, SlowTick skips reloading the config file.
        /// </summary>
        public Dictionary<string, EditorWindow> Editors = new();

        /// <summary>
        /// Last cursor serial applied per session, handed to the native call so that it only
        /// reports a newer cursor.
        /// </summary>
        private readonly Dictionary<int, ulong> cursorSerials = new();
        public readonly Dictionary<int, Microsoft.UI.Input.InputCursor> Cursors = new();
        /// <summary>
        /// Sessions whose certificate or sign-in dialog is open, so ShowPrompts never opens a
        /// second one for the same id.
        /// </summary>
        private readonly HashSet<int> prompting = new();

        private string localClipboard = "";
        /// <summary>
        /// Starts true so the first SyncClipboard reads the local clipboard before asking Core for
        /// remote text.
        /// </summary>
        private bool clipboardDirty = true;
        private DispatcherQueueTimer slow;
        private KeyboardHook hook;
        /// <summary>
        /// Filled by --connect and consumed by the next SlowTick, once the main window exists.
        /// </summary>
        private List<string> pendingConnect = new();
        private bool startFullScreen;

        // The press that (re)activated a session's window. Its release arrives a moment later and
        // would be forwarded to the server as input nobody clicked — which, over RDP, can close
        // whatever app is open.
        public static DateTime PointerActivatedAt = DateTime.MinValue;

        /// <summary>
        /// Reply shapes deserialized from Core's connect/reconnect and record answers.
        /// </summary>
        private record Started(int Id, string Name);
        private record Recorded(bool Ok, string Text);

        public App(string[] args)
        {
            this.args = args;
            Current = this;
            InitializeComponent();
            // A crash in the UI thread shouldn't cost the user every open connection.
            UnhandledException += (_, e) =>
            {
                // Marking the exception handled keeps the process and its sessions alive after
                // logging; the toast is guarded because showing it can fail as well.
                Program.LogCrash("ui", e.Exception);
                e.Handled = true;
                try { Toast(false, "Something went wrong: " + e.Message); } catch { }
            };
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            // Any startup failure is logged and reported in a fatal dialog instead of escaping
            // OnLaunched.
            try { Launch(); }
            catch (Exception ex)
            {
                Program.LogCrash("launch", ex);
                Dialogs.Fatal("GoodRDP couldn't start", ex.Message + "\n\nDetails are in " + Program.CrashLog);
            }
        }

        private void Launch()
        {
            string cfg = "";
            var rdpFiles = new List<string>();
            // A flag that takes a value consumes the next argument through ++i; such a flag given
            // last without a value is not treated as a flag. For example "--connect a,b x.rdp"
            // yields pendingConnect [a, b] and rdpFiles [x.rdp].
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if ((a == "--config" || a == "-config") && i + 1 < args.Length) cfg = args[++i];
                else if ((a == "--connect" || a == "-connect") && i + 1 < args.Length)
                    pendingConnect = args[++i].Split(',').ToList();
                else if (a == "--fullscreen" || a == "-fullscreen") startFullScreen = true;
                else if (a.EndsWith(".rdp", StringComparison.OrdinalIgnoreCase))
                    rdpFiles.Add(a);
            }

            InitResult init;
            try
            {
                // Init, schema and tree are fetched in this order; if any call throws, startup
                // stops at a fatal dialog and no window is created.
                init = Core.Get<InitResult>("init", new { configPath = cfg });
                Schema = Core.Get<Schema>("schema");
                Tree = Core.Get<Tree>("tree");
            }
            catch (Exception ex)
            {
                Dialogs.Fatal("GoodRDP couldn't open your connections", ex.Message);
                return;
            }
            // init is only read here, after all three calls have succeeded.
            ConfigPath = init.Path;
            FreeRDP = init.Freerdp;
            VersionLine = init.VersionLine;

            Main = new MainWindow(this);
            Main.Activate();

            // Tick runs once per composition frame for the lifetime of the app.
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += (_, _) => Tick();

            // Everything that crosses the server boundary or a screen edge is polled at a human
            // rate; the picture itself is event-driven.
            slow = DispatcherQueue.GetForCurrentThread().CreateTimer();
            slow.Interval = TimeSpan.FromMilliseconds(250);
            slow.Tick += (_, _) => SlowTick();
            slow.Start();

            // The event only marks the clipboard dirty; the actual read happens in SlowTick.
            Clipboard.ContentChanged += (_, _) => clipboardDirty = true;
            hook = new KeyboardHook(this);

            if (rdpFiles.Count > 0) Dialogs.OpenRDPFiles(this, rdpFiles, true);
            // The banner is refreshed at startup only when FreeRDP was not found.
            if (!FreeRDP.Ok) Main.UpdateBanner();
        }

        /// <summary>
        /// Work is queued onto the main window's dispatcher; if Main was never created, the
        /// activation is dropped.
        /// </summary>
        public void Redirected(Microsoft.Windows.AppLifecycle.AppActivationArguments e)
        {
            // Launched again (double-clicking another .rdp): hand the file to this instance.
            Main?.DispatcherQueue.TryEnqueue(() =>
            {
                Main.BringToFront();
                if (e.Kind == Microsoft.Windows.AppLifecycle.ExtendedActivationKind.Launch &&
                    e.Data is Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs la)
                {
                    var files = SplitArgs(la.Arguments).Where(a => a.EndsWith(".rdp", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (files.Count > 0) Dialogs.OpenRDPFiles(this, files, true);
                }
            });
        }

        /// <summary>
        /// Quotes toggle a quoted run and are dropped, and spaces split only outside quotes, so
        /// "\"C:\\My Files\\a.rdp\" b.rdp" gives "C:\\My Files\\a.rdp" and "b.rdp". Backslash
        /// escapes get no special handling, and an empty pair of quotes yields nothing.
        /// </summary>
        private static IEnumerable<string> SplitArgs(string s)
        {
            // Windows command-line rules close enough for paths containing spaces.
            var cur = new StringBuilder(); bool q = false;
            foreach (char c in s)
            {
                if (c == '"') { q = !q; continue; }
                if (c == ' ' && !q) { if (cur.Length > 0) { yield return cur.ToString(); cur.Clear(); } continue; }
                cur.Append(c);
            }
            if (cur.Length > 0) yield return cur.ToString();
        }

        /// <summary>
        /// On CoreException the previous tree is kept, but the sidebar is still reloaded from it.
        /// </summary>
        public void ReloadTree()
        {
            try { Tree = Core.Get<Tree>("tree"); } catch (CoreException) { }
            Main?.Sidebar.Reload();
        }

        /// <summary>
        /// Changes are applied to a clone, so if saving fails the current UI prefs stay untouched;
        /// the tree is re-read so UI reflects what Core stored. Overlays are rebuilt either way.
        /// </summary>
        public void SetUI(Action<UIPrefs> change)
        {
            var u = UI.Clone();
            change(u);
            try { Core.Call("setUI", u); Tree = Core.Get<Tree>("tree"); }
            catch (CoreException ex) { Toast(false, "Couldn't save settings: " + ex.Message); }
            Main?.Overlay.Rebuild();
            foreach (var w in SessionWindows.Values) w.Overlay.Rebuild();
        }

        /// <summary>
        /// Linear lookups that return null when the id is not in the current tree.
        /// </summary>
        public ConnItem Conn(string id) => Connections.FirstOrDefault(c => c.Id == id);
        public GroupItem Group(string id) => Groups.FirstOrDefault(g => g.Id == id);

        /// <summary>
        /// A failed query keeps the previous status. The toast appears only on the change from
        /// missing to found, and only when quiet is false.
        /// </summary>
        public bool CheckFreeRDP(bool quiet = false)
        {
            bool was = FreeRDP.Ok;
            try { FreeRDP = Core.Get<FreeRDPStatus>("freerdp"); } catch (CoreException) { }
            Main?.UpdateBanner();
            if (FreeRDP.Ok && !was && !quiet) Toast(true, "FreeRDP found. You can connect now.");
            return FreeRDP.Ok;
        }

        public SessionInfo Session(int id) => Sessions.TryGetValue(id, out var s) ? s : null;
        public int ActiveId => Main?.ActiveId ?? 0;

        /// <summary>
        /// Precedence: this run's ViewScale override, then the connection's non-empty view_scale
        /// option, then "fit".
        /// </summary>
        public string Scale(int id)
        {
            if (ViewScale.TryGetValue(id, out var s)) return s;
            // A connection can ask for a fixed zoom; an unset scale follows the window.
            return Session(id)?.Option("view_scale") is { Length: > 0 } v ? v : "fit";
        }

        // ---------- sessions and tabs ----------

        public void Connect(string connId, bool ownWindow = false)
        {
            // Checked quietly so a newly found FreeRDP doesn't raise its own toast before the
            // missing-FreeRDP dialog logic runs.
            if (!CheckFreeRDP(true)) { Dialogs.FreeRDPMissing(this); return; }
            Started r;
            try { r = Core.Get<Started>("connect", new { id = connId }); }
            catch (CoreException ex) { Toast(false, ex.Message); return; }

            // Refreshing first lets Session(r.Id) find the new session when its page is built and
            // updated.
            RefreshSessions();
            AddPage(r.Id);

            // Where was this connection last seen on screen?
            LayoutAnswer layout = null;
            // A failed layout lookup is ignored, and the window choice then depends only on
            // ownWindow.
            try { layout = Core.Get<LayoutAnswer>("layoutFor", new { id = connId, monitors = Monitors() }); } catch (CoreException) { }
            if (layout != null && layout.Missing != "")
                Toast(false, $"The display “{layout.Missing}” isn't connected, so the window opened on the main display");
            // A remembered own-window layout wins over the ownWindow argument.
            if (layout is { Own: true })
                PopOut(r.Id, new(layout.X, layout.Y, layout.W, layout.H), layout.Fullscreen);
            else if (ownWindow)
                PopOut(r.Id, null, false);
            else
                ShowTab(r.Id);
            Main.Sidebar.UpdateStates();
        }

        /// <summary>
        /// Always registers the id as a tab; PopOut takes it back out of TabIds when the session
        /// goes to its own window.
        /// </summary>
        private void AddPage(int id)
        {
            Pages[id] = new SessionPage(this, id);
            Frames[id] = new FrameBuffer();
            TabIds.Add(id);
            Main.SessionsChanged();
        }

        /// <summary>
        /// Unknown ids are ignored, and a popped-out session is brought forward in its own window
        /// instead of being selected as a tab.
        /// </summary>
        public void ShowTab(int id)
        {
            if (!Pages.ContainsKey(id)) return;
            if (SessionWindows.TryGetValue(id, out var w)) { w.BringToFront(); return; }
            Main.Select(id);
            Main.BringToFront();
        }

        /// <summary>
        /// The local view is torn down before Core is told to remove the session, then the tab
        /// strip and sidebar states are refreshed.
        /// </summary>
        public void Close(int id)
        {
            CloseUI(id);
            Core.Send("remove", new { id });
            Sessions.Remove(id);
            Main.SessionsChanged();
            Main.Sidebar.UpdateStates();
        }

        public void Disconnect(int id) => Core.Send("disconnect", new { id });

        /// <summary>
        /// Placement, full-screen state and tab position are read before CloseUI destroys them, and
        /// Core returns a new id. For example, with tabs [3, 5, 7], reconnecting 5 gives slot 1;
        /// after CloseUI the list is [3, 7], and the new id is inserted at Min(1, 2) = 1, giving
        /// [3, new, 7].
        /// </summary>
        public void Reconnect(int id)
        {
            if (!CheckFreeRDP(true)) { Dialogs.FreeRDPMissing(this); return; }
            SessionWindows.TryGetValue(id, out var w);
            RectInt32? place = w?.RestoreRect;
            bool full = w?.IsFullScreen == true;
            int slot = TabIds.IndexOf(id);
            Started r;
            try { r = Core.Get<Started>("reconnect", new { id }); }
            catch (CoreException) { Toast(false, "Couldn't reconnect"); return; }

            bool wasActive = Main.ActiveId == id;
            CloseUI(id);
            Sessions.Remove(id);
            RefreshSessions();
            // Page and frame are created directly rather than through AddPage, so the new id is
            // not appended to the end of TabIds.
            Pages[r.Id] = new SessionPage(this, r.Id);
            Frames[r.Id] = new FrameBuffer();
            if (w != null) PopOut(r.Id, place, full);
            else
            {
                TabIds.Insert(slot < 0 ? TabIds.Count : Math.Min(slot, TabIds.Count), r.Id);
                Main.SessionsChanged();
                // A session that was active, or had no tab slot, becomes the selected tab.
                if (wasActive || slot < 0) Main.Select(r.Id);
            }
        }

        // Tears down the window and view without telling the server — used before the server's
        // own Remove and when the view is recreated after reconnecting.
        private void CloseUI(int id)
        {
            // Keyboard capture is released through SetCapture so held keys are let go, and a
            // pending area selection is cancelled.
            if (SessionWindows.Remove(id, out var w)) w.ForceClose();
            if (Capture == id) SetCapture(0);
            if (Selecting == id) Selecting = 0;
            if (Pages.Remove(id, out var p)) p.Detach();
            Frames.Remove(id);
            Cursors.Remove(id);
            cursorSerials.Remove(id);
            ViewScale.Remove(id);
            TabIds.Remove(id);
            Main.SessionsChanged();
        }

        public void PopOut(int id, RectInt32? rect, bool fullScreen)
        {
            // Does nothing for an unknown id or for a session that already has its own window.
            if (!Pages.TryGetValue(id, out var page) || SessionWindows.ContainsKey(id)) return;
            if (Capture == id) SetCapture(0);
            TabIds.Remove(id);
            Main.SessionsChanged();
            page.Detach();
            var w = new SessionWindow(this, id, page);
            SessionWindows[id] = w;
            // A stored rectangle is used only if it is larger than 200×150; otherwise the window
            // opens 40 px right of and below the main window at 1280×800.
            if (rect is { Width: > 200, Height: > 150 }) w.AppWindow.MoveAndResize(rect.Value);
            else
            {
                var pos = Main.AppWindow.Position;
                w.AppWindow.MoveAndResize(new RectInt32(pos.X + 40, pos.Y + 40, 1280, 800));
            }
            w.Activate();
            if (fullScreen) w.SetFullScreen(true);
            // The new placement is saved at once, so the next connect to this connection reopens
            // it the same way.
            RememberLayout(id);
        }

        public void PopIn(int id)
        {
            // Only acts on sessions that currently have their own window; Pages[id] is expected to
            // exist because that window was built from it.
            if (!SessionWindows.Remove(id, out var w)) return;
            w.ForceClose();
            Pages[id].Detach();
            TabIds.Add(id);
            Main.SessionsChanged();
            ShowTab(id);
            var s = Session(id);
            // Recording own = false makes the next connect open this connection as a tab.
            if (s != null) { Core.Send("rememberLayout", new { conn = s.Conn, own = false, monitors = Monitors() }); ReloadTreeQuietly(); }
        }

        /// <summary>
        /// An ended or unknown session simply closes. Otherwise PopCloseAction "return" puts it
        /// back as a tab, "disconnect" closes it, and any other value asks the user.
        /// </summary>
        public async void SessionWindowClosing(int id)
        {
            var s = Session(id);
            if (s == null || s.Ended) { Close(id); return; }
            switch (UI.PopCloseAction)
            {
                case "return": PopIn(id); return;
                case "disconnect": Close(id); return;
            }
            await Dialogs.AskPopClose(this, id);
        }

        /// <summary>
        /// Sends the window's restore rectangle together with its full-screen flag and the current
        /// monitor list, then re-reads the tree.
        /// </summary>
        public void RememberLayout(int id)
        {
            var s = Session(id);
            if (s == null || !SessionWindows.TryGetValue(id, out var w)) return;
            var r = w.RestoreRect;
            Core.Send("rememberLayout", new
                { conn = s.Conn, own = true, fullscreen = w.IsFullScreen, xywh = new[] { r.X, r.Y, r.Width, r.Height }, monitors = Monitors() });
            ReloadTreeQuietly();
        }

        /// <summary>
        /// Used after layout saves, where a failure only means the cached tree is slightly behind.
        /// </summary>
        private void ReloadTreeQuietly() { try { Tree = Core.Get<Tree>("tree"); } catch (CoreException) { } }

        /// <summary>
        /// Each display area becomes an object with a name, bounds and primary flag; Core receives
        /// these with layout requests.
        /// </summary>
        public static object[] Monitors()
        {
            var areas = DisplayArea.FindAll();
            var list = new List<object>();
            for (int i = 0; i < areas.Count; i++)
            {
                var a = areas[i]; var r = a.OuterBounds;
                list.Add(new { name = MonitorName(a, i), x = r.X, y = r.Y, w = r.Width, h = r.Height, primary = a.IsPrimary });
            }
            return list.ToArray();
        }
        /// <summary>
        /// Names come from enumeration order, so the second area at 1920×1080 is "Display 2
        /// (1920×1080)", while the primary is always "Primary".
        /// </summary>
        private static string MonitorName(DisplayArea d, int i) =>
            d.IsPrimary ? "Primary" : $"Display {i + 1} ({d.OuterBounds.Width}×{d.OuterBounds.Height})";

        // ---------- frames, cursors ----------

        private void Tick()
        {
            // fb.Update reports a new picture for that session, which is pushed to its view and,
            // while the grid is shown, to its tile; the cursor is checked every frame regardless.
            foreach (var (id, fb) in Frames)
            {
                if (fb.Update(id))
                {
                    if (Pages.TryGetValue(id, out var p)) p.View.FrameChanged(fb);
                    if (Main.ShowingGrid) Main.Tiles.FrameChanged(id, fb);
                }
                UpdateCursor(id);
            }
            Main.Overlay.Tick();
            foreach (var w in SessionWindows.Values) w.Overlay.Tick();
        }

        /// <summary>
        /// Sessions are refreshed first, so the message, prompt and page steps below see the
        /// current list.
        /// </summary>
        private void SlowTick()
        {
            RefreshSessions();

            // Each queued Core message becomes a toast.
            try { foreach (var m in Core.Get<List<Message>>("messages") ?? new()) Toast(m.Ok, m.Text); } catch (CoreException) { }
            // The returned task is not awaited, so SlowTick carries on while the clipboard read
            // completes.
            SyncClipboard();
            ShowPrompts();

            foreach (var (id, page) in Pages)
            {
                // Session(id) can be null here if Core no longer lists the session.
                page.Update(Session(id));
                page.ReportSize();
            }
            Main.Update();
            Main.Sidebar.UpdateStates();
            foreach (var w in SessionWindows.Values) w.Update();
            Main.LogPage?.Refresh();

            // The file can change under us while we're open; only reload when no editor holds a
            // stale copy (otherwise saving would overwrite the other change, which is exactly the
            // conflict the config module refuses to make on its own).
            if (Editors.Count == 0)
            {
                bool changed = false;
                try { changed = Core.Get<bool>("reload"); }
                catch (CoreException) { }
                // Core reports true only when the file changed; ReloadTree then updates the
                // sidebar.
                if (changed) { ReloadTree(); Toast(true, "Connections reloaded (changed outside GoodRDP)"); }
            }

            if (pendingConnect.Count > 0)
            {
                // The list is swapped out before connecting, so each queued id is tried once.
                var ids = pendingConnect; pendingConnect = new();
                foreach (var id in ids) Connect(id);
                // Full screen from --fullscreen is applied once a connection has become the active
                // tab.
                if (startFullScreen && ActiveId != 0) { startFullScreen = false; Main.SetFullScreen(true); }
            }
        }

        /// <summary>
        /// A failed query keeps the previous dictionary.
        /// </summary>
        public void RefreshSessions()
        {
            try
            {
                var list = Core.Get<List<SessionInfo>>("sessions") ?? new();
                Sessions = list.ToDictionary(s => s.Id);
            }
            catch (CoreException) { }
        }

        private unsafe void UpdateCursor(int id)
        {
            CursorImage img;
            cursorSerials.TryGetValue(id, out ulong have);
            // Any result other than 1 leaves the current cursor untouched; the first call passes
            // serial 0.
            if (Go.GoodRDPCursor(id, have, &img) != 1) return;
            cursorSerials[id] = img.Serial;
            Microsoft.UI.Input.InputCursor cursor = null;
            if (img.Hidden != 0)
            {
                // A hidden cursor becomes a 1×1 fully transparent image with its hotspot at 0,0.
                var blank = stackalloc byte[4] { 0, 0, 0, 0 };
                cursor = InputCursors.FromPixels(blank, 1, 1, 0, 0);
            }
            else if (img.IsDefault == 0 && img.Pixels != null)
            {
                cursor = InputCursors.FromPixels(img.Pixels, img.W, img.H, img.HotX, img.HotY);
            }
            // Pixel memory from the native side is released with its own free call once the cursor
            // has been built from it.
            if (img.Pixels != null) Go.GoodRDPFree(img.Pixels);
            // A default or pixel-less cursor falls back to the system arrow.
            Cursors[id] = cursor ?? Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.Arrow);
            if (Pages.TryGetValue(id, out var p)) p.View.CursorChanged();
        }

        private async Task SyncClipboard()
        {
            // Local → remote: pushed only when it actually changed, since every push makes the
            // server re-announce.
            if (clipboardDirty)
            {
                clipboardDirty = false;
                try
                {
                    var data = Clipboard.GetContent();
                    // Non-text content counts as an empty string, and a failed read leaves the
                    // flag set so the next tick retries.
                    localClipboard = data.Contains(StandardDataFormats.Text) ? await data.GetTextAsync() : "";
                }
                catch { clipboardDirty = true; }
            }
            // Remote → local: applied only while the user still holds what we last sent.
            string sent = null;
            // Core returns text only when the remote side has something new for the local
            // clipboard; null means nothing to apply.
            try { sent = Core.Get<string>("clipboard", new { local = localClipboard }); } catch (CoreException) { }
            if (sent != null)
            {
                // Recording what was placed locally keeps localClipboard equal to what the user
                // now holds.
                localClipboard = sent;
                var o = new DataPackage();
                o.SetText(sent);
                try { Clipboard.SetContent(o); } catch { }
                clipboardDirty = false;
            }
        }

        /// <summary>
        /// The session's own window if it has one, otherwise the main window.
        /// </summary>
        public Microsoft.UI.Xaml.Window WindowFor(int id) =>
            SessionWindows.TryGetValue(id, out var w) ? w : Main;

        // ---------- certificate / sign-in prompts ----------

        private void ShowPrompts()
        {
            // A session needs a prompt while Core reports a certificate or sign-in question for
            // it; the tab is switched only when the session has no window of its own and the grid
            // isn't shown.
            foreach (var s in Sessions.Values)
            {
                if ((s.Cert != null || s.Auth != null) && !prompting.Contains(s.Id))
                {
                    // Bring the question to the user rather than leaving them wondering why
                    // nothing's happening.
                    if (!SessionWindows.ContainsKey(s.Id) && Main.ActiveId != s.Id && !Main.ShowingGrid)
                        Main.Select(s.Id);
                    prompting.Add(s.Id);
                    _ = ShowPrompt(s);
                }
            }
        }

        /// <summary>
        /// A certificate question is handled before a sign-in question. Removing the id in finally
        /// lets the next slow tick prompt again if Core still has a question.
        /// </summary>
        private async Task ShowPrompt(SessionInfo s)
        {
            try
            {
                if (s.Cert != null) await Dialogs.Certificate(this, s, s.Cert);
                else if (s.Auth != null) await Dialogs.SignIn(this, s, s.Auth);
            }
            finally { prompting.Remove(s.Id); }
        }

        // ---------- capture ----------

        public void SetCapture(int id)
        {
            // Setting the same owner again does nothing; otherwise every held key is released
            // first so none stays pressed on the previous target.
            if (Capture == id) return;
            hook?.ReleaseAll();
            Capture = id;
            if (id > 0 && Pages.TryGetValue(id, out var p)) p.View.Focus(FocusState.Programmatic);
            Main.Update();
            foreach (var w in SessionWindows.Values) w.Update();
        }

        // Which sessions receive captured keyboard input right now: just the captured one, or
        // every selected tile when the grid holds the capture.
        public int[] KeyTargets()
        {
            // A captured session that Core no longer lists gets no input.
            if (Capture > 0) return Sessions.ContainsKey(Capture) ? new[] { Capture } : Array.Empty<int>();
            if (Capture == -1)
            {
                var sel = Main.Tiles.Selection;
                var ids = new int[sel.Count]; int i = 0;
                foreach (var id in sel) ids[i++] = id;
                return ids;
            }
            return Array.Empty<int>();
        }

        /// <summary>
        /// Returns the handle of the window that owns the capture, or 0 when there is none or the
        /// grid holds it but isn't shown.
        /// </summary>
        public nint CaptureWindow()
        {
            if (Capture == 0) return 0;
            if (Capture == -1) return Main.ShowingGrid ? Main.Hwnd : 0;  // only the main window hosts the grid
            return SessionWindows.TryGetValue(Capture, out var w) ? w.Hwnd : Main.Hwnd;
        }

        /// <summary>
        /// Focus goes to the sidebar so local shortcuts apply again.
        /// </summary>
        public void ReleaseCapture(bool announce = true)
        {
            SetCapture(0);
            Main.FocusSidebar();
            if (announce) Toast(true, "Keyboard released — shortcuts work in GoodRDP again");
        }

        /// <summary>
        /// Grid capture maps to WindowFor(0), the main window; deactivating the window that holds
        /// the capture releases it.
        /// </summary>
        public void WindowDeactivated(Window w)
        {
            if (Main == null || Main.IsClosed) return;
            if (Capture != 0 && WindowFor(Capture == -1 ? 0 : Capture) == w) SetCapture(0);
        }

        // ---------- actions ----------

        public void SendCombo(IEnumerable<string> keys, int[] ids)
        {
            // The key names and target ids are forwarded to Core together, so one call reaches
            // every selected session.
            Core.Send("combo", new { ids, keys });
        }

        /// <summary>
        /// Core's reply text is shown either way, then sessions are refreshed so the recording
        /// state shows on the next update.
        /// </summary>
        public void ToggleRecording(int id)
        {
            try { var r = Core.Get<Recorded>("record", new { id }); Toast(r.Ok, r.Text); }
            catch (CoreException ex) { Toast(false, ex.Message); }
            RefreshSessions();
            Main.Update();
        }

        public void Screenshot(int id) => Core.Send("screenshot", new { id });

        /// <summary>
        /// Updating the page right away lets it show the selection mode without waiting for a slow
        /// tick.
        /// </summary>
        public void StartSelecting(int id)
        {
            Selecting = id;
            if (Pages.TryGetValue(id, out var p)) p.Update(Session(id));
        }

        /// <summary>
        /// Coordinates are truncated by the int casts, e.g. a width of 100.7 becomes 100; a null
        /// rectangle is sent with only x = 0 and y = 0.
        /// </summary>
        public void SetRegion(int id, global::Windows.Foundation.Rect? r)
        {
            if (r is { } rr)
            {
                Core.Send("region", new { id, x = (int)rr.X, y = (int)rr.Y, w = (int)rr.Width, h = (int)rr.Height });
                Toast(true, $"Recording area set to {(int)rr.Width}×{(int)rr.Height}");
            }
            else Core.Send("region", new { id, x = 0, y = 0 });
            RefreshSessions();
            if (Pages.TryGetValue(id, out var p)) p.View.Invalidate();
        }

        // A toast belongs to whichever window the user is looking at; if a pop-out session window
        // is foreground, the message appears there rather than on the hidden main one.
        public void Toast(bool ok, string text)
        {
            // The foreground window handle is compared with each session window; if none matches,
            // the toast goes to the main window.
            nint fg = Win32.GetForegroundWindow();
            foreach (var w in SessionWindows.Values) if (w.Hwnd == fg) { w.Toasts.Show(ok, text); return; }
            Main?.Toasts.Show(ok, text);
        }

        /// <summary>
        /// True while any listed session has not ended.
        /// </summary>
        public bool HasLiveSessions => Sessions.Values.Any(s => !s.Ended);

        /// <summary>
        /// The timer stops first so no slow tick runs during shutdown; keys are copied because
        /// RememberLayout reloads the tree while iterating, and layouts are sent before Core is
        /// told to shut down.
        /// </summary>
        public void Shutdown()
        {
            slow?.Stop();
            foreach (int id in SessionWindows.Keys.ToList()) RememberLayout(id);
            Core.Send("shutdown");
            hook?.Dispose();
        }

        // ---------- editors ----------

        public void NewConnection(string group = null) =>
            OpenEditor(new EditorWindow(this, false, "", group ?? Main.Sidebar.SelectedGroupForNew, "", null), "new-conn-" + Guid.NewGuid());
        /// <summary>
        /// New-item editors get a fresh Guid key, so several can be open at once and none collides
        /// with an edit key.
        /// </summary>
        public void NewGroup(string parent = null) =>
            OpenEditor(new EditorWindow(this, true, "", parent ?? Main.Sidebar.SelectedGroup ?? "", "", null), "new-group-" + Guid.NewGuid());
        public void EditConnection(string id) => EditItem(false, id);
        public void EditGroup(string id) => EditItem(true, id);

        /// <summary>
        /// An existing editor for the same item is reused; if activating it throws, its entry is
        /// dropped and a new editor is built.
        /// </summary>
        private void EditItem(bool group, string id)
        {
            string key = (group ? "group:" : "conn:") + id;
            if (Editors.TryGetValue(key, out var existing))
            {
                try { existing.Activate(); return; }
                catch { Editors.Remove(key); }
            }
            ItemData d;
            // The request carries group = id for groups and id for connections.
            try { d = Core.Get<ItemData>("item", group ? new { group = id } : (object)new { id }); }
            catch (CoreException ex) { Toast(false, ex.Message); return; }
            OpenEditor(new EditorWindow(this, group, id, d.Group, d.Name, d.Own ?? new()), key);
        }

        /// <summary>
        /// The key is set on the editor and registered before activation.
        /// </summary>
        private void OpenEditor(EditorWindow e, string key)
        {
            e.Key = key;
            Editors[key] = e;
            e.Activate();
        }
    }
}
