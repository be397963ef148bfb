using pelneNor.App;
using pelneNor.Ssh;
using pelneNor.Tunnels;

namespace pelneNor.Ui;

/// <summary>
/// A tunnel's settings, in its own pane beside the list - the place where a tunnel is created and
/// changed.
///
/// The options live here, shown all the time. Every change goes to the store through the
/// shared <see cref="IEntryActions"/> apply path, so a saved change reaches a running session and
/// the list at once - this pane only renders what the store says.
/// </summary>
/// <remarks>
/// It wants a tunnel to be <see cref="Show"/>n: with nothing shown there is nothing to edit. Typing
/// never moves the list around - the entry is looked up when a change is saved, so a rename takes
/// effect without the row under the cursor jumping away.
/// </remarks>
internal sealed class EntryEditor : Control
{
	/// <summary>
	/// The things the editor can do, answered by <see cref="MainWindow"/>. An interface rather
	/// than a reference to the form: every answer meets the store, and the store belongs to the app -
	/// this control keeps no connection state of its own, so a reconnect does not make a second one.
	/// </summary>
	internal interface IEntryActions
	{
		/// <summary>Saves the entry - and, if a live session uses it, brings it up with the new settings.</summary>
		Task SaveAsync(Entry entry);

		void Connect(string id);

		Task DisconnectAsync(string id);

		Task DeleteAsync(string id);

		void TrustNewKey(string id);
	}

	private readonly IEntryActions _actions;
	private readonly Banner _banner = new();
	private readonly Field _server = new("ssh.example.com");
	private readonly Field _sshPort = new("22");
	private readonly Field _user = new("");
	private readonly Field _local = new("8080");
	private readonly Field _remote = new("8080");
	private readonly ChooserButton _direction = new();
	private readonly Label[] _captions;
	private readonly Label _key = Caption("", Brand.Mono, Theme.OnField);
	private readonly PaintedButton _paste = new();
	private readonly PaintedButton _copy = new();
	private readonly PaintedButton _connect = new();
	private readonly PaintedButton _delete = new();
	private readonly PaintedButton _save = new() { Style = PaintedButton.Look.Primary };
	private readonly Label _activity = Caption("", Brand.Ui, Theme.Text);
	private readonly Label _message = Caption("", Brand.Small, Theme.Passive);
	private readonly Dictionary<string, Entry> _drafts = [];
	private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
	private readonly System.Windows.Forms.Timer _deleteArmed = new() { Interval = 4000 };

	// ---- What is on screen.
	private Entry? _saved;
	private TunnelStatus _status = TunnelStatus.Off;
	private ActivitySnapshot _activityNow = ActivitySnapshot.None;
	private Direction _way;
	private string _privateKey = "";
	private bool _loading;

	// A changed host key the user chose to keep refusing. Per entry, so answering
	// the entry that was lit does not carry to every entry that shows it. It is dropped as soon as
	// the entry's state is no longer Failed, so a later failure asks again.
	private string? _keptRefusing;

	// What the line under the options reports - remembered, because it is not what the store says
	// but the user's answer to what the store said, and a language change must not take the answer
	// back. Null is the quiet status; a delegate is asked again in the new language.
	private Func<string>? _said;

	internal EntryEditor(IEntryActions actions)
	{
		_actions = actions;

		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		BackColor = Brand.Content;
		_captions = [.. Enumerable.Range(0, 8).Select(_ => Caption(""))];
		Controls.AddRange([
			_banner,
			_server, _sshPort, _user, _local, _direction, _remote,
			_key, _paste, _copy,
			_activity, _connect, _delete, _save,
			_message,
			.. _captions]);

		foreach (Field field in new[] { _server, _sshPort, _user, _local, _remote })
			field.Edited += () => { field.Invalid = false; Edited(); };

		_direction.Choices = menu =>
		{
			foreach (Direction direction in new[] { Direction.Forward, Direction.Reverse })
			{
				var item = new ToolStripMenuItem(WayName(direction)) { Checked = _way == direction };
				item.Click += (_, _) =>
				{
					_way = direction;
					_direction.Text = WayName(direction);
					Edited();
				};
				menu.Items.Add(item);
			}
		};

		_paste.Click += (_, _) => PasteKey();
		_copy.Click += (_, _) => CopyPublicKey();
		_save.Click += async (_, _) => await SaveAsync();
		_connect.Click += async (_, _) => await ConnectOrDisconnectAsync();
		_delete.Click += async (_, _) => await DeleteAsync();
		_tick.Tick += (_, _) => ShowBanner();                // keeps a reconnect countdown counting
		_deleteArmed.Tick += (_, _) => DisarmDelete();

		SayAll();
		// The pane is built once and outlives the language it was first shown in.
		Locale.Changed += OnLanguage;
	}

	/// <summary>
	/// Every caption, button and placeholder, in the language now set. These are set once, on
	/// construction, and a label keeps no reference to its phrase - so a change of language must go
	/// over them again.
	/// </summary>
	private void SayAll()
	{
		string[] texts = [Locale.T("Server"), Locale.T("SSH port"), Locale.T("User"), Locale.T("Local port"), Locale.T("Direction"), Locale.T("Remote port"), Locale.T("Key"), Locale.T("Activity")];
		for (int i = 0; i < texts.Length; i++) Locale.Show(_captions[i], texts[i], ContentAlignment.MiddleLeft);

		_user.Placeholder = Locale.T("username");

		_paste.Text = Locale.T("Paste key");
		_copy.Text = Locale.T("Copy public key");
		_save.Text = Locale.T("Save");
		_connect.Text = _status.State is TunnelState.Off or TunnelState.Failed ? Locale.T("Connect") : Locale.T("Disconnect");
		_delete.Text = _deleteArmed.Enabled ? Locale.T("Press again to delete") : Locale.T("Delete");
		_direction.Text = WayName(_way);
	}

	private void OnLanguage()
	{
		if (IsDisposed) return;
		SayAll();
		// The key must be named again: its note is composed in the language it was last shown in,
		// and a caption left there until the next status change read as half a translation.
		if (_saved is not null) ShowKey();
		// The answer to the message, not the text splices: a delegate is asked again now.
		if (_said is not null) Locale.Show(_message, _said(), ContentAlignment.MiddleLeft);
		ShowBanner();                                          // restates a reconnect countdown and its reason
		ShowActivity();
	}

	private void ShowActivity() =>
		Locale.Show(_activity, StateInk.Activity(_status, _activityNow), ContentAlignment.MiddleLeft);

	/// <summary>Forward / Reverse, in the language now set - the header must not say one and the menu the other.</summary>
	private static string WayName(Direction way) => way == Direction.Forward ? Locale.T("Forward") : Locale.T("Reverse");

	/// <summary>Which entry is on screen, for the host to keep asking about its live status.</summary>
	internal string? EntryId => _saved?.Id;

	/// <summary>
	/// Shows an entry's settings, and the state its session is in - the host calls this when the
	/// selection, the session's state or a saved change moves.
	///
	/// Must not disturb what someone is typing: the form is rebuilt only when the
	/// entry becomes a different one, or when the entry under the same id was changed from
	/// elsewhere. A status change only moves the banner and the buttons, which touch no text.
	/// </summary>
	internal void Show(Entry saved, TunnelStatus status, ActivitySnapshot? activity = null)
	{
		_activityNow = activity ?? ActivitySnapshot.None;
		// A first Show has no saved entry, so it counts as a different one and the form is loaded;
		// a null id never matches a real one.
		bool another = _saved?.Id != saved.Id;

		// Put the draft of the entry about to be left somewhere before it goes - its latest, read
		// off the form on the way out rather than captured on every keystroke.
		if (another && _saved is not null && TryBuild(out var drafted, out _) && drafted != _saved)
			_drafts[_saved.Id] = drafted;

		// Same id but a different saved entry means it was changed elsewhere; the stored draft is
		// then older than the store and is skipped on load.
		bool changed = _saved is not null && !another && _saved != saved;
		_saved = saved;
		_status = status;

		if (another || changed)
		{
			// The form is filled again - from the draft kept for this entry, unless the saved entry
			// itself changed.
			Load(_drafts.TryGetValue(saved.Id, out var kept) && !changed ? kept : saved);
			Say(null);
			DisarmDelete();
		}

		// Cleared on any other state, so the next failure asks again; it also means the choice
		// survives repeated Failed statuses for the same entry.
		if (status.State != TunnelState.Failed) _keptRefusing = null;

		ShowBanner();
		ShowActivity();
		_connect.Text = status.State is TunnelState.Off or TunnelState.Failed ? Locale.T("Connect") : Locale.T("Disconnect");
		ShowDirty();
	}

	/// <summary>Puts the caret where a new tunnel is filled in - the first box.</summary>
	internal void FocusFirst() => _server.Box.Focus();

	private void Load(Entry e)
	{
		_loading = true;
		_server.Text = e.Server;
		_sshPort.Text = e.SshPort == 0 ? "" : e.SshPort.ToString();
		_user.Text = e.User;
		_local.Text = e.LocalPort == 0 ? "" : e.LocalPort.ToString();
		_remote.Text = e.RemotePort == 0 ? "" : e.RemotePort.ToString();
		_way = e.Direction;
		_direction.Text = WayName(e.Direction);
		_privateKey = e.PrivateKey;
		ShowKey();
		_loading = false;
		PerformLayout();
	}

	/// <summary>
	/// The boxes' text changed - the Save button shows whether there is something to save; the
	/// change itself waits for Save.
	/// </summary>
	private void Edited()
	{
		// Load sets every box, each raising Edited; without this flag a load would mark Save as
		// dirty and colour ports invalid.
		if (_loading) return;                                  // Load fills every field; that is not the user editing
		ShowDirty();
	}

	private void ShowDirty()
	{
		// What Save would keep. An unreadable number counts as a change - pressing Save on it is
		// what gets the invalid colour (TryBuild). A change stands out until it is saved.
		bool dirty = _saved is not null && (!TryBuild(out var entry, out _) || entry != _saved);
		_save.Style = dirty ? PaintedButton.Look.Primary : PaintedButton.Look.Secondary;
		_save.Invalidate();
	}

	/// <summary>
	/// The key's plain-language name and its fingerprint - or why there is none. The raw OpenSSH
	/// text is the file format's, never the user's.
	/// </summary>
	private void ShowKey()
	{
		try
		{
			var key = SshKey.FromPrivate(_privateKey);
			Locale.Show(_key, key.Label + "\n" + key.Fingerprint, ContentAlignment.MiddleLeft);
			_key.ForeColor = Theme.OnField;
		}
		catch (KeyProblem e)
		{
			Locale.Show(_key, _privateKey.Length == 0 ? Locale.T("No key - paste one") : e.Message, ContentAlignment.MiddleLeft);
			_key.ForeColor = Theme.Stop;
		}
	}

	/// <summary>
	/// The entry as the boxes say it, or why it cannot be. A port that is missing altogether is kept
	/// as 0 - the entry does not connect until it has both - and a wrong one is shown, never
	/// quietly replaced.
	/// </summary>
	private bool TryBuild(out Entry? entry, out Func<string>? problem)
	{
		entry = null;
		problem = null;
		if (_saved is null) return false;

		int? Port(Field f)
		{
			string text = f.Text.Trim();
			// An empty box becomes 0, not an error, so an entry can be saved half-filled;
			// IsComplete decides whether it can connect.
			if (text.Length == 0) return 0;                    // left for later
			// Only 1 to 65535 is accepted; "0", "70000" or "-1" all fail and return null.
			if (int.TryParse(text, out int port) && port is > 0 and <= 65535) return port;
			// Marked as well as said: a wrong number is not kept, so it has to be seen.
			// Not while the form is being filled in by Load.
			f.Invalid = !_loading;
			return null;
		}

		int? sshPort = Port(_sshPort), local = Port(_local), remote = Port(_remote);
		if (sshPort is null || local is null || remote is null)
		{
			problem = () => Locale.T("Ports are numbers from 1 to 65535.");
			return false;
		}

		entry = _saved with
		{
			Server = _server.Text.Trim(), SshPort = sshPort.Value, User = _user.Text.Trim(),
			Direction = _way, LocalPort = local.Value, RemotePort = remote.Value, PrivateKey = _privateKey,
		};
		return true;
	}

	private async Task SaveAsync()
	{
		// Nothing is saved unless every port reads; the draft is kept so the user can correct it.
		if (!TryBuild(out var entry, out var problem)) { Say(problem, error: true); return; }
		// The draft is dropped before the await, so a Show arriving while the save runs loads the
		// saved entry rather than the old draft.
		_drafts.Remove(entry!.Id);               // written now - nothing left of the draft to keep
		await _actions.SaveAsync(entry);

		Say(entry.IsComplete
			? () => Locale.T("Saved.")
			: () => Locale.T("Saved. It connects once it has a server and both ports."));
	}

	private async Task ConnectOrDisconnectAsync()
	{
		if (_saved is null) return;
		// Any state but Off and Failed - connecting, reconnecting, up - makes this button a
		// Disconnect, matching the caption set in Show and SayAll.
		if (_status.State is not (TunnelState.Off or TunnelState.Failed))
		{
			await _actions.DisconnectAsync(_saved.Id);
			return;
		}

		// A connect brings up what is saved - so an edit must not be swallowed.
		// A changed draft is saved first, then connected.
		if (!TryBuild(out var entry, out var problem)) { Say(problem, error: true); return; }
		if (!entry!.IsComplete)
		{
			Say(() => Locale.T("Fill in the server and both ports first."), error: true);
			return;
		}
		// Record equality: only an edited form is saved first, so Connect brings up what is on
		// screen.
		if (entry != _saved)
		{
			_drafts.Remove(entry.Id);
			await _actions.SaveAsync(entry);
		}
		_actions.Connect(entry.Id);
		Say(null);
	}

	/// <summary>Delete is two presses - the key goes with the entry.</summary>
	private async Task DeleteAsync()
	{
		if (_saved is null) return;
		// The first press only arms; the timer disarms after 4000 ms, so a second press must come
		// within four seconds.
		if (!_deleteArmed.Enabled)
		{
			_deleteArmed.Start();
			_delete.Text = Locale.T("Press again to delete");
			_delete.Ink = Theme.Stop;
			_delete.Width = _delete.PreferredWidth;
			Say(() => Locale.T("Its key goes with it - a server that trusts the key will need a new one."), error: true);
			PerformLayout();
			return;
		}
		// Disarmed before the await so a third press during deletion arms again rather than
		// deleting twice.
		DisarmDelete();
		_drafts.Remove(_saved.Id);               // gone - nothing left to restore it to
		await _actions.DeleteAsync(_saved.Id);
	}

	private void DisarmDelete()
	{
		_deleteArmed.Stop();
		// Already showing the plain caption with no ink - skip the relayout. The length check lets
		// the first call from the constructor path still set the text.
		if (_delete.Ink is null && _delete.Text.Length > 0) return;
		_delete.Text = Locale.T("Delete");
		_delete.Ink = null;
		PerformLayout();
	}

	// ---- The key.

	private void PasteKey()
	{
		string pasted = Clipboard.ContainsText() ? Clipboard.GetText() : "";
		try
		{
			var key = SshKey.FromPrivate(pasted);
			// Trimmed and ended with one newline, so the same key pasted with different
			// surrounding whitespace stores the same text.
			_privateKey = pasted.Trim() + "\n";
			ShowKey();
			ShowDirty();
			Say(() => Locale.T("Key replaced with {key} {fingerprint}. Save to keep it.", ("key", key.Label), ("fingerprint", key.Fingerprint)));
		}
		catch (KeyProblem e)
		{
			string message = e.Message;
			// The message is copied out of the exception so the delegate can be asked again on a
			// language change; an empty clipboard gets its own wording instead of the parser's.
			Say(pasted.Length == 0 ? () => Locale.T("The clipboard has no key in it.") : () => message, error: true);
		}
	}

	/// <summary>
	/// Puts the line for the server's authorized_keys on the clipboard. The
	/// port comes from the fields, not from the entry alone: granting for a port the user has not
	/// settled on yet would hand out a grant quietly wrong for whichever port turns out to be the
	/// real one.
	/// </summary>
	private void CopyPublicKey()
	{
		if (!TryBuild(out var entry, out var problem)) { Say(problem, error: true); return; }
		// A zero remote port means unset; the authorized_keys line is limited to that port, so it
		// is refused until one is chosen.
		if (entry!.RemotePort == 0) { Say(() => Locale.T("Set the remote port first - the line limits the key to it."), error: true); return; }
		try
		{
			Clipboard.SetText(SshKey.FromPrivate(entry.PrivateKey).AuthorizedKeysLine(entry.Direction, entry.RemotePort));
			// Copied into a local so the message delegate keeps the port that was copied, whatever
			// the fields say later.
			int port = entry.RemotePort;
			Say(() => Locale.T("Copied the line for the server's authorized_keys - this key, for port {port} only.", ("port", port)));
		}
		catch (KeyProblem e) { string message = e.Message; Say(() => message, error: true); }
	}

	/// <summary>
	/// The one place that decides what the banner says, from the state the entry is in. A Failed
	/// outcome is not ending a session - the state is what distinguishes Failed,
	/// and this is where it is put into words. A state with nothing to say hides it rather than
	/// guessing at a number.
	/// </summary>
	private void ShowBanner()
	{
		switch (_status.State)
		{
			case TunnelState.Reconnecting:
				// Rounded up and floored at zero: 2.1 s left shows "3 s", and a time already past
				// shows "0 s" rather than a negative count.
				int wait = _status.NextAttempt is { } next
					? Math.Max(0, (int)Math.Ceiling((next - DateTimeOffset.Now).TotalSeconds))
					: 0;
				_banner.Show(Banner.Kind.Orange,
					_status.Reason is null
						? Locale.T("Reconnecting, attempt {attempt} · next try in {wait}", ("attempt", _status.Attempt), ("wait", Seconds(wait)))
						: Locale.T("Reconnecting, attempt {attempt} · next try in {wait} · {reason}", ("attempt", _status.Attempt), ("wait", Seconds(wait)), ("reason", _status.Reason)));
				// The one-second tick re-runs this method, recounting the wait; every other state
				// stops it.
				_tick.Start();
				break;

			// Attempt 0 is a first connect and gets no banner; Attempt 2 is shown as "attempt 3",
			// the one now being made.
			case TunnelState.Connecting when _status.Attempt > 0:
				_banner.Show(Banner.Kind.Orange,
					_status.Reason is null
						? Locale.T("Trying again, attempt {attempt}", ("attempt", _status.Attempt + 1))
						: Locale.T("Trying again, attempt {attempt} · last time: {reason}", ("attempt", _status.Attempt + 1), ("reason", _status.Reason)));
				_tick.Stop();
				break;

			case TunnelState.Failed when _status.HostKeyChange is { } change:
				string unknown = Locale.T("(unknown)");
				string detail = Locale.T("Failed · {server}'s identity has changed. Its host key is not the one remembered. If you didn't change the server, don't trust it: someone may be in the middle.\nRemembered {remembered} · now {presented}",
					("server", change.Host), ("remembered", change.RememberedFingerprint ?? unknown), ("presented", change.PresentedFingerprint ?? unknown));
				// Answered once, for the entry that was asked.
				string id = _saved?.Id ?? "";
				// Once refused for this entry, the warning stays but its buttons go.
				if (_keptRefusing == id)
					_banner.Show(Banner.Kind.Red, detail);
				else
					_banner.Show(Banner.Kind.Red, detail,
						(Locale.T("Trust the new key"), () => _actions.TrustNewKey(id)),
						(Locale.T("Keep refusing"), () => { _keptRefusing = id; ShowBanner(); }));
				_tick.Stop();
				break;

			case TunnelState.Failed:
				_banner.Show(Banner.Kind.Red, Locale.T("Failed · {reason}. Not tried again until you connect it.", ("reason", _status.Reason)));
				_tick.Stop();
				break;

			default:
				_banner.Hide();
				_tick.Stop();
				break;
		}
		// Showing or hiding the banner moves every row below it.
		PerformLayout();         // the banner is part of the pane's own height
	}

	private static string Seconds(int s) => s < 60
		? Locale.T("{seconds} s", ("seconds", s))
		: Locale.T("{minutes} min {seconds} s", ("minutes", s / 60), ("seconds", (s % 60).ToString("00")));

	/// <summary>
	/// What the pane has to say, inside it - a status line means nothing if the word for it is
	/// somewhere else. The text is a delegate, not a string: the same answer has
	/// to be asked again when the language changes, or it stays whatever language it was given
	/// while everything around it changed.
	/// </summary>
	private void Say(Func<string>? text, bool error = false)
	{
		// Remembered so OnLanguage can ask the delegate again; null clears the line.
		_said = text;
		Locale.Show(_message, text?.Invoke() ?? "", ContentAlignment.MiddleLeft);
		_message.ForeColor = error ? Theme.Stop : Theme.Passive;
	}

	// ---- Layout.

	protected override void OnLayout(LayoutEventArgs e)
	{
		base.OnLayout(e);
		int pad = Dx(16), gap = Dx(10), fieldH = Dx(30), capH = Dx(18);
		// Never narrower than 200 scaled pixels, so a tiny pane clips rather than giving fields a
		// negative width.
		int width = Math.Max(Dx(200), Width - pad * 2);
		int y = Dx(14);

		if (_banner.Showing)
		{
			_banner.SetBounds(pad, y, width, _banner.Height);
			y += _banner.Height + Dx(12);
		}

		Pair([(_server, _captions[0], 3f), (_sshPort, _captions[1], 1f), (_user, _captions[2], 1.4f)]);

		// One row: where it connects, and whether it runs out or comes in.
		Pair([(_local, _captions[3], 1f), (_direction, _captions[4], 1.4f), (_remote, _captions[5], 1f)]);

		// The key, at full width, with the two ways of replacing it at its right.
		_captions[6].SetBounds(pad, y, width, capH);
		int copyW = _copy.PreferredWidth, pasteW = _paste.PreferredWidth;
		_copy.SetBounds(pad + width - copyW, y + capH, copyW, fieldH);
		_paste.SetBounds(_copy.Left - gap - pasteW, y + capH, pasteW, fieldH);
		// Fills what is left left of Paste; floored at zero when the buttons take the whole width.
		_key.SetBounds(pad, y + capH - Dx(2), Math.Max(0, _paste.Left - gap - pad), fieldH + Dx(4));
		y += capH + fieldH + Dx(12);

		// The activity block, between the key and the buttons: what the tunnel is doing on a live
		// entry's own connection.
		int activityH = Dx(22);
		_captions[7].SetBounds(pad, y, width, capH);
		_activity.SetBounds(pad, y + capH, width, activityH);
		y += capH + activityH + Dx(14);

		// The actions, at the right - Save where the eye lands, then Delete, then
		// Connect.
		int x = pad + width;
		// Laid out right to left, so Save ends up rightmost, Connect leftmost.
		foreach (var button in new[] { _save, _delete, _connect })
		{
			int w = button.PreferredWidth;
			x -= w;
			button.SetBounds(x, y, w, fieldH);
			x -= gap;
		}

		// What the last key, connect or save found - told under the buttons.
		_message.SetBounds(pad, y + fieldH + Dx(10), width, Dx(40));

		int Dx(int v) => Dpi.Px(this, v);

		// One row of captioned fields: the width is shared out by each cell's weight, each caption
		// sitting above its field.
		void Pair((Control, Label, float)[] cells)
		{
			float total = cells.Sum(c => c.Item3);
			int left = pad;
			int room = width - gap * (cells.Length - 1);
			foreach (var (field, caption, weight) in cells)
			{
				// Each cell's share of the width after gaps: weights 3, 1 and 1.4 over 540 px of
				// room give 300, 100 and 140.
				int w = (int)(room * weight / total);
				caption.SetBounds(left, y, w, capH);
				field.SetBounds(left, y + capH, w, fieldH);
				left += w + gap;
			}
			y += capH + fieldH + Dx(12);
		}
	}

	/// <summary>Types into the boxes as the user would - for the tests' click path to use.</summary>
	internal void TypeForTest(string server, string sshPort, string user, string local, string remote, Direction way)
	{
		_server.Text = server;
		_sshPort.Text = sshPort;
		_user.Text = user;
		_local.Text = local;
		_remote.Text = remote;
		_way = way;
		_direction.Text = WayName(way);
		Edited();
	}

	internal string ServerForTest => _server.Text;
	internal string MessageForTest => _message.Text;
	internal string KeyForTest => _key.Text;
	internal string ActivityForTest => _activity.Text;
	internal bool SaveStandsOutForTest => _save.Style == PaintedButton.Look.Primary;
	internal bool BannerShownForTest => _banner.Showing;

	internal Task SaveForTest() => SaveAsync();
	internal Task ConnectForTest() => ConnectOrDisconnectAsync();
	internal Task DeleteForTest() => DeleteAsync();
	internal void CopyForTest() => CopyPublicKey();
	internal void TrustForTest() => _actions.TrustNewKey(_saved?.Id ?? "");

	private static Label Caption(string text) => Caption(text, Brand.Small, Theme.Passive);

	private static Label Caption(string text, Font font, Color ink)
	{
		var label = new Label
		{
			Text = text,
			ForeColor = ink,
			BackColor = Color.Transparent,
			AutoSize = false,
			AutoEllipsis = true,
			TextAlign = ContentAlignment.MiddleLeft,
			UseMnemonic = false,
		};
		label.Font = Dpi.Scaled(label, font);
		return label;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Locale.Changed is static-lived; without unsubscribing, a disposed pane would stay
			// referenced and be called.
			Locale.Changed -= OnLanguage;
			_tick.Dispose();
			_deleteArmed.Dispose();
		}
		base.Dispose(disposing);
	}
}
