using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace GoodRDP;

/// <summary>
/// Creates or edits one connection or group. An option left empty isn't saved, so it keeps
/// inheriting: from the group's defaults, else the schema default.
/// </summary>
public sealed class EditorWindow : Window
{
    sealed record Saved(string Id);

    readonly App app;
    readonly bool isGroup;
    readonly string id;
    readonly TextBox nameBox;
    readonly ComboBox groupBox = new() { MinWidth = 260 };
    // Parallel to groupBox's entries; "" is the root.
    readonly List<string> groupIds = [""];
    // Each option's value as the form holds it, "" when left to inherit.
    readonly Dictionary<string, Func<string>> values = new();
    readonly InfoBar error = new() { Severity = InfoBarSeverity.Error, Margin = new Thickness(24, 0, 24, 8) };

    public string Key { get; set; } = "";

    public EditorWindow(App app, bool isGroup, string id, string group, string name, Dictionary<string, string>? own)
    {
        this.app = app; this.isGroup = isGroup; this.id = id;
        Title = (id == "" ? (isGroup ? "New group" : "New connection") : isGroup ? $"Defaults for “{name}”" : name) + " — GoodRDP";
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "GoodRDP.ico"));
        // Sized in DPI-scaled pixels and centred over the main window, as LicencesWindow is.
        double s = Win32.GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        int w = (int)(640 * s), h = (int)(760 * s);
        var owner = app.Main.AppWindow;
        AppWindow.MoveAndResize(new RectInt32(owner.Position.X + (owner.Size.Width - w) / 2,
                                              owner.Position.Y + (owner.Size.Height - h) / 2, w, h));
        // Without this App never reloads the connections file again (App.SlowTick).
        Closed += (_, _) => app.Editors.Remove(Key);

        var body = new StackPanel { Spacing = 4, Padding = new Thickness(24, 12, 24, 24) };
        body.Children.Add(Ui.Secondary(isGroup
            ? "Connections in this group use these settings unless they set their own."
            : "A setting left empty is inherited from the group, or else GoodRDP's default."));
        nameBox = new TextBox { Text = name, MinWidth = 260 };
        body.Children.Add(Ui.Card("Name", null, nameBox));
        groupBox.Items.Add("(none)");
        AddGroups("", "");
        groupBox.SelectedIndex = Math.Max(0, groupIds.IndexOf(group));
        body.Children.Add(Ui.Card(isGroup ? "Parent group" : "Group", null, groupBox));

        // GroupBy keeps the schema's order of sections and of options within them.
        foreach (var section in app.Schema.Options.GroupBy(o => o.Section))
        {
            if (section.Key != "") body.Children.Add(Ui.Heading(section.Key));
            foreach (var o in section)
                body.Children.Add(Ui.Card(o.Label, o.Help, Field(o, own != null && own.TryGetValue(o.Key, out var v) ? v : "")));
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Ui.Button("Save", Save, accent: true));
        buttons.Children.Add(Ui.Button("Cancel", Close));
        var bar = new Grid
        {
            Padding = new Thickness(24, 12, 24, 12),
            BorderBrush = Ui.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        bar.Children.Add(buttons);
        // The core builds the command from the saved settings, so only a saved connection has one.
        if (id != "" && !isGroup)
            bar.Children.Add(Ui.Button("FreeRDP command…", () =>
            {
                try { Dialogs.Command(this, Core.Get<string>("command", new { id })); }
                catch (CoreException ex) { Fail(ex.Message); }
            }));

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetRow(error, 1); root.Children.Add(error);
        Grid.SetRow(bar, 2); root.Children.Add(bar);
        Content = root;
    }

    // Groups in the sidebar's order, each shown with its path. A group's own subtree is skipped,
    // so it can't be moved under itself.
    void AddGroups(string parent, string path)
    {
        foreach (var g in app.Groups.Where(g => g.Parent == parent).OrderBy(g => g.Order).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            if (isGroup && g.Id == id) continue;
            groupIds.Add(g.Id);
            groupBox.Items.Add(path + g.Name);
            AddGroups(g.Id, path + g.Name + " › ");
        }
    }

    // Text and numbers are text boxes (values stay strings). Bool and choice get an "Inherit"
    // entry first, because an unset value must stay apart from Off or from any one choice.
    FrameworkElement Field(OptionDef o, string v)
    {
        if (o.Kind is "bool" or "choice")
        {
            List<Choice> choices = o.Kind == "bool"
                ? [new() { Value = "true", Label = "On" }, new() { Value = "false", Label = "Off" }]
                : o.Choices ?? [];
            var d = choices.FirstOrDefault(c => c.Value == o.Default)?.Label ?? o.Default;
            var box = new ComboBox { MinWidth = 260 };
            box.Items.Add(d == "" ? "Inherit" : $"Inherit ({d})");
            foreach (var c in choices) box.Items.Add(c.Label);
            // Not found gives -1, so an unknown or unset value shows Inherit.
            box.SelectedIndex = choices.FindIndex(c => c.Value == v) + 1;
            values[o.Key] = () => box.SelectedIndex > 0 ? choices[box.SelectedIndex - 1].Value : "";
            return box;
        }
        // The group chain's value isn't known here, so the placeholder shows the schema default.
        var text = new TextBox { Text = v, MinWidth = 260, PlaceholderText = o.Default == "" ? "Inherited" : o.Default };
        values[o.Key] = () => text.Text.Trim();
        return text;
    }

    void Save()
    {
        var own = values.Select(p => (p.Key, Value: p.Value())).Where(p => p.Value != "").ToDictionary(p => p.Key, p => p.Value);
        string name = nameBox.Text, group = groupIds[Math.Max(0, groupBox.SelectedIndex)];
        try
        {
            var r = Core.Get<Saved>(isGroup ? "saveGroup" : "saveConn",
                isGroup ? new { id, parent = group, name, own } : (object)new { id, group, name, own });
            app.ReloadTree();
            app.Main.Sidebar.Select(isGroup, r.Id);
            Close();
        }
        // A refusal (no name, no host, …) is a sentence for the user; the window stays open.
        catch (CoreException ex) { Fail(ex.Message); }
    }

    void Fail(string message)
    {
        error.Message = message;
        error.IsOpen = true;
    }
}
