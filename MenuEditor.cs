/*
 * Edits a menu in a checked list view: each row's Tag holds its MenuEntry record and its checkbox
 * holds whether the entry is shown. SetEntries resolves a stored menu against the drives and
 * file-system plugins present now, and Entries reads the rows back in display order. Changes to a
 * row go through Describe, which stores a new record and redraws the row's text, key, icon and
 * colour from it. A hidden combo box laid over the Key cell edits shortcut keys between
 * BeginKeyEdit and EndKeyEdit. Side buttons and list keys move, add, edit and remove rows, and
 * UpdateButtons enables them from the selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TCPowerToys {
  sealed partial class MenuEditor : TableLayoutPanel {
    readonly ListView list = new ThemedListView {
      View = View.Details, CheckBoxes = true, FullRowSelect = true, MultiSelect = false,
      HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, Dock = DockStyle.Fill,
    };
    readonly ImageList images = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
    /// <summary>
    /// Maps each Image instance already added to images to its key, so repeated icons are stored in
    /// the ImageList once.
    /// </summary>
    readonly Dictionary<Image, string> imageKeys = new();
    readonly Button up, down, edit, remove;
    readonly ComboBox keyBox = new ComboBox {
      DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 20, Visible = false};
    /// <summary>
    /// Row whose Key cell keyBox is editing, or null when no key edit is open.
    /// </summary>
    ListViewItem keyItem;
    /// <summary>
    /// Updated on every mouse down, so that a double click on the Key cell opens the key box rather
    /// than the edit dialog.
    /// </summary>
    bool keyCellClicked;
    /// <summary>
    /// Keyed by the first two characters of the drive name, e.g. "C:", ignoring case; rebuilt on
    /// each SetEntries.
    /// </summary>
    Dictionary<string, DriveInfo> drives = new(StringComparer.OrdinalIgnoreCase);
    List<string> plugins = new();
    /// <summary>
    /// Called on each use, so every call gets the value current at that moment.
    /// </summary>
    readonly Func<string> wincmdIni;

    public MenuEditor(Func<string> wincmdIni) {
      this.wincmdIni = wincmdIni;
      Dock = DockStyle.Fill;
      ColumnCount = 2;
      RowCount = 2;
      ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      RowStyles.Add(new RowStyle(SizeType.AutoSize));

      // Scales 16 logical pixels by DPI: at 144 DPI, 16 * 144 / 96 = 24 pixels.
      int iconSize = (int)Math.Round(16 * DeviceDpi / 96f);
      images.ImageSize = new(iconSize, iconSize);
      list.SmallImageList = images;
      list.Columns.Add("Item");
      list.Columns.Add("Key");
      list.Columns.Add("Opens");
      list.ClientSizeChanged += (_, _) => SizeColumns();
      list.SelectedIndexChanged += (_, _) => UpdateButtons();
      list.KeyDown += OnListKeyDown;
      Theme.Changed += OnThemeChanged;
      // Theme.Changed is static, so without this a disposed editor would stay subscribed and keep
      // being called.
      Disposed += (_, _) => Theme.Changed -= OnThemeChanged;

      var side = new FlowLayoutPanel {
        FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
        Margin = new(6, 0, 0, 0),
      };
      up = SideButton(side, "Move &up", () => MoveSelected(-1));
      down = SideButton(side, "Move dow&n", () => MoveSelected(1));
      // The larger top margin sets this button apart from the move buttons above it.
      SideButton(side, "Add &folder...", AddFolder).Margin = new(3, 10, 3, 3);
      SideButton(side, "Add &separator", () => Insert(new SeparatorEntry()));
      edit = SideButton(side, "&Edit...", Edit);
      remove = SideButton(side, "&Remove", Remove);
      SideButton(side, "Restore &default", RestoreDefault).Margin = new(3, 10, 3, 3);

      // Item 0 is "(none)", so combo index i + 1 stands for Settings.ItemKeys[i]; BeginKeyEdit and
      // EndKeyEdit both rely on this offset.
      keyBox.Items.Add("(none)");
      foreach (Keys key in Settings.ItemKeys) keyBox.Items.Add(Settings.FormatItemKey(key));
      keyBox.SelectionChangeCommitted += (_, _) => EndKeyEdit(commit: true);
      // Closing without a choice cancels; BeginInvoke defers the cancel until queued messages are
      // handled, so a commit from the same close can run first, after which keyItem is null and
      // this call returns at once.
      keyBox.DropDownClosed += (_, _) => BeginInvoke(new Action(() => EndKeyEdit(commit: false)));
      keyBox.Leave += (_, _) => EndKeyEdit(commit: false);
      // As a child of the list, keyBox is positioned in list client coordinates, the same ones
      // sub-item Bounds use.
      list.Controls.Add(keyBox);
      list.MouseDown += OnListMouseDown;
      // Scrolling would move the cell away from the stationary box, so the edit is cancelled.
      list.MouseWheel += (_, _) => EndKeyEdit(commit: false);

      Controls.Add(list, 0, 0);
      Controls.Add(side, 1, 0);
      var note = new Label {
        Text = "Unchecked items are hidden. Click the Key column (or press F4) to give an item a " +
               "shortcut key: pressed in the open menu, it opens the item at once (with Shift: in a " +
               "new tab). New drives and plugins, e.g. a USB stick, appear after the last drive or " +
               "plugin.",
        AutoSize = true, UseMnemonic = false, MaximumSize = new(560, 0), Margin = new(3, 6, 3, 3),
      };
      Controls.Add(Theme.Mark(note, ThemeRole.Note), 0, 1);
      SetColumnSpan(note, 2);

      list.DoubleClick += (_, _) => { if (edit.Enabled && !keyCellClicked) Edit(); };
      UpdateButtons();
    }

    /// <summary>
    /// Copies each row's record with Enabled taken from its checkbox; the Tag records themselves
    /// are left unchanged.
    /// </summary>
    public List<MenuEntry> Entries => list.Items.Cast<ListViewItem>()
      .Select(i => ((MenuEntry)i.Tag) with { Enabled = i.Checked }).ToList();

    /// <summary>
    /// Re-reads drives and plugins before Settings.Resolve merges them into the menu, then replaces
    /// all rows and selects the first.
    /// </summary>
    public void SetEntries(IReadOnlyList<MenuEntry> menu) {
      drives = MenuItems.Drives().ToDictionary(d => d.Name.Substring(0, 2), StringComparer.OrdinalIgnoreCase);
      plugins = TotalCommander.FileSystemPlugins(TotalCommander.MainWindows().FirstOrDefault(),
        wincmdIni());
      list.BeginUpdate();
      list.Items.Clear();
      foreach (var entry in Settings.Resolve(menu, drives.Keys, plugins)) list.Items.Add(CreateItem(entry));
      list.EndUpdate();
      if (list.Items.Count > 0) list.Items[0].Selected = list.Items[0].Focused = true;
      UpdateButtons();
    }

    /// <summary>
    /// Round-trips the rows through Entries, keeping unsaved edits and check states while drive and
    /// plugin status is refreshed.
    /// </summary>
    public void Reload() {
      SetEntries(Entries);
    }

    /// <summary>
    /// The two empty sub-items must exist before Describe writes SubItems[1] (Key) and SubItems[2]
    /// (Opens).
    /// </summary>
    ListViewItem CreateItem(MenuEntry entry) {
      var item = new ListViewItem { Checked = entry.Enabled };
      item.SubItems.Add("");
      item.SubItems.Add("");
      Describe(item, entry);
      return item;
    }

    /// <summary>
    /// Stores entry as the row's Tag and derives all visible cells from it. A drive letter missing
    /// from drives, e.g. "E:", shows just "E:", "Not connected" and a fixed-disk icon, and is drawn
    /// gray like a plugin that isn't installed.
    /// </summary>
    void Describe(ListViewItem item, MenuEntry entry) {
      item.Tag = entry;
      nint window = TotalCommander.MainWindows().FirstOrDefault();
      string name, type;
      Image icon;
      bool exists = true;
      switch (entry) {
      case DriveEntry d:
        exists = drives.TryGetValue(d.Letter, out var info);
        name = exists ? $"{d.Letter}  {MenuItems.DriveLabel(info)}" : d.Letter;
        type = exists ? DriveTypeName(info.DriveType) : "Not connected";
        icon = MenuItems.DriveIcon(exists ? info.DriveType : DriveType.Fixed);
        break;
      case PluginEntry p:
        exists = plugins.Contains(p.Name, StringComparer.OrdinalIgnoreCase);
        name = p.Name;
        type = exists ? $"File system plugin  (\\\\\\{p.Name}\\)" : "Plugin not installed";
        icon = MenuItems.PluginIcon(window, wincmdIni(), p.Name);
        break;
      case PathEntry f:
        name = f.Name;
        type = f.Path;
        icon = MenuItems.PathIcon(window, wincmdIni(), f.ExpandedPath);
        break;
      default:
        // Separators show 12 box-drawing characters and no icon, and are always drawn gray.
        name = new string('─', 12);
        type = "Separator";
        icon = null;
        break;
      }
      item.Text = name;
      item.SubItems[1].Text = Settings.FormatItemKey(entry.Key);
      item.SubItems[2].Text = type;
      // An empty ImageKey leaves the row without an icon.
      item.ImageKey = icon == null ? "" : ImageKey(icon);
      // UpdateButtons reads this gray colour to allow removing drives and plugins that are
      // missing.
      item.ForeColor = exists && entry is not SeparatorEntry ? Theme.Text : Theme.GrayText;
    }

    void OnThemeChanged() {
      // Re-describing every row applies the new theme's text colours, which UpdateButtons then
      // compares against.
      foreach (ListViewItem item in list.Items) Describe(item, (MenuEntry)item.Tag);
      UpdateButtons();
    }

    string ImageKey(Image image) {
      if (!imageKeys.TryGetValue(image, out string key)) {
        // Keys are the insertion count as text: "0", "1", "2" and so on.
        imageKeys[image] = key = imageKeys.Count.ToString();
        images.Images.Add(key, image);
      }
      return key;
    }

    /// <summary>
    /// Every other type, including Fixed and Unknown, is shown as "Local disk".
    /// </summary>
    static string DriveTypeName(DriveType type) => type switch {
      DriveType.Network => "Network drive",
      DriveType.CDRom => "CD/DVD drive",
      DriveType.Removable => "Removable drive",
      DriveType.Ram => "RAM disk",
      _ => "Local disk",
    };

    ListViewItem Selected => list.SelectedItems.Count > 0 ? list.SelectedItems[0] : null;

    /// <summary>
    /// Up is enabled except on the first row and down except on the last; only path entries can be
    /// edited. A drive or plugin that is present can only be unchecked, not removed.
    /// </summary>
    void UpdateButtons() {
      var item = Selected;
      var entry = item?.Tag as MenuEntry;
      up.Enabled = item is { Index: > 0 };
      down.Enabled = item is { Index: var i } && i < list.Items.Count - 1;
      edit.Enabled = entry is PathEntry;
      remove.Enabled = entry is PathEntry or SeparatorEntry || item?.ForeColor == Theme.GrayText;
    }

    void OnListMouseDown(object sender, MouseEventArgs e) {
      var hit = list.HitTest(e.Location);
      // The Key column is sub-item index 1.
      keyCellClicked = hit.Item is { } && hit.SubItem is { } &&
                      hit.Item.SubItems.IndexOf(hit.SubItem) == 1;
      // Deferred so the list finishes handling the mouse down before keyBox opens and takes focus.
      if (keyCellClicked && e.Button == MouseButtons.Left) BeginInvoke(new Action(() => BeginKeyEdit(hit.Item)));
    }

    void BeginKeyEdit(ListViewItem item) {
      // The row may have been removed, or the list refilled, before this deferred call runs;
      // separators take no key.
      if (item.ListView != list || item.Tag is not MenuEntry entry || entry is SeparatorEntry) return;
      keyItem = item;
      item.EnsureVisible();
      var bounds = item.SubItems[1].Bounds;
      // At least 80 logical pixels, wider than the 42-pixel Key column, so key names fit in the
      // box.
      keyBox.Width = Math.Max(bounds.Width, LogicalToDeviceUnits(80));
      keyBox.Location = new(bounds.Left, bounds.Top + (bounds.Height - keyBox.Height) / 2);
      // Array.IndexOf gives -1 for Keys.None or any key not in ItemKeys, and + 1 turns that into
      // 0, "(none)".
      keyBox.SelectedIndex = Array.IndexOf(Settings.ItemKeys, entry.Key) + 1;  // 0 = none
      keyBox.Visible = true;
      keyBox.BringToFront();
      keyBox.Focus();
      keyBox.DroppedDown = true;
    }

    /// <summary>
    /// Commit, close, Leave and mouse wheel can all arrive for one edit; clearing keyItem first
    /// makes each call after the first return at once, including the Leave raised by hiding the
    /// focused box.
    /// </summary>
    void EndKeyEdit(bool commit) {
      var item = keyItem;
      if (item == null) return;
      keyItem = null;
      // For example, combo index 3 becomes Settings.ItemKeys[2], and index 0 becomes Keys.None.
      if (commit) SetKey(item, keyBox.SelectedIndex > 0 ? Settings.ItemKeys[keyBox.SelectedIndex - 1] : Keys.None);
      // Focus goes back to the list only if the box still had it, so a click elsewhere is not
      // undone.
      bool hadFocus = keyBox.Focused;
      keyBox.Visible = false;
      if (hadFocus) list.Focus();
    }

    /// <summary>
    /// Does nothing when the key is unchanged. Giving row B a key that row A holds first clears A's
    /// key, then sets B's.
    /// </summary>
    void SetKey(ListViewItem item, Keys key) {
      if (item.Tag is not MenuEntry entry || key == entry.Key) return;
      if (key != Keys.None) {  // shortcut keys are unique: the previous holder is cleared
        foreach (ListViewItem other in list.Items) {
          if (other != item && other.Tag is MenuEntry otherEntry && otherEntry.Key == key)
            Describe(other, otherEntry with { Key = Keys.None });
        }
      }
      Describe(item, entry with { Key = key });
    }

    void OnListKeyDown(object sender, KeyEventArgs e) {
      // Uses the same enabled states as the side buttons.
      if (e.KeyCode == Keys.Delete && remove.Enabled) Remove();
      else if (e.KeyCode == Keys.F2 && edit.Enabled) Edit();
      else if (e.KeyCode == Keys.F4 && Selected is { } item) BeginKeyEdit(item);
      else if (e.Alt && e.KeyCode == Keys.Up && up.Enabled) MoveSelected(-1);
      else if (e.Alt && e.KeyCode == Keys.Down && down.Enabled) MoveSelected(1);
      else return;
      e.Handled = e.SuppressKeyPress = true;
    }

    /// <summary>
    /// delta is -1 or 1; a move past either end is ignored. Removing and reinserting keeps the same
    /// ListViewItem, so its Tag and checkbox travel with it.
    /// </summary>
    void MoveSelected(int delta) {
      var item = Selected;
      if (item == null) return;
      int target = item.Index + delta;
      if (target < 0 || target >= list.Items.Count) return;
      list.BeginUpdate();
      list.Items.Remove(item);
      list.Items.Insert(target, item);
      list.EndUpdate();
      Select(item);
    }

    void Insert(MenuEntry entry) {
      var item = CreateItem(entry);
      // The new row goes just below the selection, or at the end when nothing is selected.
      list.Items.Insert(Selected is { } sel ? sel.Index + 1 : list.Items.Count, item);
      Select(item);
    }

    /// <summary>
    /// With MultiSelect off, selecting this row deselects the previous one.
    /// </summary>
    void Select(ListViewItem item) {
      item.Selected = item.Focused = true;
      item.EnsureVisible();
      list.Focus();
      UpdateButtons();
    }

    void AddFolder() {
      // With a null entry the dialog starts empty and opens the folder browser as soon as it is
      // shown.
      using var dlg = new ItemDialog("Add folder", null);
      if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Insert(dlg.Result);
    }

    void Edit() {
      if (Selected is not { } item || item.Tag is not PathEntry { } entry) return;
      using var dlg = new ItemDialog("Edit folder", entry);
      if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
      // The dialog's result carries only name and path, so the row's checkbox state and previous
      // key are copied in to keep them.
      Describe(item, dlg.Result with { Enabled = item.Checked, Key = entry.Key });
      list.Focus();
    }

    void Remove() {
      if (Selected is not { } item) return;
      int index = item.Index;
      list.Items.Remove(item);
      // Selects the row that moved into the removed one's place, or the new last row: removing
      // index 4 of 5 rows selects index 3.
      if (list.Items.Count > 0) Select(list.Items[Math.Min(index, list.Items.Count - 1)]);
      // Also covers a list left empty, where nothing is selected.
      UpdateButtons();
    }

    void RestoreDefault() {
      // Replaces every row, checks and keys included, only after OK.
      if (MessageBox.Show(FindForm(), "Replace the menu with the default items?", FindForm()?.Text,
          MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
        SetEntries(Settings.DefaultEntries());
    }

    void SizeColumns() {
      int width = list.ClientSize.Width;
      // Skipped while the list has no width or its three columns don't exist yet.
      if (width <= 0 || list.Columns.Count < 3) return;
      list.Columns[1].Width = LogicalToDeviceUnits(42);
      // The Key column gets 42 logical pixels and the rest is split 9:11. At 500 pixels and 96
      // DPI: Item (500 - 42) * 9 / 20 = 206, Opens 500 - 206 - 42 = 252.
      list.Columns[0].Width = (width - list.Columns[1].Width) * 9 / 20;
      list.Columns[2].Width = width - list.Columns[0].Width - list.Columns[1].Width;
    }

    /// <summary>
    /// Returns the button so callers can keep it for enabling or adjust its margin.
    /// </summary>
    static Button SideButton(FlowLayoutPanel panel, string text, Action click) {
      var button = new Button { Text = text, Width = 140, Height = 28 };
      button.Click += (_, _) => click();
      panel.Controls.Add(button);
      return button;
    }

    /// <summary>
    /// Collects a folder path and display name for a PathEntry. OK closes only once Accept sets
    /// DialogResult, while Cancel closes directly.
    /// </summary>
    sealed class ItemDialog : Form {
      readonly TextBox name = new() { Width = 380 };
      readonly TextBox path = new() { Width = 380 };

      public ItemDialog(string title, PathEntry entry) {
        Text = title;
        AutoScaleDimensions = new(96, 96);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new(8);
        name.Text = entry?.Name ?? "";
        path.Text = entry?.Path ?? "";
        var browse = new Button { Text = "&Browse...", AutoSize = true };
        browse.Click += (_, _) => Browse();
        var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new(80, 0) };
        var cancel = new Button {
          Text = "Cancel", AutoSize = true, MinimumSize = new(80, 0), DialogResult = DialogResult.Cancel,
        };
        ok.Click += (_, _) => Accept();
        AcceptButton = ok;
        CancelButton = cancel;
        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label {
          Text = "&Folder:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(path, 1, 0);
        layout.Controls.Add(browse, 2, 0);
        layout.Controls.Add(new Label {
          Text = "&Name:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        layout.Controls.Add(name, 1, 1);
        var help = new Label {
          Text = "Folder can also be \\\\server\\share or a plugin path like \\\\\\Plugin\\folder; " +
                 "%VARIABLES% are expanded. Set the item's shortcut key in the Key column of the list.",
          AutoSize = true, UseMnemonic = false, MaximumSize = new(470, 0), Margin = new(3, 6, 3, 9),
        };
        layout.Controls.Add(Theme.Mark(help, ThemeRole.Note), 1, 2);
        layout.SetColumnSpan(help, 2);
        var buttons = new FlowLayoutPanel {
          AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
          Margin = new(0),
        };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        layout.Controls.Add(buttons, 0, 3);
        layout.SetColumnSpan(buttons, 3);
        Controls.Add(layout);
        Theme.Apply(this);
        // Only for a new item: the folder browser opens as soon as the dialog appears.
        if (entry == null) Shown += (_, _) => Browse();
      }

      /// <summary>
      /// Built fresh from the trimmed text on each read.
      /// </summary>
      public PathEntry Result => new(name.Text.Trim(), path.Text.Trim());

      void Browse() {
        using var dlg = new FolderBrowserDialog { Description = "Folder to add to the menu" };
        // Starts the browser at the current path with %VARIABLES% expanded, when that folder
        // exists.
        string current = Environment.ExpandEnvironmentVariables(path.Text.Trim());
        if (Directory.Exists(current)) dlg.SelectedPath = current;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        path.Text = dlg.SelectedPath;
        // A name the user already typed is kept.
        if (name.Text.Trim().Length == 0) name.Text = DefaultName(dlg.SelectedPath);
      }

      /// <summary>
      /// Takes the last path part after trailing backslashes are trimmed. For "C:\" this is "C:",
      /// whose file name is empty, so the full text "C:\" is returned.
      /// </summary>
      static string DefaultName(string folder) {
        string name = Path.GetFileName(folder.TrimEnd('\\'));
        return name is { Length: > 0 } ? name : folder;
      }

      void Accept() {
        // An empty path refocuses the path box and keeps the dialog open.
        if (path.Text.Trim().Length == 0) { path.Focus(); return; }
        if (name.Text.Trim().Length == 0)
          name.Text = DefaultName(Environment.ExpandEnvironmentVariables(path.Text.Trim()));
        // = and | are checked anywhere in the untrimmed name; ! and ; only at the start of the
        // trimmed name.
        if (name.Text.IndexOfAny(new[] { '=', '|' }) >= 0 || name.Text.Trim().StartsWith("!") ||
            name.Text.Trim().StartsWith(";")) {
          MessageBox.Show(this, "The name can't contain = or | or start with ! or ;",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
          name.Focus();
          return;
        }
        DialogResult = DialogResult.OK;
      }
    }
  }
}
