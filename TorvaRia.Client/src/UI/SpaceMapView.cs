/*
 * Lays out space-map sectors as grid cells for each level, turns them into thumbnail rectangles
 * inside a given area, and shows them in an HUD panel with one tab per level. SpaceMapLayout picks
 * a level's cell table and filters its sectors through SectorTopology. In a portrait area it swaps
 * the axes, then shrinks every thumbnail by the same step until Problems reports no link crossing
 * another box and no boxes touching. SpaceMapView holds a Lower and an Upper canvas plus title and
 * detail labels. Refresh and _Process poll the current-sector delegate, push the result to both
 * canvases, and rewrite the labels from the focused or current sector.
 */
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Disposizione diagrammatica dei settori per livello: ogni settore occupa una cella di
/// griglia; in un'area verticale le righe e le colonne vengono scambiate.
/// </summary>
internal static class SpaceMapLayout
{
	/// <summary>
	/// Cells are in grid units, and fractional values such as 4.3 sit between columns. Place only
	/// uses positions relative to the table's minimum, so only the spacing between cells matters.
	/// </summary>
	private static readonly Dictionary<SectorId, Vector2> LowerCells = new()
	{
		[SectorId.S1_1] = new(0, 2), [SectorId.S1_2] = new(1, 2), [SectorId.S1_3] = new(2, 1), [SectorId.S1_4] = new(2, 3),
		[SectorId.S4_1] = new(3, 2), [SectorId.S4_4] = new(4.3f, 2), [SectorId.S4_2] = new(5, 1), [SectorId.S4_3] = new(5, 3),
		[SectorId.S2_3] = new(6, 0), [SectorId.S2_2] = new(7, 0), [SectorId.S2_1] = new(8, 0), [SectorId.S2_4] = new(6, 1),
		[SectorId.S3_3] = new(6, 3), [SectorId.S3_4] = new(6, 4), [SectorId.S3_2] = new(7, 4), [SectorId.S3_1] = new(8, 4),
	};
	/// <summary>
	/// The rows -0.5 and 4.5 lie outside the 1 to 3 range of the other upper cells, which widens
	/// the bounding range that Place divides the area by.
	/// </summary>
	private static readonly Dictionary<SectorId, Vector2> UpperCells = new()
	{
		[SectorId.S1_8] = new(0, 2), [SectorId.S1_6] = new(1, 1), [SectorId.S1_7] = new(1, 3), [SectorId.S1_5] = new(2, 2),
		[SectorId.S2_5] = new(3, 2), [SectorId.S2_6] = new(4, 1), [SectorId.S2_7] = new(4, 3), [SectorId.S2_8] = new(5, 2),
		[SectorId.S3_5] = new(6, 2), [SectorId.S3_6] = new(7, 1), [SectorId.S3_7] = new(7, 3), [SectorId.S3_8] = new(8, 2),
		[SectorId.S4_4] = new(3.5f, -0.5f), [SectorId.S4_5] = new(3.5f, 4.5f)
	};
	/// <summary>
	/// This is the width-to-height ratio of every thumbnail; Place derives each height as width
	/// divided by this value.
	/// </summary>
	public const float ThumbnailAspect = 1.8892989f;
	/// <summary>
	/// This pixel margin is added around boxes by Problems, both when testing link segments and
	/// when testing box contact.
	/// </summary>
	public const float LineClearance = 4f;
	public static IReadOnlyDictionary<SectorId, Vector2> Cells(SpaceMapLevel level)
	{
		return level == SpaceMapLevel.Upper ? UpperCells : LowerCells;
	}
	/// <summary>
	/// Future sectors are dropped unless FutureSectorsOpen is set, and rift slots are always
	/// dropped, so Place never gives a rift slot a box.
	/// </summary>
	public static IEnumerable<SectorId> Sectors(SpaceMapLevel level)
	{
		foreach (var sector in Cells(level).Keys)
			if (SectorTopology.FutureSectorsOpen || !SectorTopology.IsFutureSector(sector))
				if (!SectorTopology.IsRiftSlot(sector)) yield return sector;
	}
	public static bool Contains(SpaceMapLevel level, SectorId sector) => Cells(level).ContainsKey(sector);
	/// <summary>
	/// S4_4 has cells on both levels but resolves to Lower here. Any sector in neither table, other
	/// than a rift slot, resolves to Upper.
	/// </summary>
	public static SpaceMapLevel LevelOf(SectorId sector) => LowerCells.ContainsKey(sector) || SectorTopology.IsRiftSlot(sector)
		? SpaceMapLevel.Lower : SpaceMapLevel.Upper;
	/// <summary>
	/// Each undirected link appears once because only the pair with the smaller sector first is
	/// kept. The far end needs a cell on this level but may still be filtered out by Sectors.
	/// </summary>
	public static List<(SectorId From, SectorId Target)> Links(SpaceMapLevel level)
	{
		var cells = Cells(level);
		var result = new List<(SectorId, SectorId)>();
		foreach (var sector in Sectors(level))
			foreach (var neighbour in SectorTopology.Neighbours(sector))
				if (sector < neighbour && cells.ContainsKey(neighbour)) result.Add((sector, neighbour));
		return result;
	}
	public static Dictionary<SectorId, Rect2> Place(SpaceMapLevel level, Rect2 area)
	{
		// When the area is taller than wide, each cell's X and Y are swapped so rows become
		// columns.
		bool portrait = area.Size.Y > area.Size.X;
		var cells = new Dictionary<SectorId, Vector2>();
		foreach (var sector in Sectors(level))
		{
			var cell = Cells(level)[sector];
			cells[sector] = portrait ? new(cell.Y, cell.X) : cell;
		}
		var boxes = new Dictionary<SectorId, Rect2>();
		// With no sectors or an empty area, an empty dictionary is returned.
		if (cells.Count == 0 || area.Size.X <= 0 || area.Size.Y <= 0) return boxes;
		var min = new Vector2(float.MaxValue, float.MaxValue);
		var max = new Vector2(float.MinValue, float.MinValue);
		foreach (var cell in cells.Values) { min = min.Min(cell); max = max.Max(cell); }
		// This is the pixel size of one grid cell; the extra one adds half a cell of margin on
		// each side. For example, lower X runs 0 to 8, so 9 columns fit an area 900 wide at 100
		// each.
		var slot = area.Size / (max - min + Vector2.One);
		var links = Links(level);
		// Il rapporto visivo resta fisso per tutti. Se una thumbnail relativamente lunga urta
		// un collegamento, accorciamo per tutte allo stesso modo, fino a un limite minimo.
		for (float fraction = 0.95f; ; fraction -= 0.05f)
		{
			// The height is capped at 0.886 × fraction × slot height. For a slot of (100, 100) at
			// 0.95, the width is min(95, 159) = 95 and the height is about 50.3.
			float width = Mathf.Min(slot.X * fraction, slot.Y * fraction * 0.886f * ThumbnailAspect);
			var size = new Vector2(width, width / ThumbnailAspect);
			boxes.Clear();
			foreach (var (sector, cell) in cells)
				boxes[sector] = new Rect2((area.Position + (cell - min + new Vector2(0.5f, 0.5f)) * slot - size * 0.5f).Round(), size.Round());
			// The fraction steps down by 0.05. The loop returns at the first layout without
			// problems, or once the fraction is at or below 0.4 even if problems remain.
			if (fraction <= 0.4f || Problems(boxes, links).Count == 0) return boxes;
		}
	}
	/// <summary>
	/// Controllo geometrico finale della mappa: ogni collegamento ha come estremi esclusivi
	/// proprio le due thumbnail da cui parte e in cui arriva, nessun altro settore entra nel
	/// percorso anche vicino alla finestra, e nessuna coppia di thumbnail si tocca.
	/// </summary>
	public static List<string> Problems(
		IReadOnlyDictionary<SectorId, Rect2> boxes,
		IEnumerable<(SectorId From, SectorId Target)> links)
	{
		var problems = new List<string>();
		foreach (var (from, target) in links)
		{
			// A link with an end that has no box is skipped.
			if (!boxes.TryGetValue(from, out var source) || !boxes.TryGetValue(target, out var destination)) continue;
			foreach (var (sector, box) in boxes)
			{
				if (sector == from || sector == target) continue;
				if (SegmentTouches(source.GetCenter(), destination.GetCenter(), box.Grow(LineClearance)))
					problems.Add($"{SectorTopology.Label(from)}-{SectorTopology.Label(target)} " +
						$"passa sopra {SectorTopology.Label(sector)}");
			}
		}
		// Each unordered pair is checked once, and only the first box is grown, so the pair is
		// flagged when the gap is closer than LineClearance.
		var order = new List<SectorId>(boxes.Keys);
		for (int first = 0; first < order.Count; first++)
			for (int second = first + 1; second < order.Count; second++)
			{
				var largerBox = boxes[order[first]].Grow(LineClearance);
				if (largerBox.Intersects(boxes[order[second]]))
					problems.Add($"{SectorTopology.Label(order[first])} tocca {SectorTopology.Label(order[second])}");
			}
		return problems;
	}
	/// <summary>
	/// Uses Liang–Barsky clipping over t in [0,1]. Entering edges raise enter and leaving edges
	/// lower exit. Example: (0,5)→(10,5) against box (4,0)-(6,10) gives enter 0.4 and exit 0.6, so
	/// it touches.
	/// </summary>
	private static bool SegmentTouches(Vector2 from, Vector2 to, Rect2 box)
	{
		var direction = to - from;
		float enter = 0, exit = 1;
		var positions = new[] { -direction.X, direction.X, -direction.Y, direction.Y };
		var distances = new[] { from.X - box.Position.X, box.End.X - from.X, from.Y - box.Position.Y, box.End.Y - from.Y };
		for (int index = 0; index < 4; index++)
		{
			// A segment parallel to this edge and outside it can never reach the box.
			if (positions[index] == 0) { if (distances[index] < 0) return false; continue; }
			float t = distances[index] / positions[index];
			if (positions[index] < 0) enter = Mathf.Max(enter, t); else exit = Mathf.Min(exit, t);
		}
		return enter <= exit;
	}
}

/// <summary>
/// Mappa all'interno dell'HUD, per settori e per livello: il colore indica la fazione,
/// e sotto la mappa compaiono i dettagli del settore evidenziato o di quello attuale.
/// </summary>
internal sealed partial class SpaceMapView : VBoxContainer
{
	private readonly System.Func<SectorId> _currentSector;
	private readonly SpaceMapCanvas[] _canvases;
	private readonly Label _title;
	private readonly Label _details;
	private SectorId _current;
	/// <summary>
	/// This is optional; when null, rift data is never passed to the canvases.
	/// </summary>
	private readonly System.Func<(FactionId PlayerFaction, IReadOnlyList<RiftDefinition> Rifts)> _rifts;
	public TabContainer Tabs { get; }
	/// <summary>
	/// The tab index matches the array index because the canvases are the tab container's only
	/// children, added in array order.
	/// </summary>
	public SpaceMapCanvas CurrentCanvas => _canvases[Tabs.CurrentTab];
	public string DetailsText => _title.Text + "\n" + _details.Text;
	public SpaceMapView(
		System.Func<SectorId> currentSector,
		System.Func<(FactionId PlayerFaction, IReadOnlyList<RiftDefinition> Rifts)> rifts = null)
	{
		_currentSector = currentSector;
		_rifts = rifts;
		Name = nameof(SpaceMapView);
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		SizeFlagsVertical = SizeFlags.ExpandFill;
		AddThemeConstantOverride("separation", 6);
		Tabs = new TabContainer { Name = nameof(Tabs), SizeFlagsVertical = SizeFlags.ExpandFill };
		Tabs.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
		AddChild(Tabs);
		// Tab 0 is Lower and tab 1 is Upper; Refresh selects the tab by casting the level to int.
		_canvases = [new SpaceMapCanvas(SpaceMapLevel.Lower), new SpaceMapCanvas(SpaceMapLevel.Upper)];
		foreach (var canvas in _canvases)
		{
			Tabs.AddChild(canvas);
			Tabs.SetTabTitle(canvas.GetIndex(), canvas.Level.ToString());
			canvas.FocusChanged += UpdateDetails;
		}
		Tabs.TabChanged += _ => UpdateDetails();
		_title = new Label { Name = "MapTitle", ThemeTypeVariation = "TitleLabel", Uppercase = true,
			AutowrapMode = TextServer.AutowrapMode.WordSmart };
		AddChild(_title);
		_details = new Label { Name = "MapDetails", AutowrapMode = TextServer.AutowrapMode.WordSmart,
			CustomMinimumSize = new(0, 40) };
		_details.AddThemeColorOverride("font_color", HudStyle.Muted);
		AddChild(_details);
		// This runs last because UpdateDetails writes to both labels, which must already exist.
		Refresh();
	}

	public void Refresh()
	{
		_current = _currentSector();
		// Unlike _Process, Refresh also clears any selection on both canvases.
		foreach (var canvas in _canvases) { canvas.SetCurrent(_current); canvas.ClearSelection(); }
		RefreshRifts();
		// When the current sector is None, the selected tab is left unchanged.
		if (_current != SectorId.None) Tabs.CurrentTab = (int)SpaceMapLayout.LevelOf(_current);
		UpdateDetails();
	}
	private void RefreshRifts()
	{
		if (_rifts == null) return;
		var (faction, rifts) = _rifts();
		foreach (var canvas in _canvases) canvas.SetRifts(faction, rifts);
	}

	/// <summary>
	/// Rift data is pulled every visible frame, but details are only rewritten when the current
	/// sector changes, and selections are kept.
	/// </summary>
	public override void _Process(double delta)
	{
		if (!IsVisibleInTree()) return;
		RefreshRifts();
		var current = _currentSector();
		if (current == _current) return;
		_current = current;
		foreach (var canvas in _canvases) canvas.SetCurrent(current);
		UpdateDetails();
	}

	/// <summary>
	/// The faction comes from the tens digit of the enum value; for example, 23 gives 2, which is
	/// the 215° hue.
	/// </summary>
	public static Color FactionColor(SectorId sector) => ((int)sector / 10) switch
	{
		1 => Color.FromHsv(357f / 360f, 0.7f, 0.9f),
		2 => Color.FromHsv(215f / 360f, 0.7f, 0.95f),
		3 => Color.FromHsv(150f / 360f, 0.7f, 0.85f),
		_ => new Color(0.74f, 0.7f, 0.62f)
	};
	public static string RegionName(SectorId sector)
	{
		int value = (int)sector;
		string faction = (value / 10) switch { 1 => "Ares Syndicate", 2 => "Aegis Directorate", 3 => "Helios Collective", _ => string.Empty };
		// A units digit of 5 or more marks an upper sector; for example, 17 gives "Ares Syndicate
		// · settore superiore".
		if (faction.Length > 0) return value % 10 < 5 ? faction : faction + " · settore superiore";
		return sector switch { SectorId.S4_4 => "Centro Galassia", SectorId.S4_5 => "Wormhole",
			_ => SectorTopology.IsRiftSlot(sector) ? "Arena del Rift Nexus" : "Battle Map" };
	}
	private void UpdateDetails()
	{
		var canvas = CurrentCanvas;
		// A focused sector takes precedence over the player's current one.
		var sector = canvas.Focused != SectorId.None ? canvas.Focused : _current;
		// With no sector or no rule, the text falls back to a hint for the whole level.
		if (sector == SectorId.None || !SectorTopology.TryGetRule(sector, out var rule))
		{
			_title.Text = canvas.Level == SpaceMapLevel.Lower
				? "Lower · mappe x-1 … x-4 e Battle Map"
				: "Upper · mappe x-5 … x-8 e Wormhole";
			_details.Text = "Passa sopra una mappa o toccala per vederne i dettagli.";
			return;
		}
		_title.Text = SectorTopology.Label(sector) + " · " + RegionName(sector) + (sector == _current ? " · sei qui" : "");
		var links = new List<string>();
		foreach (var neighbour in SectorTopology.Neighbours(sector))
		{
			string text = SectorTopology.Label(neighbour);
			// Neighbours not drawn on this canvas get their level appended in brackets.
			if (!SpaceMapLayout.Contains(canvas.Level, neighbour))
				text += $" ({SpaceMapLayout.LevelOf(neighbour)})";
			links.Add(text);
		}
		// Ordinal sorting keeps the portal list in a fixed order regardless of culture.
		links.Sort(System.StringComparer.Ordinal);
		_details.Text = $"Livello minimo {rule.MinimumLevel} · {SectorMinimapView.PvpRuleName(sector)} · " +
			$"Portali: {string.Join(", ", links)}";
	}
}
