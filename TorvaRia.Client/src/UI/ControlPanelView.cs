using System;
using System.Collections.Generic;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Pannello overlay riutilizzabile: sezioni laterali in colonna (desktop a
/// due colonne) e selezione via finger-scroll (sotto i 700px): sezioni a colonna
/// orizzontale a scorrimento, pagina a tutta larghezza sotto, header contestuale.
/// Le tab delle sotto-viste confluiscono nell'header.
/// </summary>
internal sealed partial class ControlPanelView : Control
{
	private sealed record Section(string Key, string Title, Control Content, Button Button,
		TabContainer? Tabs, Action? Opened, Control? HeaderExtra = null);

	private readonly List<Section> _sections = new();
	private readonly ButtonGroup _group = new();
	private readonly BoxContainer _column;
	private readonly BoxContainer _body;
	private readonly PanelContainer _content;
	private readonly TabBar _headerTabs;
	private readonly HBoxContainer _headerExtra;
	private readonly HBoxContainer _header;
	private readonly VBoxContainer _rows;
	private readonly Control _headerSpacer;
	private readonly Label _title;
	private readonly PanelContainer _window;
	private readonly Button _close;
	private MobileDisplay.Insets _safeInsets;
	private Section? _current;
	private bool _syncingTabs;

	public event Action? Closed;
	public string CurrentSection => _current?.Key ?? string.Empty;

	/// <summary>Aree sicure (status bar/navigation bar OS): il layout mobile stringe i bordi.</summary>
	public MobileDisplay.Insets SafeInsets
	{
		get => _safeInsets;
		set
		{
			// An unchanged value skips the relayout.
			if (_safeInsets == value) return;
			_safeInsets = value;
			UpdateLayout();
		}
	}

	public ControlPanelView()
	{
		Name = "ControlPanel";
		Visible = false;
		Theme = HudStyle.WindowTheme;
		TextureFilter = TextureFilterEnum.LinearWithMipmaps;
		// Finestra SEMPRE bloccante: anche senza sezioni aperte il clic sul
		// veil non deve arrivare allo sparo del gioco dietro.
		MouseFilter = MouseFilterEnum.Stop;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		var veil = new ColorRect { Name = "Veil", Color = new Color(0f, 0f, 0f, 0.55f), MouseFilter = MouseFilterEnum.Stop };
		veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(veil);

		var window = new PanelContainer { Name = "Window", ThemeTypeVariation = "FramePanel",
			AnchorLeft = 0.03f, AnchorTop = 0.04f, AnchorRight = 0.97f, AnchorBottom = 0.96f,
			MouseFilter = MouseFilterEnum.Stop };
		_window = window;
		AddChild(window);

		// Righe impilate: header e corpo.
		var rows = new VBoxContainer { Name = "Rows" };
		_rows = rows;
		rows.AddThemeConstantOverride("separation", 8);
		window.AddChild(rows);

		var header = new HBoxContainer { Name = "Header" };
		_header = header;
		header.AddThemeConstantOverride("separation", 16);
		rows.AddChild(header);
		_title = new Label { Name = "Title", Text = "PANNELLO DI CONTROLLO", ThemeTypeVariation = "TitleLabel", VerticalAlignment = VerticalAlignment.Center };
		header.AddChild(_title);
		// Header contestuale: le tab della sotto-vista stanno accanto al titolo;
		// in finger-scroll scendono su una riga propria tra header e pagina.
		_headerTabs = new TabBar { Name = "SectionTabs", SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipTabs = true };
		_headerTabs.AddThemeConstantOverride("icon_max_width", 22);
		_headerTabs.TabChanged += OnHeaderTabChanged;
		header.AddChild(_headerTabs);
		_headerSpacer = new Control { Name = "Spacer", SizeFlagsHorizontal = SizeFlags.ExpandFill, Visible = false };
		header.AddChild(_headerSpacer);
		// Azioni contestuali della sotto-vista a fianco delle proprie tab dell'header.
		_headerExtra = new HBoxContainer { Name = "SectionExtra" };
		header.AddChild(_headerExtra);
		var close = new Button { Name = "Close", Text = "CHIUDI ✕", FocusMode = FocusModeEnum.None, SizeFlagsVertical = SizeFlags.ShrinkCenter };
		close.Pressed += Close;
		header.AddChild(close);
		_close = close;

		_body = new BoxContainer { Name = "Body", SizeFlagsVertical = SizeFlags.ExpandFill };
		rows.AddChild(_body);
		_body.AddThemeConstantOverride("separation", 12);
		var columnScroll = new ScrollContainer { Name = "ColumnScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		_body.AddChild(columnScroll);
		_column = new BoxContainer { Name = "Sections", Vertical = true, SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_column.AddThemeConstantOverride("separation", 4);
		columnScroll.AddChild(_column);
		_content = new PanelContainer { Name = "Content", SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
		_body.AddChild(_content);

		// Layout is recomputed on every resize and whenever SafeInsets changes.
		Resized += UpdateLayout;
	}

	public void AddSection(string key, string title, Control content, TabContainer? tabs = null, Action? opened = null)
	{
		var button = new Button { Name = $"{key}Section", Text = title.ToUpperInvariant(), ToggleMode = true,
			ButtonGroup = _group, FocusMode = FocusModeEnum.None, Alignment = HorizontalAlignment.Left,
			ThemeTypeVariation = "SectionButton" };
		TouchColumnButton(button); // Finger-scroll: scrolla la colonna, pulsanti grandi
		var section = new Section(key, title, content, button, tabs, opened);
		button.Pressed += () => Open(key);
		_column.AddChild(button);
		// The content moves under the shared page and stays hidden until Open selects it.
		if (content.GetParent() != null) content.GetParent().RemoveChild(content);
		content.Visible = false;
		_content.AddChild(content);
		if (tabs != null) tabs.TabsVisible = false; // tab confluite nell'header
		_sections.Add(section);
	}

	/// <summary>Collega la TabContainer di una sezione già registrata per le tab in header.</summary>
	public void SetTabs(string key, TabContainer tabs)
	{
		int index = _sections.FindIndex(s => s.Key == key);
		if (index < 0) return;
		// Section is a record, so `with` makes a new instance. _current is replaced below so the
		// header reads the updated Tabs/HeaderExtra.
		_sections[index] = _sections[index] with { Tabs = tabs };
		tabs.TabsVisible = false;
		// The header is rebuilt only if this section is the one on screen. Otherwise the change
		// shows up at its next Open.
		if (_current?.Key == key) { _current = _sections[index]; FillHeaderTabs(_current); }
	}

	/// <summary>Controlli della sotto-vista attiva nell'header, a fianco delle tab.</summary>
	public void SetHeaderExtra(string key, Control extra)
	{
		int index = _sections.FindIndex(s => s.Key == key);
		if (index < 0) return;
		// Detach first, because FillHeaderTabs later adds this control under _headerExtra, and a
		// node can have only one parent.
		extra.GetParent()?.RemoveChild(extra);
		_sections[index] = _sections[index] with { HeaderExtra = extra };
		if (_current?.Key == key) { _current = _sections[index]; FillHeaderTabs(_current); }
	}

	public Button AddAction(string key, string title, Action action)
	{
		// Action buttons are neither toggles nor in _group, so they never stay pressed or change
		// the current section.
		var button = new Button { Name = $"{key}Action", Text = title.ToUpperInvariant(), FocusMode = FocusModeEnum.None,
			Alignment = HorizontalAlignment.Left };
		TouchColumnButton(button);
		button.Pressed += action;
		_column.AddChild(button);
		return button;
	}

	public bool HasSection(string key) => _sections.Exists(s => s.Key == key);

	/// <summary>Tema del contenuto di una sezione della colonna.</summary>
	public void SetSectionTheme(string key, Theme theme)
	{
		var section = _sections.Find(s => s.Key == key);
		if (section != null) section.Content.Theme = theme;
	}

	public void Open(string? key = null)
	{
		// Fallback order is the matching key, then the section last shown, then the first one
		// registered. With no sections the panel stays closed.
		Section? section = _sections.Find(s => s.Key == key) ?? _current ?? (_sections.Count > 0 ? _sections[0] : null);
		if (section == null) return;
		foreach (var candidate in _sections)
		{
			candidate.Content.Visible = candidate == section;
			// SetPressedNoSignal avoids firing Pressed, which would call Open again.
			candidate.Button.SetPressedNoSignal(candidate == section);
		}
		_current = section;
		FillHeaderTabs(section);
		// The sound plays only on the hidden-to-visible change, so switching sections while open
		// stays silent.
		if (!Visible) GameAudio.Instance.Play("ui/panel_open");
		Visible = true;
		// Opened runs after the panel is visible, on every Open, including reselecting the current
		// section.
		section.Opened?.Invoke();
	}

	public void Close()
	{
		// Closing twice is a no-op: there is no second sound and no second Closed. Both the button
		// and Escape call this.
		if (!Visible) return;
		GameAudio.Instance.Play("ui/panel_close");
		Visible = false;
		Closed?.Invoke();
	}

	public void Toggle(string? key = null)
	{
		// A different key switches section and leaves the panel open. Only no key or the current
		// key closes it.
		if (Visible && (key == null || key == CurrentSection)) Close();
		else Open(key);
	}

	private void FillHeaderTabs(Section section)
	{
		// Svuota e ricompila la copia delle tab della sotto-vista, senza rimandare eventi al contenuto vero.
		_syncingTabs = true;
		_headerTabs.ClearTabs();
		if (section.Tabs != null)
		{
			for (int index = 0; index < section.Tabs.GetTabCount(); index++)
				_headerTabs.AddTab(section.Tabs.GetTabTitle(index), section.Tabs.GetTabIcon(index));
			// The clamp keeps the copied index within 0..TabCount-1. For example, a source index
			// of -1 with 3 tabs shows tab 0.
			if (_headerTabs.TabCount > 0) _headerTabs.CurrentTab = Math.Clamp(section.Tabs.CurrentTab, 0, _headerTabs.TabCount - 1);
		}
		// Old extras are detached, not freed. Each still belongs to its Section record and is
		// added back when that section opens again.
		foreach (var child in _headerExtra.GetChildren())
			_headerExtra.RemoveChild(child);
		if (section.HeaderExtra != null) _headerExtra.AddChild(section.HeaderExtra);
		_syncingTabs = false;
	}

	private void OnHeaderTabChanged(long tab)
	{
		if (_syncingTabs || _current?.Tabs == null) return;
		_current.Tabs.CurrentTab = (int)tab;
	}

	private void UpdateLayout()
	{
		// Mobile: layout dedicato a tutto schermo. Desktop: layout classico sotto.
		if (PostLoginScreen.IsMobileLayout) { UpdateMobileLayout(); return; }
		// The threshold compares this control's own width. Below 700 the section column becomes a
		// horizontal strip above the page.
		bool horizontal = Size.X < 700f;
		_body.Vertical = horizontal;
		_column.Vertical = !horizontal;
		var scroll = _column.GetParent<ScrollContainer>();
		scroll.HorizontalScrollMode = horizontal ? ScrollContainer.ScrollMode.Auto : ScrollContainer.ScrollMode.Disabled;
		scroll.VerticalScrollMode = horizontal ? ScrollContainer.ScrollMode.Disabled : ScrollContainer.ScrollMode.Auto;
		// The strip is 44px tall in horizontal mode and the column 170px wide otherwise.
		scroll.CustomMinimumSize = horizontal ? new Vector2(0f, 44f) : new Vector2(170f, 0f);
		_title.Visible = !horizontal; // in orizzontale contano solo le tab
		// Su desktop le tab della sotto-vista stanno nell'header accanto al titolo; in finger-scroll
		// scendono su una riga propria tra header e pagina, e lo spacer spinge le azioni a destra.
		var headerHost = horizontal ? (Node)_rows : _header;
		if (_headerTabs.GetParent() != headerHost)
		{
			_headerTabs.GetParent().RemoveChild(_headerTabs);
			headerHost.AddChild(_headerTabs);
			headerHost.MoveChild(_headerTabs, horizontal ? 1 : 1);
		}
		_headerSpacer.Visible = horizontal;
		// Side anchors shrink from 3% to 1%. For example, at 600px width each margin is 6px.
		float margin = horizontal ? 0.01f : 0.03f;
		_window.AnchorLeft = margin;
		_window.AnchorRight = 1f - margin;
		if (horizontal)
		{
			var tight = HudStyle.PanelBase();
			tight.ContentMarginLeft = tight.ContentMarginRight = 8f;
			tight.ContentMarginTop = tight.ContentMarginBottom = 10f;
			_window.AddThemeStyleboxOverride("panel", tight);
		}
		else _window.RemoveThemeStyleboxOverride("panel");
	}

	/// <summary>Layout mobile: finestra a tutto schermo entro le aree sicure,
	/// colonna delle sezioni a sinistra e pagina accanto, header senza titolo
	/// con le tab della sotto-vista.</summary>
	private void UpdateMobileLayout()
	{
		// Occupa quasi tutta la finestra, ma rispetta le status bar e navigation bar dell'OS.
		_window.AnchorLeft = 0f; _window.AnchorTop = 0f; _window.AnchorRight = 1f; _window.AnchorBottom = 1f;
		// Anchors span the full rect, so offsets inset by the safe area plus 4px. Right and bottom
		// are negative because they count back from the far edges. For example, a left inset of 24
		// gives OffsetLeft 28.
		_window.OffsetLeft = _safeInsets.Left + 4f;
		_window.OffsetTop = _safeInsets.Top + 4f;
		_window.OffsetRight = -(_safeInsets.Right + 4f);
		_window.OffsetBottom = -(_safeInsets.Bottom + 4f);
		var panel = HudStyle.PanelBase();
		panel.ContentMarginLeft = panel.ContentMarginRight = 8f;
		panel.ContentMarginTop = panel.ContentMarginBottom = 6f;
		// Only the alpha changes; the base RGB is kept.
		panel.BgColor = new Color(panel.BgColor, 0.97f);
		_window.AddThemeStyleboxOverride("panel", panel);
		_rows.AddThemeConstantOverride("separation", 6);
		_header.AddThemeConstantOverride("separation", 8);
		_body.AddThemeConstantOverride("separation", 8);
		_title.Visible = false;
		_headerSpacer.Visible = false;
		// The mobile layout ignores the 700px threshold and always puts the column beside the
		// page.
		_body.Vertical = false; // corpo sempre orizzontale: colonna e pagina affiancate
		_column.Vertical = true;
		// Header senza titolo = barra delle sotto-viste con le sue tab.
		if (_headerTabs.GetParent() != _header)
		{
			_headerTabs.GetParent().RemoveChild(_headerTabs);
			_header.AddChild(_headerTabs);
			_header.MoveChild(_headerTabs, 1);
		}
		_headerTabs.CustomMinimumSize = new Vector2(0f, 44f);
		_close.CustomMinimumSize = new Vector2(0f, 44f);
		_close.SizeFlagsVertical = SizeFlags.Fill;
		var scroll = _column.GetParent<ScrollContainer>();
		scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
		scroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;
		scroll.CustomMinimumSize = new Vector2(132f, 0f);
	}

	// Pulsanti della colonna: il trascinamento scorre la colonna, altezza adatta al dito.
	private static void TouchColumnButton(Button button)
	{
		TouchScroll.Pass(button);
		TouchScroll.FingerSize(button, 0f, 44f);
		if (PostLoginScreen.IsMobileLayout) button.AddThemeFontSizeOverride("font_size", 11);
	}

	public override void _UnhandledKeyInput(InputEvent inputEvent)
	{
		// While hidden the panel leaves Escape for other handlers.
		if (!Visible) return;
		// Echo is rejected so holding Escape does not repeat. Marking the event handled keeps
		// other unhandled-key handlers from also acting on it.
		if (inputEvent is InputEventKey { Pressed: true, Echo: false } key && key.Keycode == Key.Escape)
		{
			Close();
			GetViewport().SetInputAsHandled();
		}
	}
}
