/*
 * Shows the saved connections and groups as a searchable tree, with an add menu and a settings
 * entry below it. Reload rebuilds every node from app.Groups and app.Connections and keeps the
 * same selection. While it builds, each connection's row widgets go into byConn, so UpdateStates
 * can recolour status dots and session counts without rebuilding. The ids of collapsed groups are
 * kept in a pipe-joined registry value, read once in the constructor and written on every expand
 * or collapse by the user. Drag-and-drop, deletes, edits and imports go through the app, Core and
 * Dialogs, and a tree change is then shown by reloading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Graphics.Canvas;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;

namespace GoodRDP;

/// <summary>the connections tree with its toolbar buttons</summary>
public sealed class Sidebar : Grid
{
	readonly App app;
	readonly AutoSuggestBox search = new() { PlaceholderText = "Search connections", QueryIcon = new SymbolIcon(Symbol.Find) };
	readonly TreeView tree = new() { SelectionMode = TreeViewSelectionMode.Single, CanDragItems = true, AllowDrop = true, CanReorderItems = true };
	/// <summary>
	/// Maps a connection id to every list item registered for it during the current build, and is
	/// cleared at the start of each Reload.
	/// </summary>
	readonly Dictionary<string, List<ListItem>> byConn = new();  // for state & count updates
	/// <summary>
	/// Group ids the user has collapsed; groups not in this set start expanded.
	/// </summary>
	readonly HashSet<string> collapsed;

	/// <summary>
	/// Rewrites the whole set as one pipe-separated string under the app's key in
	/// HKEY_CURRENT_USER, creating the key if needed.
	/// </summary>
	void SaveCollapsed()
	{
		using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\GoodRDP");
		key.SetValue("Collapsed", string.Join("|", collapsed));
	}

	public Sidebar(App app)
	{
		this.app = app;
		// The template only puts each node's Content into a TreeViewItem, so the panels built in
		// GroupNode and ConnNode are what gets displayed, and their Tag carries the ListItem.
		tree.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
			@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><TreeViewItem Content=""{Binding Content}"" HorizontalContentAlignment=""Stretch""/></DataTemplate>");
		// A missing key or value gives an empty string, so the set starts empty and every group is
		// expanded.
		using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\GoodRDP"))
			collapsed = new((key?.GetValue("Collapsed") as string ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries));
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                   // search
		RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });  // tree
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                   // actions + settings
		Padding = new(4, 0, 4, 4);

		search.Margin = new(8, 4, 8, 8);
		// Only typing triggers a rebuild; changes to the text made in code do not.
		search.TextChanged += (_, e) => { if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput) Reload(); };
		Children.Add(search);

		tree.ItemInvoked += (_, _) => { };
		// On a group a double-tap opens its editor and on a connection it connects; the event is
		// marked handled only when an item was hit.
		tree.DoubleTapped += (_, e) =>
		{
			ListItem? it = ItemAt(e.OriginalSource);
			if (it != null)
			{
				if (it.IsGroup) app.EditGroup(it.Id); else app.Connect(it.Id);
				e.Handled = true;
			}
		};
		tree.KeyDown += (_, e) =>
		{
			// Enter connects only when a connection is selected; on a group it does nothing.
			if (e.Key == Windows.System.VirtualKey.Enter && Selected is { IsGroup: false } s) app.Connect(s.Id);
			else if (e.Key == Windows.System.VirtualKey.Delete) DeleteSelected();
			else if (e.Key == Windows.System.VirtualKey.F2) EditSelected();
		};
		tree.Expanding += (_, e) =>  // persist folder expand/collapse; writes during Reload() are suppressed
		{
			if (building) return;
			if ((e.Node.Content as FrameworkElement)?.Tag is ListItem li) { collapsed.Remove(li.Id); SaveCollapsed(); }
		};
		tree.Collapsed += (_, e) =>
		{
			if (building) return;
			if ((e.Node.Content as FrameworkElement)?.Tag is ListItem li) { collapsed.Add(li.Id); SaveCollapsed(); }
		};
		tree.DragItemsCompleted += (_, e) => Moved(e);
		AutomationProperties.SetName(tree, "Connections");
		SetRow(tree, 1);
		Children.Add(tree);

		StackPanel bar = new() { Spacing = 2, Margin = new(0, 4, 0, 0) };
		// ➕ with flyout
		DropDownButton add = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
			Style = Ui.Style("DefaultButtonStyle") };
		add.Content = Row("\uE710", "New connection");
		add.Background = new SolidColorBrush(Colors.Transparent); add.BorderThickness = new(0);
		MenuFlyout addMenu = new();
		addMenu.Items.Add(Ui.Item("New connection…", () => app.NewConnection(null), "\uE7F4"));
		addMenu.Items.Add(Ui.Item("New group…", () => app.NewGroup(null), "\uE8B7"));
		addMenu.Items.Add(new MenuFlyoutSeparator());
		addMenu.Items.Add(Ui.Item("Import .rdp files…", () => Dialogs.ImportRDPPicker(app, SelectedGroupForNew), "\uE8B5"));
		addMenu.Items.Add(Ui.Item("Import connections…", () => Dialogs.ImportTOML(app), "\uE8B5"));
		addMenu.Items.Add(Ui.Item("Export connections…", () => Dialogs.ExportTOML(app, ""), "\uEDE1"));
		add.Flyout = addMenu;
		bar.Children.Add(add);
		// The list has a single entry, so index 0 means settings is shown and -1 means it is not.
		settingsList.Items.Add(new ListViewItem { Content = Row("\uE713", "Settings"), Padding = new(8, 0, 8, 0) });
		settingsList.SelectionChanged += (_, _) =>
		{
			if (settingsSync) return;
			// When the selection is cleared, index -1 goes to the else branch and tells the main
			// view that sessions changed.
			if (settingsList.SelectedIndex == 0) app.Main.ShowSettings(); else app.Main.SessionsChanged();
		};
		bar.Children.Add(settingsList);
		SetRow(bar, 2);
		Children.Add(bar);
		Reload();
	}

	static StackPanel Row(string glyph, string text)
	{
		StackPanel sp = new() { Orientation = Orientation.Horizontal, Spacing = 14, Padding = new(4, 2, 0, 2) };
		sp.Children.Add(Ui.Icon(glyph, 16)); sp.Children.Add(new TextBlock { Text = text });
		return sp;
	}

	readonly ListView settingsList = new() { SelectionMode = ListViewSelectionMode.Single, Padding = new(0) };
	bool settingsSync;
	/// <summary>
	/// Sets the selection from code; settingsSync stops the SelectionChanged handler from calling
	/// back into the app.
	/// </summary>
	public void SettingsSelected(bool on)
	{
		settingsSync = true;
		settingsList.SelectedIndex = on ? 0 : -1;
		settingsSync = false;
	}

	public void FocusList() => tree.Focus(FocusState.Programmatic);

	/// <summary>
	/// An empty or whitespace-only filter matches everything; otherwise the trimmed text must
	/// appear in the name, host or user, ignoring case.
	/// </summary>
	bool Matches(ConnItem c)
	{
		string f = search.Text.Trim();
		return f == "" || c.Name.Contains(f, StringComparison.CurrentCultureIgnoreCase) || c.Host.Contains(f, StringComparison.CurrentCultureIgnoreCase)
			|| c.User.Contains(f, StringComparison.CurrentCultureIgnoreCase);
	}

	/// <summary>builds a subtree of tree nodes from the connections tree, filtered by the search</summary>
	TreeViewNode GroupNode(GroupItem g)
	{
		ListItem li = new() { IsGroup = true, Id = g.Id, Name = g.Name };
		StackPanel sp = new() { Orientation = Orientation.Horizontal, Spacing = 10, Tag = li };
		sp.Children.Add(Ui.Icon("\uE8B7", 16));
		sp.Children.Add(new TextBlock { Text = g.Name });
		sp.ContextFlyout = Menu(li);
		TreeViewNode node = new() { Content = sp };
		Fill(node.Children, g.Id);
		// While a search is active every group is expanded, even if it is stored as collapsed.
		node.IsExpanded = !collapsed.Contains(g.Id) || search.Text.Trim() != "";  // while searching, show matches
		return node;
	}

	TreeViewNode ConnNode(ConnItem c)
	{
		ListItem li = new() { Id = c.Id, Name = c.Name };
		Grid row = new() { Tag = li, ColumnSpacing = 10 };
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.Children.Add(Ui.Icon("\uE7F4", 16));
		TextBlock name = new() { Text = c.Name, TextTrimming = TextTrimming.CharacterEllipsis };
		SetColumn(name, 1);
		row.Children.Add(name);
		li.Count = Ui.Secondary("", false);
		SetColumn(li.Count, 2);
		row.Children.Add(li.Count);
		// The dot starts hidden and gets its colour and visibility from UpdateStates.
		li.Dot = Ui.Dot(Ui.StateColor(""), 8);
		li.Dot.Visibility = Visibility.Collapsed;
		li.Dot.Margin = new(0, 0, 8, 0);
		SetColumn(li.Dot, 3);
		row.Children.Add(li.Dot);
		// The tooltip shows "user@host", or just the host when no user is set.
		ToolTipService.SetToolTip(row, c.User == "" ? c.Host : c.User + "@" + c.Host);
		row.ContextFlyout = Menu(li);
		// Registers this row so UpdateStates can reach it by connection id.
		if (!byConn.TryGetValue(c.Id, out List<ListItem>? l)) byConn[c.Id] = l = new();
		l.Add(li);
		return new TreeViewNode { Content = row };
	}

	/// <summary>
	/// Adds the groups and then the connections whose parent id is parent, with "" meaning the
	/// root; GroupNode calls back into Fill, so nesting is built depth-first.
	/// </summary>
	void Fill(IList<TreeViewNode> into, string parent)
	{
		// Groups are sorted by Order, then by name ignoring case: with Order 0 "b", Order 0 "A"
		// and Order 1 "a", the result is A, b, a.
		foreach (GroupItem g in app.Groups.Where(g => g.Parent == parent).OrderBy(g => g.Order).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
		{
			TreeViewNode gn = GroupNode(g);
			// During a search a group with no matching descendants is dropped; without a search
			// empty groups stay.
			if (search.Text.Trim() == "" || gn.Children.Count > 0) into.Add(gn);
		}
		foreach (ConnItem c in app.Connections.Where(c => c.Group == parent && Matches(c)).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)) into.Add(ConnNode(c));
	}

	bool building;  // suppresses persisting collapse-state while the tree is rebuilt

	public void Reload()
	{
		// Setting IsExpanded on new nodes can raise Expanding or Collapsed, and without this flag
		// a search-forced expand would remove ids from the saved collapsed set.
		building = true;
		// The selection is read before the nodes are cleared and then found again by kind and id,
		// because the rebuilt nodes are new objects.
		ListItem? sel = Selected;
		byConn.Clear();
		tree.RootNodes.Clear();
		Fill(tree.RootNodes, "");
		building = false;
		if (sel != null) Select(sel.IsGroup, sel.Id);
		UpdateStates();
	}

	/// <summary>
	/// Yields every node depth-first, each parent before its children.
	/// </summary>
	IEnumerable<TreeViewNode> All(IList<TreeViewNode> nodes)
	{
		foreach (TreeViewNode n in nodes) { yield return n; foreach (TreeViewNode x in All(n.Children)) yield return x; }
	}

	public void Select(bool group, string id)
	{
		foreach (TreeViewNode n in All(tree.RootNodes))
			if (n.Content is FrameworkElement fe && fe.Tag is ListItem li && li.IsGroup == group && li.Id == id)
			{
				// Expands every ancestor so the selected node is visible; only the first match is
				// selected.
				for (TreeViewNode? p = n.Parent; p != null; p = p.Parent) p.IsExpanded = true;
				tree.SelectedNode = n;
				return;
			}
	}

	/// <summary>recalculates the status dots and counts from the session list</summary>
	public void UpdateStates()
	{
		// States not listed rank 0, below Disconnected.
		Dictionary<string, int> rank = new() { ["Connected"] = 4, ["Connecting"] = 3, ["Reconnecting"] = 3, ["Failed"] = 2, ["Disconnected"] = 1 };
		foreach ((string conn, List<ListItem> items) in byConn)
		{
			List<SessionInfo> ss = app.Sessions.Values.Where(s => s.Conn == conn).ToList();
			// The highest-ranked session decides the dot: a Failed and a Connecting session show
			// Connecting (3 beats 2), and the count shows "2".
			SessionInfo? best = ss.OrderByDescending(s => rank.GetValueOrDefault(s.State)).FirstOrDefault();
			foreach (ListItem li in items)
			{
				if (best == null) li.Dot.Visibility = Visibility.Collapsed;
				else
				{
					li.Dot.Visibility = Visibility.Visible;
					((SolidColorBrush)li.Dot.Fill).Color = Ui.StateColor(best.State);
					ToolTipService.SetToolTip(li.Dot, Ui.StateText(best));
				}
				// A single session shows no number; the count appears only from two sessions
				// upward.
				li.Count.Text = ss.Count > 1 ? ss.Count.ToString() : "";
			}
		}
	}

	static ListItem? ItemAt(object? source)
	{
		// walks up from the actually clicked element (through the DataTemplates) to the TreeViewItem or the row grid
		for (DependencyObject? d = source as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
		{
			// Tries the item's Content Tag first, then the Content of the TreeViewNode held in its
			// DataContext; if neither carries a ListItem, the walk returns null.
			if (d is TreeViewItem tvi)
				return (tvi.Content as FrameworkElement)?.Tag as ListItem ?? ((tvi.DataContext as TreeViewNode)?.Content as FrameworkElement)?.Tag as ListItem;
			if (d is FrameworkElement fe && fe.Tag is ListItem li) return li;
		}
		return null;
	}

	public ListItem? Selected => (tree.SelectedNode?.Content as FrameworkElement)?.Tag as ListItem;
	public string? SelectedConn => Selected is { IsGroup: false } s ? s.Id : null;
	public string? SelectedGroup => Selected is { IsGroup: true } g ? g.Id : null;
	/// <summary>
	/// A selected group gives its own id, and a selected connection gives its parent group, or the
	/// root when the connection is not found.
	/// </summary>
	public string SelectedGroupForNew => SelectedGroup ?? (SelectedConn is string c ? (app.Conn(c)?.Group ?? "") : "");  // root if nothing is selected

	public void EditSelected()
	{
		if (SelectedConn is string a) app.EditConnection(a);
		else if (SelectedGroup is string g) app.EditGroup(g);
	}

	public void DeleteSelected()
	{
		if (Selected is ListItem li) Dialogs.ConfirmDelete(app, li.IsGroup, li.Id);
	}

	/// <summary>the context menu is built lazily when opened, so it always has the current state</summary>
	MenuFlyout Menu(ListItem it)
	{
		// One flyout per row; its items are rebuilt each time it opens.
		MenuFlyout m = new();
		m.Opening += (_, _) =>
		{
			m.Items.Clear();
			if (!it.IsGroup)
			{
				string? id = it.Id;
				m.Items.Add(Ui.Item("Connect", () => app.Connect(id), "\uE7F4"));
				m.Items.Add(Ui.Item("Connect in new window", () => app.Connect(id, true), "\uE8A7"));
				// "Show session" opens the first matching session id in the list when there are
				// several.
				List<int> open = app.Sessions.Values.Where(s => s.Conn == id).Select(s => s.Id).ToList();
				if (open.Count > 0) m.Items.Add(Ui.Item("Show session", () => app.ShowTab(open[0]), "\uE737"));
				m.Items.Add(new MenuFlyoutSeparator());
				m.Items.Add(Ui.Item("Edit…", () => app.EditConnection(id), "\uE70F"));
				m.Items.Add(Ui.Item("Duplicate", () => Duplicate(id), "\uE8C8"));
				m.Items.Add(Ui.Item("Export as .rdp file…", () => Dialogs.ExportRDP(app, id), "\uEDE1"));
				ConnItem? conn = app.Conn(id);
				if (conn != null) m.Items.Add(Ui.Item("Copy address", () =>
				{
					DataPackage dp = new();
					// An empty port or 3389 copies just the host; port 3390 on host "srv" copies
					// "srv:3390".
					dp.SetText(conn.Port is "" or "3389" ? conn.Host : conn.Host + ":" + conn.Port);
					Clipboard.SetContent(dp);
				}, "\uE8C8"));
				bool has = false;
				// has stays false when the lookup throws CoreException, and it is passed to
				// Ui.Item with the forget item.
				try { has = Core.Get<Dictionary<string, bool>>("secrets", new { Id = id }).GetValueOrDefault("password"); }
				catch (CoreException) { /* no secret file -> none stored */ }
				m.Items.Add(Ui.Item("Forget saved password", () => { Core.Send("forgetPassword", new { Id = id }); app.Toast(true, "The saved password was removed from Credential Manager"); }, "\uE72E", has));
				m.Items.Add(new MenuFlyoutSeparator());
				m.Items.Add(Ui.Item("Delete…", () => Dialogs.ConfirmDelete(app, false, id), "\uE74D"));
			}
			else
			{
				string? id = it.Id;
				m.Items.Add(Ui.Item("New connection in “" + it.Name + "”…", () => app.NewConnection(id), "\uE710"));
				m.Items.Add(Ui.Item("New subgroup…", () => app.NewGroup(id), "\uE8B7"));
				m.Items.Add(new MenuFlyoutSeparator());
				m.Items.Add(Ui.Item("Edit group defaults…", () => app.EditGroup(id), "\uE70F"));
				m.Items.Add(Ui.Item("Import .rdp files into group…", () => Dialogs.ImportRDPPicker(app, id), "\uE8B5"));
				m.Items.Add(Ui.Item("Export group as .rdp files…", () => Dialogs.ExportRDPFolder(app, id), "\uEDE1"));
				m.Items.Add(Ui.Item("Export group…", () => Dialogs.ExportTOML(app, id), "\uEDE1"));
				m.Items.Add(new MenuFlyoutSeparator());
				m.Items.Add(Ui.Item("Delete group…", () => Dialogs.ConfirmDelete(app, true, id), "\uE74D"));
			}
		};
		m.Items.Add(new MenuFlyoutItem { Text = "…" });  // replaced when it opens
		return m;
	}

	record Dup(string Id);

	void Duplicate(string id)
	{
		try
		{
			// Core returns the id of the new copy; the tree is reloaded before Select so that a
			// node with that id exists, and then its editor opens.
			Dup r = Core.Get<Dup>("duplicate", new { Id = id });
			app.ReloadTree();
			Select(false, r.Id);
			app.EditConnection(r.Id);
		}
		catch (CoreException ex) { app.Toast(false, ex.Message); }
	}

	/// <summary>after a drag & drop; each item is moved individually; dropping on a connection is refused</summary>
	void Moved(TreeViewDragItemsCompletedEventArgs e)
	{
		// A null NewParentItem means the items were dropped at the root, so parent stays "".
		ListItem? target = ((e.NewParentItem as TreeViewNode)?.Content as FrameworkElement)?.Tag as ListItem;
		string parent = target != null && target.IsGroup ? target.Id : "";
		// Dropping onto a connection sets ok to false, so no move is sent for any item and one
		// toast explains why.
		bool ok = target == null || target.IsGroup;
		foreach (object? o in e.Items)
			if (o is TreeViewNode n && n.Content is FrameworkElement fe && fe.Tag is ListItem li)
			{
				if (ok)
				{
					// Groups are moved by Id and Parent, connections by Conn and Group; a failing
					// item shows its own toast and the rest are still moved.
					try { if (li.IsGroup) Core.Call("move", new { Id = li.Id, Parent = parent }); else Core.Call("move", new { Conn = li.Id, Group = parent }); }
					catch (CoreException ex) { app.Toast(false, ex.Message); }
				}
			}
		if (!ok) app.Toast(false, "Drop connections on a group, or between items");
		app.ReloadTree();  // always rebuild — the tree view has already moved the nodes itself
	}
}
