/*
 * Sets the starting state of the post-login screen's fields. It also adds a leaderboard read that
 * forwards to the network client and a formatter for stat text. Seen-version and displayed-version
 * counters start at uint.MaxValue, touch indices at -1 and layout sizes at (-1, -1), so each
 * starts out unequal to a version of 0, a real touch index or any real size. Entity visuals,
 * hit-flash deadlines and hit beams are kept in dictionaries keyed by uint entity id, with
 * separate maps for remote players and NPCs. The static id tables are read once, when the type is
 * first initialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    private string _trackedMission = "";
    private uint _contractsSeenVersion = uint.MaxValue;
    private uint _honorEventSeenVersion = uint.MaxValue;
    private uint _honorSeenVersion = uint.MaxValue;
    /// <summary>
    /// One theme instance is built here with HudFontSize as its default font size; the field is
    /// readonly, so the reference never changes after construction.
    /// </summary>
    private readonly Theme _hudFontTheme = new() { DefaultFontSize = HudFontSize };
    private readonly Dictionary<byte, byte> _lastMissionSteps = new();
    private uint _missionStatesSeenVersion = uint.MaxValue;
    private uint _boosterHudVersion = uint.MaxValue;
    private readonly Dictionary<string, string> _padLabels = new();
    private MissileType _selectedSingleMissile = MissileType.Rocket;
    private readonly string[] _moduleSlots = ModuleSlots.Empty();
    /// <summary>
    /// The array has one entry per module slot, but every entry starts as null until a HotbarSlot
    /// is assigned to it.
    /// </summary>
    private readonly HotbarSlot[] _moduleButtons = new HotbarSlot[ModuleSlots.Count];
    private string _moduleSlotsKey = string.Empty;
    internal string SettingsFilePath { get; set; } = "user://torvaria_settings.cfg";

    private readonly Dictionary<PanelContainer, Button> _infoButtons = new();

    private readonly SmoothnessContext _smoothnessContext = new();
    private readonly Dictionary<SectorId, string> _smoothnessSectorTags = new();
    private readonly Dictionary<string, string> _smoothnessPanelTags = new();
    private static readonly Color ErrorFeedbackColor = new(1f, 0.42f, 0.47f);
    private readonly HashSet<uint> _remotePlacedShips = new();
    private readonly HashSet<uint> _veiledRemoteShips = new();
    private readonly HashSet<uint> _activeNpcs = new();
    /// <summary>
    /// The key pairs the loot kind with the object id, so two objects of different kinds that share
    /// an id keep separate entries.
    /// </summary>
    private readonly Dictionary<(LootKind Kind, uint ObjectId), LootRewardBaseline> _lootRewards = new();
    private readonly HashSet<uint> _remoteActiveShips = new();
    /// <summary>
    /// Both ability arrays are sized by ShipAbilitySlots, so a slot index is valid in either one.
    /// The button entries start as null and the id entries as null strings.
    /// </summary>
    private readonly HotbarSlot[] _shipAbilityButtons = new HotbarSlot[ShipAbilitySlots];
    private readonly string[] _shipAbilityIds = new string[ShipAbilitySlots];
    private string _shipAbilitiesShipId = string.Empty;
    /// <summary>
    /// Static initializers run in textual order on first use of the type, so these three tables are
    /// filled before any instance exists.
    /// </summary>
    private static readonly string[] WingPodArrayIds = ReadWingPodArrayIds();
    private static readonly string[] TacticalModuleIds = ReadTacticalModuleIds();
    private static readonly Dictionary<ShipType, string> ShipCatalogIds = ReadShipCatalogIds();
    private static readonly string[] PadAbilityLabels = { "ABILITÀ 1", "ABILITÀ 2", "ABILITÀ 3" };
    private readonly Dictionary<ShipType, Mesh> _hullMeshes = new();
    private readonly Dictionary<Mesh, ShipExhaust> _meshExhausts = new();
    private readonly AlienMeshCache _alienMeshes = new();
    private readonly WorldEntryPrefetch _entryPrefetch = new("user://torvaria_entry.cfg");
    private readonly Dictionary<uint, MeshInstance3D> _remotePlayerVisuals = new();
    private readonly Dictionary<uint, ulong> _remotePlayerHitFlashUntil = new();
    private readonly HashSet<uint> _remoteShieldOnlyHitFlashes = new();
    /// <summary>
    /// Each beam entry keeps its expiry as a millisecond timestamp together with the attacker's
    /// entity id.
    /// </summary>
    private readonly Dictionary<uint, (LaserVolley Beam, ulong ExpiresAtMilliseconds, uint AttackerEntityId)> _remoteHitBeams = new();
    private readonly Dictionary<uint, int> _laserLaneByAttacker = new();
    /// <summary>
    /// The list is created with a capacity of 8, so it can be refilled with up to eight ids without
    /// growing.
    /// </summary>
    private readonly List<uint> _beamScratch = new(8);
    private readonly Dictionary<uint, MeshInstance3D> _npcVisuals = new();
    private readonly Dictionary<uint, ulong> _npcHitFlashUntil = new();
    private readonly HashSet<uint> _npcShieldOnlyHitFlashes = new();
    private readonly Dictionary<uint, (LaserVolley Beam, ulong ExpiresAtMilliseconds, uint AttackerEntityId)> _npcHitBeams = new();
    private readonly Dictionary<uint, (uint TargetPlayerId, ulong AtMs)> _npcAttackFacing = new();
    private readonly Dictionary<uint, MeshInstance3D> _dropVisuals = new();
    private readonly List<uint> _removedDropIds = new();
    private readonly Dictionary<uint, MeshInstance3D> _resourceVisuals = new();
    private readonly Dictionary<uint, Label> _remotePlayerLabels = new();
    /// <summary>
    /// Starting at (-1, -1) means the first real viewport size always compares as different from
    /// the stored one.
    /// </summary>
    private Vector2 _lastResponsiveLayoutSize = new(-1f, -1f);
    private Vector2 _lastResponsiveActionMinimumSize = new(-1f, -1f);
    private readonly Dictionary<int, Vector2> _pendingWorldTouches = new();
    /// <summary>
    /// Godot touch indices are non-negative, so -1 marks that no touch currently owns movement or
    /// firing.
    /// </summary>
    private int _moveTouchIndex = -1;
    private int _fireTouchIndex = -1;
    private uint _displayedChatVersion = uint.MaxValue;
    private uint _displayedGroupChatVersion = uint.MaxValue;
    private uint _displayedClanChatVersion = uint.MaxValue;
    private uint _displayedClanVersion = uint.MaxValue;
    private readonly List<ClanMemberStatePacket> _clanSelectableMembers = new();
    private Dictionary<string, Vector2> _hudPositions = new();
    private readonly Dictionary<string, Control> _draggables = new();
    private readonly HudDragGesture _minimapDrag = new();
    private readonly Dictionary<string, (Control Content, Button Toggle)> _collapsibles = new();
    private HashSet<string> _collapsedHud = new();
    private readonly List<TouchAim.Candidate> _touchAimCandidates = new();
    private float _minimapBottomInset = 16f;

    /// <summary>
    /// Returns the client's result and both out values unchanged.
    /// </summary>
    private bool TryReadLeaderboard(LeaderboardCategory category, LeaderboardScope scope, out LeaderboardPacket leaderboard, out uint version)
        => _networkService.Client.TryGetLeaderboard(category, scope, out leaderboard, out version);

    /// <summary>Description of one loot object for the salvage-result card.</summary>
    private readonly record struct LootRewardBaseline(
        int ItemDefinitionId,
        int Quantity,
        ResourceType Ore,
        int CargoBefore);

    /// <summary>
    /// Returns "in attesa" when durable is false, only the current value when hasStats is
    /// false, and "current / maximum" otherwise. Both figures use N0, so they show no decimals.
    /// </summary>
    internal static string FormatStat(float current, float maximum, bool durable, bool hasStats, bool extraHull, CultureInfo italian)
    {
        if (!durable) { return "in attesa"; }
        // Without stats there is no maximum to show, so only the current value is printed.
        if (!hasStats) { return current.ToString("N0", italian); }
        var fraction = current.ToString("N0", italian) + " / " + maximum.ToString("N0", italian);

        // Show overhealth only once it is a whole, displayable number.
        var overhealth = MathF.Round(current) - MathF.Round(maximum);
        // With extraHull, current 1000.6 and maximum 1000, the overhealth is 1001 - 1000 = 1, so "
        // (+1)" is appended. With current 1000.4 it is 1000 - 1000 = 0, so the fraction is
        // returned alone. A maximum of 0 never gets a suffix, however large current is.
        return extraHull && maximum > 0 && overhealth >= 1f ? fraction + " (+" + overhealth.ToString("N0", italian) + ")" : fraction;
    }
}
