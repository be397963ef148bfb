/*
 * The main window of the app: a frameless form with a title bar, an entry list on the left, an
 * editor filling the rest, and a footer holding an auto-enable checkbox, a language chooser, a
 * connected count and a connect-or-disconnect-all button. ShowState is the central refresh. It
 * takes a TunnelHost, snapshots each supervisor's entry, status and activity, keeps the selection
 * valid, and pushes the rows to the list, the editor, the title mark and the footer. Selection
 * changes, language changes and the end of a bulk action all rerun it against the remembered host.
 * Update-checker events are queued onto the window's thread with BeginInvoke. Dispose detaches
 * every static event handler the constructor attached.
 */
namespace pelneNor.Ui;

using System.Drawing;
using System.Windows.Forms;
using pelneNor.App;
using pelneNor.Tunnels;

/// <summary>The frameless window: titlebar, entry list + editor, footer.</summary>
sealed class MainWindow : BorderlessForm
{
    readonly IWindowActions _actions;
    readonly Icon _icon;
    /// <summary>
    /// Tray icons cached per state by MarkFor and disposed together with the window.
    /// </summary>
    readonly Dictionary<TrayState, Icon> _marks = new();

    readonly TitleBar _titleBar;
    readonly EntryList _list;
    readonly EntryEditor _editor;
    readonly Panel _footer;
    readonly CheckBox _autoEnable;
    readonly ChooserButton _language;
    readonly Label _count;
    readonly PaintedButton _all;
    readonly DarkTip _tip = new();
    readonly DarkMenu.Strip _menu;
    /// <summary>
    /// Tick count of the last menu close, which ShowMenu compares against so the closing click does
    /// not reopen the menu.
    /// </summary>
    long _menuClosedAt;

    /// <summary>
    /// Id of the entry shown in the editor; ShowState resets it to the first row's id when it is
    /// null or no longer among the rows.
    /// </summary>
    string? _selected;
    /// <summary>
    /// Non-null only while a bulk connect or disconnect runs; it returns the busy text in the
    /// current language, so OnLanguage can retranslate it mid-run.
    /// </summary>
    Func<string>? _busy;
    /// <summary>
    /// True when the button means "Disconnect all"; only ShowState sets it, and only while no bulk
    /// action runs.
    /// </summary>
    bool _disconnects;
    /// <summary>
    /// Previous IsChecking value, which lets RefreshUpdateSlot detect the step from checking to
    /// idle.
    /// </summary>
    bool _wasChecking;
    /// <summary>
    /// Host from the last ShowState call; while it is null, Select and OnLanguage have no rows to
    /// redraw.
    /// </summary>
    TunnelHost? _host;

    internal MainWindow(IWindowActions actions, DarkMenu.Strip menu)
    {
        _actions = actions;
        _menu = menu;
        Text = AppInfo.Name;
        Icon = _icon = AppInfo.LoadIcon();
        BackColor = Brand.Content;
        Font = Dpi.Scaled(this, Brand.Ui);
        StartPosition = FormStartPosition.CenterScreen;

        _titleBar = new TitleBar(_icon) { Dock = DockStyle.Top };
        _list = new EntryList { Dock = DockStyle.Left };
        _editor = new EntryEditor(actions) { Dock = DockStyle.Fill };
        _footer = new Panel { Dock = DockStyle.Bottom, BackColor = Brand.Surface };

        _autoEnable = new CheckBox { FlatStyle = FlatStyle.Flat, ForeColor = Theme.Text, BackColor = Brand.Surface, AutoSize = true };
        _language = new ChooserButton
        {
            Backdrop = Brand.Surface,
            OpensUp = true,
            Choices = menu =>
            {
                foreach (var language in Locale.Languages)
                {
                    // Each item captures its own language in the closure, and the current language
                    // is shown checked.
                    var item = new ToolStripMenuItem(Locale.ListedName(language.Name)) { Checked = language == Locale.Current };
                    item.Click += (_, _) => actions.SetLanguage(language.Name);
                    menu.Items.Add(item);
                }
            },
        };
        _count = new Label { ForeColor = Theme.Passive, BackColor = Brand.Surface, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _all = new PaintedButton { Backdrop = Brand.Surface };

        // These children are placed by LayoutFooter on every layout pass, not by docking.
        _footer.Controls.AddRange(new Control[] { _autoEnable, _language, _count, _all });
        _footer.Layout += (_, _) => LayoutFooter();
        _footer.Paint += (_, e) =>
        {
            using var border = new Pen(Brand.Rule);
            e.Graphics.DrawLine(border, 0, 0, _footer.Width, 0);
        };

        _autoEnable.FlatAppearance.BorderColor = Brand.Rule;
        _autoEnable.FlatAppearance.CheckedBackColor = Theme.Field;
        _autoEnable.Checked = actions.AutoEnable;
        // Checked is set before this handler is attached, so the initial value does not call
        // SetAutoEnable.
        _autoEnable.CheckedChanged += (_, _) => actions.SetAutoEnable(_autoEnable.Checked);

        _all.Click += async (_, _) => await AllAsync();

        _titleBar.UpdateRequested += actions.InstallUpdate;
        _titleBar.MenuRequested += ShowMenu;
        _titleBar.CloseRequested += Close;
        _menu.Closed += (_, _) => { _menuClosedAt = Environment.TickCount64; _titleBar.SetMenuOpen(false); };
        UpdateChecker.PendingChanged += OnUpdateStateChanged;
        UpdateChecker.CheckingChanged += OnUpdateStateChanged;

        _list.Selected += id => Select(id);
        _list.AddPressed += () =>
        {
            var entry = _actions.AddEntry();
            Select(entry.Id);
            _editor.FocusFirst();
        };

        // WinForms docks the last-added control first, so the title bar takes the top, the footer
        // the bottom, the list the left, and the editor fills what remains; reversing this order
        // changes the layout.
        Controls.Add(_editor);
        Controls.Add(_list);
        Controls.Add(_footer);
        Controls.Add(_titleBar);

        // Texts are filled once here and again on every Locale.Changed.
        SayAll();
        Locale.Changed += OnLanguage;
        ApplySizes();
    }

    void SayAll()
    {
        _autoEnable.Text = Locale.T("Auto-enable");
        _tip.SetToolTip(_autoEnable, Locale.T("Start pelneNor.us when you sign in, and connect every entry when it starts"));
        _language.Text = Locale.LanguageName(Locale.Current.Name);
        // While a bulk action runs, the button keeps its busy text.
        if (_busy is null) _all.Text = _disconnects ? Locale.T("Disconnect all") : Locale.T("Connect all");
        _language.AccessibleName = Locale.T("Language");
        _tip.SetToolTip(_language, Locale.T("Interface language"));
    }

    void OnLanguage()
    {
        // Locale.Changed is static, so the handler checks whether the window is already disposed.
        if (IsDisposed) return;
        SayAll();
        if (_busy is not null) _all.Text = _busy();
        // ShowState also lays out the footer; without a host, the footer is laid out directly
        // because translated texts change widths.
        if (_host is not null) ShowState(_host);
        else LayoutFooter();
        _list.Invalidate();
    }

    protected override void ApplySizes()
    {
        // The default size is applied only before the first show, so later calls keep the size the
        // user chose.
        if (!HasBeenShown) Size = Dpi.Px(this, new Size(860, 540));
        MinimumSize = Dpi.Px(this, new Size(640, 440));
        _titleBar.Height = Dpi.Px(this, 36);
        _list.Width = Dpi.Px(this, 250);
        _footer.Height = Dpi.Px(this, 46);
    }

    protected override bool IsCaptionAt(Point clientPoint) => _titleBar.Bounds.Contains(clientPoint);

    /// <summary>Reopening within a quarter second of its own close does
    /// nothing — that is the closing click, which must not double as a
    /// fresh open.</summary>
    void ShowMenu(Rectangle button)
    {
        if (_menu.Visible || Environment.TickCount64 - _menuClosedAt < 250) return;
        _titleBar.SetMenuOpen(true);
        // The menu is anchored at the button's bottom-right corner, two scaled pixels lower, and
        // opens below and to the left.
        _menu.Open(_titleBar, new Point(button.Right, button.Bottom + Dpi.Px(this, 2)), direction: ToolStripDropDownDirection.BelowLeft);
    }

    /// <summary>The menu's rows, exposed for tests.</summary>
    internal IReadOnlyList<string> MenuRowsForTest => _menu.Items.OfType<ToolStripMenuItem>().Select(i => i.Text ?? "").ToList();
    internal bool MenuVisibleForTest => _menu.Visible;
    internal TitleBar TitleForTest => _titleBar;
    internal (string AutoEnable, string Language, string Connect) FooterForTest => (_autoEnable.Text, _language.Text, _all.Text);

    internal void BringForward()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    internal void Select(string? id)
    {
        // Only records the id; the redraw needs a host from an earlier ShowState.
        _selected = id;
        if (_host is not null) ShowState(_host);
    }

    internal void ShowState(TunnelHost host)
    {
        _host = host;
        // Activity is snapshotted once, so the list and the editor see the same values.
        var rows = host.Supervisors.Select(s => (Entry: s.Entry, Status: s.Status, Activity: s.Activity.Snapshot())).ToList();
        // If the selected entry was removed, selection falls to the first row; with no rows, the
        // default tuple has a null Entry, so _selected becomes null and the editor is hidden.
        if (_selected is null || !rows.Any(r => r.Entry.Id == _selected))
            _selected = rows.FirstOrDefault().Entry?.Id;

        _list.Show(rows, _selected);

        var selected = rows.FirstOrDefault(r => r.Entry.Id == _selected);
        _editor.Visible = selected.Entry is not null;
        if (selected.Entry is not null) _editor.Show(selected.Entry, selected.Status, selected.Activity);

        var (state, _, connected, total) = host.Summary();
        _titleBar.SetMark(MarkFor(state));
        // For example, 2 of 3 connected gives "2/3 connected".
        Locale.Show(_count, Locale.N("{count}/{total} connected", connected, ("total", total)));

        if (_busy is null)
        {
            // Any state other than Off, including one still connecting, turns the button
            // into "Disconnect all".
            _disconnects = rows.Any(r => r.Status.State != TunnelState.Off);
            _all.Text = _disconnects ? Locale.T("Disconnect all") : Locale.T("Connect all");
        }
        LayoutFooter();
    }

    async Task AllAsync()
    {
        if (_busy is not null) return;
        // The verb is captured before the await, so a ShowState during the run cannot change which
        // busy text or action applies.
        var disconnecting = _disconnects;
        // The busy line follows the verb the button started with and is torn
        // down in `finally`.
        _busy = disconnecting ? () => Locale.T("Disconnecting all…") : () => Locale.T("Connecting all…");
        _all.Text = _busy();
        LayoutFooter();
        // Refresh paints the busy text now; ConnectAll is synchronous and would otherwise return
        // before the button could repaint.
        _all.Refresh();
        try
        {
            if (disconnecting) await _actions.DisconnectAllAsync();
            else _actions.ConnectAll();
        }
        finally
        {
            // _busy is cleared first, so ShowState recomputes _disconnects and the button text.
            _busy = null;
            if (_host is not null) ShowState(_host);
        }
    }

    void OnUpdateStateChanged()
    {
        // BeginInvoke needs a window handle; changes that arrive before it exists are caught up in
        // OnHandleCreated.
        if (!IsHandleCreated || IsDisposed) return;
        BeginInvoke(RefreshUpdateSlot);
    }

    internal void RefreshUpdateSlot()
    {
        var pending = UpdateChecker.PendingUpdate();
        var checking = UpdateChecker.IsChecking;
        // A version is shown only when CanInstall accepts the pending update; otherwise null
        // clears the slot.
        _titleBar.SetUpdateReady(UpdateChecker.CanInstall(pending) ? pending.Version : null);
        _titleBar.SetChecking(checking, UpdateChecker.DownloadingVersion);
        // The up-to-date flash fires only on the step from checking to idle, with nothing pending
        // and a clean last check.
        if (_wasChecking && !checking && pending is null && UpdateChecker.LastCheckWasClean) _titleBar.FlashUpToDate();
        _wasChecking = checking;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RefreshUpdateSlot();
    }

    /// <summary>
    /// Each state's icon is loaded on first use and then reused.
    /// </summary>
    Icon MarkFor(TrayState state) => _marks.TryGetValue(state, out var icon) ? icon : _marks[state] = AppInfo.LoadTrayIcon(state);

    void LayoutFooter()
    {
        int U(int v) => Dpi.Px(this, v);
        var h = _footer.Height;
        _autoEnable.Location = new Point(U(14), (h - _autoEnable.Height) / 2);
        // The button is right-aligned 14 scaled pixels from the edge, 30 tall and vertically
        // centred.
        _all.SetBounds(_footer.Width - U(14) - _all.PreferredWidth, (h - U(30)) / 2, _all.PreferredWidth, U(30));
        _language.SetBounds(_autoEnable.Right + U(14), (h - U(30)) / 2, _language.FitWidth, U(30));
        var count = _language.Right + U(18);
        // The count fills the gap between the language chooser and the button, minus 10 pixels.
        // Math.Max keeps the width non-negative in a narrow footer, and y starts at 1 to leave the
        // top border line uncovered. At unit scale, with a 600 footer and a 120 button, the
        // button's left edge is 466.
        _count.SetBounds(count, 1, Math.Max(0, _all.Left - count - U(10)), h - 1);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Static events would otherwise keep calling into this disposed window.
            Locale.Changed -= OnLanguage;
            UpdateChecker.PendingChanged -= OnUpdateStateChanged;
            UpdateChecker.CheckingChanged -= OnUpdateStateChanged;
            _icon.Dispose();
            foreach (var icon in _marks.Values) icon.Dispose();
            _tip.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
