/*
 * Sets up the screen shown after login. `_Ready` first resolves fixed scene nodes and builds
 * effect nodes under the world viewport's root or under the local ship node. It then loads meshes
 * and materials, creates the HUD panels and subscribes to missile and wing pod events from the
 * network client. After that the client's state picks a path: unauthenticated stops with an error,
 * already in the world refreshes the UI at once, and otherwise an enter-world request is sent
 * behind a loading overlay. `OnWorldLoaded` is that overlay's completion callback, and it plays a
 * voice cue at most once per instance.
 */
using Godot;
using System.Collections.Generic;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// Primo ingresso nel mondo: richiede l'ingresso al server, carica la visuale del
/// settore corrente e mostra gate, player remoti e il mesh del player corrente.
/// </summary>
public partial class PostLoginScreen : Control
{
	/// <summary>
	/// `default!` silences nullable warnings for fields that get their values in `_Ready`, not in a
	/// constructor. Reading one before `_Ready` has set it yields null.
	/// </summary>
	private NetworkService _networkService = default!;
	private Label _statusLabel = default!;
	private PanelContainer _statusPanel = default!;
	private PanelContainer _remotePlayersPanel = default!;

	private VBoxContainer _infoToolbar = default!;
	private PanelContainer _infoMenuPanel = default!;
	private ControlPanelView _controlPanel = default!;
	private InventoryManagementScreen _inventoryView = default!;
	private ShopScreen _shopView = default!;
	private InfoPanelView _info = default!;
	private MissionBoardView _missionBoard = default!;

	/// <summary>
	/// Stays null until a contracts state packet is stored here.
	/// </summary>
	private DailyContractsStatePacket? _contractsSeen;

	private ulong _contractHudNextMsec;
	private StatisticsSectionView _statisticsSection = default!;
	private HonorSectionView _honorSection = default!;
	private Button _menuButton = default!;

	private const int HudFontSize = 14;

	private const int HudNarrowFontSize = 11;
	private Godot.VBoxContainer _hudTopBar = default!;
	private Godot.HBoxContainer _topSystemBar = default!;
	private Label _telemetryLabel = default!;
	private ulong _telemetryNextMsec;
	private Button _questToggle = default!;
	private QuestTrackerView _questTracker = default!;
	private bool _trackerShowsContracts;
	private PanelContainer _actionDock = default!;
	private KillRewardFeedView _killRewardFeed = default!;

	private ulong _missionStatesSinceMsec;
	private Godot.Label _boosterHud = default!;
	private bool _boosterHudActive;
	private ulong _boosterHudNextMsec;
	private Godot.Button _fireButton = default!;
	private AmmoBarView _ammoBar = default!;
	private TacticalDeckView _tacticalDeck = default!;

	private MobileActionPad _mobilePad = default!;
	private MobileVitalsView _mobileVitals = default!;
	private int _padVeilCharges;
	private Godot.PanelContainer _settingsPanel = default!;
	private bool _automaticMissileLaunchEnabled;

	private bool _autoWeaveEnabled;

	private bool _autoRefineEnabled;

	private HotbarSlot _veilButton = default!;

	private uint _seenCpuResultVersion;

	private uint _seenMissileResultVersion;
	private uint _seenLaserAmmunitionStateVersion;

	private ulong _nextAutomaticMissileAttemptAtMilliseconds;

	private Godot.Button _contextButton = default!;

	internal const string SettingsPath = "user://torvaria_settings.cfg";

	private PanelContainer _actionFeedbackPanel = default!;
	private Label _actionFeedbackLabel = default!;
	private ulong _actionFeedbackUntilMilliseconds;

	private GateTravelResultPacket? _displayedGateResult;

	private uint _displayedDropPickupRequestId;

	private uint _displayedResourceCollectRequestId;

	private PanelContainer? _activeInfoPanel;

	private VBoxContainer _remotePlayersBox = default!;
	private Label _controlsGuide = default!;
	private Node3D _localPlayerVisual = default!;

	private LocalShipTrail _localShipTrail = default!;

	private SmoothnessOverlay _smoothness = default!;
	private RadiationWaveEffect _radiationWaves = default!;
	private LocalShipHitEffect _localHitEffect = default!;
	private MeshInstance3D _localPlayerMesh = default!;
	private MeshInstance3D _localFacingMarker = default!;
	private Node3D _worldRoot = default!;
	private SectorGateVisuals _sectorGateVisuals = default!;
	private RiftGateVisuals _riftGateVisuals = default!;
	private RiftNexusView _riftNexus = default!;
	private FloatingCombatText _floatingCombatText = default!;
	private LocalShipStatusBars _localStatusBars = default!;

	private SelectionRing _selectionRing = default!;

	private SelectionRing _groupTargetRing = default!;
	private SelectionRing _captainRing = default!;

	private List<MeshInstance3D>? _spaceballGoals;

	private SpaceballBallFx _spaceballFx = default!;

	private ShipExplosionEffect _shipExplosions = default!;
	private AbilityEffects _abilityEffects = default!;

	private AbilityTimerView _abilityTimer = default!;

	private float _abilityTimerTop;

	private SectorId _portalFxSector;

	private ulong _portalFxQuietUntil;

	/// <summary>
	/// Stored as milliseconds next to the `ulong` timestamp in `_portalFxQuietUntil`. For example,
	/// 1500 spans one and a half seconds.
	/// </summary>
	private const ulong PortalFxQuietMilliseconds = 1500;

	internal const float PortalFxRelevancyEdgeWorld = 1250f;

	internal const float PortalFxArrivalWorld = 200f;
	internal const float PortalFxDepartureWorld = 600f;
	private AlienExplosionEffect _alienExplosions = default!;
	private LootTractorEffects _lootTractor = default!;
	private PlayerNameplates _nameplates = default!;
	private NpcNameplates _npcNameplates = default!;
	private NpcStatusBars _npcStatusBars = default!;

	private bool _localLifecycleWasActive;

	private PanelContainer _deathPanel = default!;
	private Button _respawnButton = default!;
	private Label _deathStatusLabel = default!;
	private Button _autoWeaveButton = default!;
	private Button _nearestNpcButton = default!;
	private Button _nearestPlayerButton = default!;
	private Button _configButton = default!;
	private MenuButton _arrayButton = default!;

	private const int ShipAbilitySlots = 3;

	private uint _seenAbilityFxVersion;

	private RadiationZoneVisuals _radiationZoneVisuals = default!;

	private Mesh _remotePlayerMesh = default!;
	private Mesh _titanMesh = default!;
	private Mesh _dartMesh = default!;
	private Mesh _stealtherMesh = default!;
	private Mesh _voyagerMesh = default!;
	private Mesh _wingFighterMesh = default!;
	private uint _seenOwnedInventoryVersion;

	/// <summary>
	/// Minus pi over two radians is a quarter turn of -90 degrees.
	/// </summary>
	internal const float ImportedShipYawOffset = -Mathf.Pi / 2f;

	private const float ShipFacingTurnRate = 8f;

	/// <summary>
	/// Compared against a squared speed, so the square root is never needed. 0.01 squared matches a
	/// plain speed of 0.1.
	/// </summary>
	private const float ShipFacingMinimumSpeedSquared = 0.01f;

	private Mesh _facingMarkerMesh = default!;
	private StandardMaterial3D _remotePlayerMaterial = default!;
	private const ulong RemotePlayerHitFlashMilliseconds = 100;

	private LaserVolleyPool _laserVolleyPool = default!;

	private AlienLaserBeams _alienLaserBeams = default!;

	private LaserImpactEffects _laserImpacts = default!;

	private WingPodVisuals _wingPods = default!;

	private RepairBotEffects _repairEffects = default!;

	private bool _localVeiled;

	private Mesh _localVeiledMesh = default!;
	private Mesh _npcMesh = default!;
	private StandardMaterial3D _npcPassiveMaterial = default!;
	private StandardMaterial3D _npcAggressiveMaterial = default!;
	private StandardMaterial3D _npcWreckMaterial = default!;
	private const ulong NpcHitFlashMilliseconds = 100;
	private const ulong NpcHitBeamMilliseconds = 240;

	private const ulong NpcAttackFacingMilliseconds = 1500;

	private const int MaximumTransientHitFlashes = 8;

	private GameAudio _audio = default!;

	private bool _audioWasInRadiation;
	private bool _audioWasNearStation;
	private bool _audioShieldWasUp;
	private ulong _lastCombatMilliseconds;

	private const ulong CombatMusicMilliseconds = 12000;

	private uint _audioTargetId;

	private const int ActionFeedbackZIndex = 61;

	private MissileVisualEffects _missileEffects = default!;

	private DropVisualPool _dropVisualPool = default!;
	private Mesh _dropMesh = default!;
	private StandardMaterial3D _ownedDropMaterial = default!;
	private StandardMaterial3D _reservedDropMaterial = default!;
	private StandardMaterial3D _publicDropMaterial = default!;
	private Mesh _resourceAMesh = default!;
	private Mesh _resourceBMesh = default!;
	private Mesh _resourceCMesh = default!;
	private StandardMaterial3D _resourceAMaterial = default!;
	private StandardMaterial3D _resourceBMaterial = default!;
	private StandardMaterial3D _resourceCMaterial = default!;
	private Camera3D _previewCamera = default!;
	private SectorBackdrop _sectorBackdrop = default!;
	private SectorParallaxBackground _sectorParallaxBackground = default!;
	private SectorStationVisuals _sectorStationVisuals = default!;

	private SubViewportContainer _worldPreview = default!;

	private SubViewport _worldViewport = default!;
	private bool _hasPreviewCameraFocus;
	private ClientWorldState? _lastWorldState;
	private uint _selectedCombatTargetId;
	private uint _requestedFireTargetId;
	private uint _selectedNpcTargetId;
	private uint _requestedNpcFireTargetId;
	/// <summary>
	/// At 0.05 seconds per send, a steady accumulator allows at most 20 destination sends per
	/// second.
	/// </summary>
	private const double DestinationSendIntervalSeconds = 0.05;

	private const float MinimapMaximumSize = 214f;
	private Godot.Vector2? _navigationTarget;
	private SectorId _navigationSector;

	private const float NavigationArrivalDistance = 60f;

	private const float DeckBottomMargin = 12f;

	private const float ResponsiveNarrowWidth = 700f;

	private const float ResponsiveNarrowHeight = 480f;
	private const float ResponsiveWideMargin = 16f;
	private const float ResponsiveNarrowMargin = 12f;
	private const float ResponsiveTopBarWideHeight = 60f;
	private const float ResponsiveTopBarNarrowHeight = 48f;
	private const float ResponsiveActionWideHeight = 136f;
	/// <summary>
	/// Reset to zero in `_Ready`, so a new screen instance starts a fresh send interval.
	/// </summary>
	private double _destinationSendAccumulator;
	private bool _isFollowingCursor;

	private Vector2 _recentMoveFacingTarget;
	private ulong _recentMoveFacingUntilMilliseconds;
	private const float TouchJoystickRadius = 74f;
	private const float TouchJoystickKnobRadius = 28f;
	/// <summary>
	/// The activation radius is 20 units larger than `TouchJoystickRadius` (94 vs 74). A touch
	/// slightly outside the drawn joystick still falls inside this larger radius.
	/// </summary>
	private const float TouchJoystickActivationRadius = 94f;
	private const float TouchTapMaximumTravel = 24f;
	private const float TouchTargetRadius = 32f;
	/// <summary>
	/// Drop touch targets use 56 units, larger than the 32 of `TouchTargetRadius`.
	/// </summary>
	private const float DropTouchTargetRadius = 56f;
	private Vector2 _moveTouchStart;
	private Vector2 _moveTouchPosition;
	private Vector2 _fireTouchStart;
	private Vector2 _fireTouchPosition;
	private bool _touchControlsVisible;
	private bool _moveTouchEngaged;
	private bool _fireTouchEngaged;
	private double _touchMovementAccumulator;
	private const double TouchMovementSendIntervalSeconds = 0.05;
	private uint _touchAimNpcTargetId;
	private uint _touchAimPlayerTargetId;
	private const ulong RecentMoveFacingMilliseconds = 500;
	private ColorRect _gateTransitionOverlay = default!;
	private uint _seenGateTravelVersion;
	private bool _systemsReadySpoken;
	private uint _seenRespawnVersion;
	private bool _localWasDestroyed;
	private double _gateTransitionRemaining;
	private GateId _chargingGateId;
	private uint _chargingPlayerId;
	private bool _gateRequestAwaiting;
	private double _gateRequestWaitSeconds;
	private GateTravelResultPacket? _gateResultBeforeRequest;
	private bool _gateTransitionIsJump;
	private const double GateTransitionSeconds = 0.3;
	private PanelContainer _refineryPanel = default!;
	private RefinementPiecesView _refinementPieces = default!;
	private RefineryTreeView _refineryTree = default!;
	private PanelContainer _chatPanel = default!;
	private OptionButton _chatChannelPicker = default!;
	private RichTextLabel _chatMessages = default!;
	private LineEdit _chatInput = default!;
	private Button _chatSendButton = default!;
	private Label _chatFeedback = default!;
	private bool _chatHistoryRequestedInWorld;
	private ChatChannel _displayedChatChannel;
	private byte _displayedChatScope;
	private const int GroupChatPickerId = 5;
	private const int ClanChatPickerId = 6;
	private uint _displayedGroupChatId;
	private long _displayedClanChatId;
	private GroupPanelView _groupPanel = default!;
	private PanelContainer _clanPanel = default!;
	private Button _clanToggle = default!;
	private Label _clanOwnLabel = default!;
	private RichTextLabel _clanMembers = default!;
	private RichTextLabel _clanPending = default!;
	private Label _clanViewed = default!;
	private Label _clanFeedback = default!;
	private LineEdit _clanSearchTag = default!;
	private LineEdit _clanNameInput = default!;
	private LineEdit _clanTagInput = default!;
	private LineEdit _clanTargetUsername = default!;
	private OptionButton _clanProposalPicker = default!;
	private OptionButton _clanMemberPicker = default!;
	internal const string RespawnButtonText = "Ripara alla base";
	private const string RespawnPendingText = "Riparazione in corso…";
	private const string DeathIdleText = "Puoi ripararla alla stazione della tua fazione.";
	private ClanPath _clanPath;
	private VBoxContainer _clanChoice = default!;
	private VBoxContainer _clanJoin = default!;
	private VBoxContainer _clanCreate = default!;
	private VBoxContainer _clanPendingBox = default!;
	private VBoxContainer _clanManage = default!;

	internal const float MobileTouchSide = 44f;

	private MobileDisplay.Insets _safeInsets;

	private Button _actionsIcon = default!;

	private Button _minimapCollapse = default!;

	private Button _minimapIcon = default!;

	private Button _minimapSize = default!;

	private int _minimapSizeIndex;

	private MinimapExpandedView _minimapExpanded = default!;

	/// <summary>
	/// Static, so every instance of this screen shares one cached theme, which lives as long as the
	/// class.
	/// </summary>
	private static Theme? _phoneCompactTheme;

	private uint _riftCompletionShown;
	private RiftEnterResultPacket? _riftEnterShown;

	internal const float ActionFeedbackWidth = 460f;

	private ulong _touchAimNextSwitchMilliseconds;

	private ulong _touchAimShownMilliseconds;

	private const string VeilIcon = "optic_veil_v10";

	private string? _arrayChoicesKey;

	private const int BurstWeaponSlots = 10;

	private const float OtherShipsDb = -7.0f;

	internal const float ResourceModelScale = 0.85f;

	internal const float LootRenderHeight = -3f;

	public override void _Ready()
	{
		// The theme is applied before any child control is created in this method.
		InterfaceTheme.Apply(this);
		_smoothness = new SmoothnessOverlay();
		AddChild(_smoothness);
		// Movement send state is reset here so no leftover accumulation or cursor following
		// carries into the new world session. Touch control visibility starts from the current
		// layout.
		_destinationSendAccumulator = 0d;
		_isFollowingCursor = false;
		_touchMovementAccumulator = 0d;
		_touchControlsVisible = IsMobileLayout;
		GD.Print("[WORLD] PostLoginScreen _Ready avviato.");

		// An absolute path, resolved from the scene tree root. Every other lookup here is relative
		// to this control.
		_networkService = GetNode<NetworkService>("/root/NetworkService");
		_statusLabel = GetNode<Label>("CenterContainer/StatusScroll/StatusLabel");
		_statusPanel = GetNode<PanelContainer>("CenterContainer");
		_remotePlayersPanel = GetNode<PanelContainer>("RemotePlayersPanel");
		_remotePlayersBox = GetNode<VBoxContainer>("RemotePlayersPanel/RemotePlayersMargin/RemotePlayersBox");
		_controlsGuide = GetNode<Label>("RemotePlayersPanel/RemotePlayersMargin/RemotePlayersBox/ControlsGuide");
		_localPlayerVisual = GetNode<Node3D>("WorldPreview/WorldViewport/WorldRoot/LocalPlayerVisual");

		_worldPreview = GetNode<SubViewportContainer>("WorldPreview");
		// A z-index of -1 draws the 3D preview beneath the HUD controls. The top-left preset pins
		// it to the corner instead of stretching it, and `FitWorldPreviewToPixels` is called right
		// after.
		_worldPreview.ZIndex = -1;
		_worldPreview.SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
		_worldViewport = GetNode<SubViewport>("WorldPreview/WorldViewport");
		FitWorldPreviewToPixels();
		_worldRoot = GetNode<Node3D>("WorldPreview/WorldViewport/WorldRoot");

		// The impacts node has to exist before the volley pool and alien beams, because both
		// constructors receive it.
		_laserImpacts = new LaserImpactEffects { Name = "LaserImpacts" };
		_worldRoot.AddChild(_laserImpacts);
		_laserVolleyPool = new LaserVolleyPool(_worldRoot, _laserImpacts);
		_alienLaserBeams = new AlienLaserBeams(_worldRoot, _laserImpacts);
		_wingPods = new WingPodVisuals { Name = "WingPods" };
		_worldRoot.AddChild(_wingPods);
		_repairEffects = new RepairBotEffects { Name = "RepairBotEffects" };
		_worldRoot.AddChild(_repairEffects);

		// These three effects are parented to the local ship node, so they move with it. The nodes
		// below go under the world root and stay in world coordinates.
		_localShipTrail = new LocalShipTrail { Name = "LocalShipTrail" };
		_localPlayerVisual.AddChild(_localShipTrail);
		_radiationWaves = new RadiationWaveEffect { Name = "RadiationWaves" };
		_localPlayerVisual.AddChild(_radiationWaves);
		_localHitEffect = new LocalShipHitEffect { Name = "LocalHitEffect" };
		_localPlayerVisual.AddChild(_localHitEffect);

		_sectorGateVisuals = new SectorGateVisuals();
		_worldRoot.AddChild(_sectorGateVisuals);
		_riftGateVisuals = new RiftGateVisuals { Name = "RiftGateVisuals" };
		_worldRoot.AddChild(_riftGateVisuals);
		_sectorStationVisuals = new SectorStationVisuals { Name = "SectorStationVisuals" };
		_worldRoot.AddChild(_sectorStationVisuals);
		_radiationZoneVisuals = new RadiationZoneVisuals { Name = "RadiationZoneVisuals" };
		_worldRoot.AddChild(_radiationZoneVisuals);
		_sectorParallaxBackground = new SectorParallaxBackground { Name = "SectorParallaxBackground" };
		_worldRoot.AddChild(_sectorParallaxBackground);
		_floatingCombatText = new FloatingCombatText { Name = "FloatingCombatText" };
		_worldRoot.AddChild(_floatingCombatText);
		_localStatusBars = new LocalShipStatusBars { Name = "LocalShipStatusBars" };
		_worldRoot.AddChild(_localStatusBars);
		_selectionRing = new SelectionRing { Name = "SelectionRing" };
		_worldRoot.AddChild(_selectionRing);
		// All three rings share one type. The `GroupTarget` and `Captain` flags are what tell the
		// group target ring and the captain ring apart from the plain selection ring.
		_groupTargetRing = new SelectionRing { Name = "GroupTargetRing", GroupTarget = true };
		_worldRoot.AddChild(_groupTargetRing);
		_captainRing = new SelectionRing { Name = "InvasionCaptainRing", Captain = true };
		_worldRoot.AddChild(_captainRing);

		// Goal rings are created straight under the world root, and their list is kept for later
		// use.
		_spaceballGoals = SpaceballVisuals.CreateGoalRings(_worldRoot);
		_spaceballFx = new SpaceballBallFx();
		_worldRoot.AddChild(_spaceballFx);

		_shipExplosions = new ShipExplosionEffect { Name = "ShipExplosions" };
		_worldRoot.AddChild(_shipExplosions);
		_alienExplosions = new AlienExplosionEffect { Name = "AlienExplosions" };
		_worldRoot.AddChild(_alienExplosions);
		// The ability effects and the loot tractor are given `AbilityAnchor` and
		// `CollectorPosition` from this screen, so they can place themselves relative to it.
		_abilityEffects = new AbilityEffects { Name = "AbilityEffects", Anchor = AbilityAnchor };
		_worldRoot.AddChild(_abilityEffects);
		_lootTractor = new LootTractorEffects { Name = "LootTractor", CollectorPosition = CollectorPosition };
		_worldRoot.AddChild(_lootTractor);
		_nameplates = new PlayerNameplates { Name = "PlayerNameplates" };
		_worldRoot.AddChild(_nameplates);
		_npcNameplates = new NpcNameplates { Name = "NpcNameplates" };
		_worldRoot.AddChild(_npcNameplates);
		_npcStatusBars = new NpcStatusBars { Name = "NpcStatusBars" };
		_worldRoot.AddChild(_npcStatusBars);
		_missileEffects = new MissileVisualEffects();
		_worldRoot.AddChild(_missileEffects);

		// The scene's local ship mesh is also kept as the remote player mesh. Both refer to the
		// same resource, so a change to that resource shows on both.
		_localPlayerMesh = GetNode<MeshInstance3D>("WorldPreview/WorldViewport/WorldRoot/LocalPlayerVisual/Mesh");
		WorldLighting.Apply(GetNode<DirectionalLight3D>("WorldPreview/WorldViewport/WorldRoot/PreviewLight"));
		_remotePlayerMesh = _localPlayerMesh.Mesh;
		_titanMesh = ModelCatalog.LoadMesh("Ships/Titan/Goliath.glb");
		_dartMesh = ModelCatalog.LoadMesh("Ships/Dart/Dart.glb");
		// Only the stealther mesh goes through `PrepareStealtherMesh` after loading; the other
		// ship meshes are used as loaded.
		_stealtherMesh = PrepareStealtherMesh(ModelCatalog.LoadMesh("Ships/Stealther/Stealther.glb"));
		_voyagerMesh = ModelCatalog.LoadMesh("Ships/Voyager/Voyager.glb");
		_wingFighterMesh = ModelCatalog.LoadMesh("Ships/WingFighter/WingFighter.glb");
		_localFacingMarker = GetNode<MeshInstance3D>("WorldPreview/WorldViewport/WorldRoot/LocalPlayerVisual/FacingMarker");
		_facingMarkerMesh = _localFacingMarker.Mesh;
		// `GetNodeOrNull` with `?.` tolerates a missing node. When the node is present, `Free`
		// deletes it at once rather than at the end of the frame.
		GetNodeOrNull("WorldPreview/WorldViewport/WorldRoot/OriginMarker")?.Free();

		_remotePlayerMaterial = new StandardMaterial3D { AlbedoColor = new Color(1f, 0.45f, 0.1f, 1f) };
		// A sphere's height is twice its radius, so 0.45 and 0.9 give a full sphere of diameter
		// 0.9.
		_npcMesh = new SphereMesh { Radius = 0.45f, Height = 0.9f };
		_npcPassiveMaterial = new StandardMaterial3D { AlbedoColor = new Color(0.75f, 0.25f, 0.95f, 1f) };
		_npcAggressiveMaterial = new StandardMaterial3D { AlbedoColor = new Color(1f, 0.18f, 0.2f, 1f) };
		_npcWreckMaterial = new StandardMaterial3D { AlbedoColor = new Color(0.35f, 0.4f, 0.45f, 1f) };
		_audio = GameAudio.Instance;

		// The pool is built with one shared drop mesh. The three materials below are unshaded and
		// have culling disabled, so both faces render at full color whatever the lighting.
		_dropMesh = CreateDropMesh();
		_dropVisualPool = new DropVisualPool(_worldRoot, _dropMesh);
		_ownedDropMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color(1f, 0.82f, 0.12f, 1f),
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
		};
		_reservedDropMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.65f, 0.38f, 0.72f, 1f),
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
		};
		_publicDropMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.1f, 0.9f, 0.85f, 1f),
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
		};

		// Each resource mesh falls back via `??` to a primitive when the catalog returns null. The
		// first fallback, with top radius 0 and 4 radial segments, is a four-sided pyramid. The
		// second is a 0.8 cube. The third, with height 0.3 and 6 segments, is a flat hexagonal
		// disc.
		_resourceAMesh = ModelCatalog.LoadMesh(ModelCatalog.Node("node_ferrite", "NodeFerrite"))
			?? new CylinderMesh { TopRadius = 0f, BottomRadius = 0.48f, Height = 1f, RadialSegments = 4 };
		_resourceBMesh = ModelCatalog.LoadMesh(ModelCatalog.Node("node_silicium", "NodeSilicium"))
			?? new BoxMesh { Size = new Vector3(0.8f, 0.8f, 0.8f) };
		_resourceCMesh = ModelCatalog.LoadMesh(ModelCatalog.Node("node_cobalt", "NodeCobalt"))
			?? new CylinderMesh { TopRadius = 0.48f, BottomRadius = 0.48f, Height = 0.3f, RadialSegments = 6 };
		_resourceAMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.25f, 0.6f, 1f, 1f),
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
		};
		_resourceBMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.3f, 0.95f, 0.4f, 1f),
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
		};
		_resourceCMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color(1f, 0.65f, 0.2f, 1f),
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
		};

		// The backdrop becomes a child of the camera, so it moves with the camera instead of
		// staying fixed in the world.
		_previewCamera = GetNode<Camera3D>("WorldPreview/WorldViewport/WorldRoot/PreviewCamera");
		PlanarWorldCamera.Configure(_previewCamera);
		_sectorBackdrop = new SectorBackdrop();
		_previewCamera.AddChild(_sectorBackdrop);

		// Starts hidden with z-index 100, so it covers the HUD when shown. Ignoring the mouse lets
		// clicks pass through it.
		_gateTransitionOverlay = new ColorRect
		{
			Color = new Color(0.02f, 0.04f, 0.09f, 0.9f),
			MouseFilter = MouseFilterEnum.Ignore,
			ZIndex = 100,
			Visible = false,
		};
		AddChild(_gateTransitionOverlay);
		// The full-rect preset is applied after the overlay joins the tree, so it stretches over
		// this control's whole area.
		_gateTransitionOverlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		// The panels are built in this sequence. The responsive layout and info panel visibility
		// run last, once every panel they may touch exists.
		CreateRefineryPanel();
		CreateDeathPanel();
		CreateChatPanel();
		CreateGroupPanel();
		CreateClanPanel();
		CreateSettingsPanel(SettingsFilePath);
		CreateInfoToolbar();
		CreateInventoryModal();
		CreateShopModal();
		CreateControlPanel();
		ApplyResponsiveHudLayout();
		UpdateInfoPanelVisibility();

		// These handlers are attached before the authentication check, so they stay attached even
		// when `_Ready` returns early below.
		var client = _networkService.Client;
		client.MissileSpawnReceived += OnMissileSpawn;
		client.MissileImpactReceived += OnMissileImpact;
		client.MissileDespawnReceived += OnMissileDespawn;
		client.WingPodLevelUpReceived += OnWingPodLevelUp;

		// Without authentication, no enter-world request is sent and no loading overlay is shown.
		// Only the status text changes.
		if (!client.IsAuthenticated)
		{
			_statusLabel.Text = "Sessione non autenticata.";
			GD.PrintErr("[WORLD] PostLoginScreen aperto senza autenticazione.");
			return;
		}

		// Cleared before both the in-world and loading paths, so neither starts from a world state
		// left over from earlier.
		_lastWorldState = null;
		// When the client already reports being in the world, the UI is refreshed from the current
		// state. No request or loading overlay is used in that case.
		if (client.IsInWorld)
		{
			RefreshWorldUi();
			RefreshRemotePlayersUi();
			return;
		}

		// The overlay finishes only when the client's sector is nonzero and the parallax
		// background shows that same sector. For example, while the sector is still 0 the check
		// fails. Once the sector becomes 3 and the background is also on 3, it passes and
		// `OnWorldLoaded` runs.
		_statusLabel.Text = "Ingresso nel mondo...";
		var loadingOverlay = new LoadingOverlay();
		AddChild(loadingOverlay);
		loadingOverlay.Start(0.4f, "Ingresso nel mondo...");
		loadingOverlay.TrackWorld(
			client,
			() => (byte)client.CurrentSectorId != 0 && _sectorParallaxBackground.Sector == client.CurrentSectorId,
			OnWorldLoaded);

		GD.Print("[WORLD] Tentativo invio EnterWorldRequest.");
		// The send result is logged either way. When it fails, the same message goes to both the
		// status label and the overlay, and nothing retries in this method.
		bool requested = client.SendEnterWorldRequest();
		GD.Print($"[WORLD] Risultato SendEnterWorldRequest={requested}");
		if (!requested)
		{
			_statusLabel.Text = "Impossibile richiedere l'ingresso nel mondo.";
			loadingOverlay.Fail("Impossibile richiedere l'ingresso nel mondo.");
		}
	}

	private void OnWorldLoaded()
	{
		// Guards against the overlay or a later reload calling back more than once. The voice cue
		// plays only the first time for each screen instance.
		if (_systemsReadySpoken)
		{
			return;
		}

		_systemsReadySpoken = true;
		_audio.Play("voice/systems_ready", 3f, 1f);
	}
}
