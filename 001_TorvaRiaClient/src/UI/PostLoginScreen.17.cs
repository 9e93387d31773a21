using Godot;
using TorvaRia.Client.Gameplay;
using TorvaRia.Client.Networking;
using TorvaRia.Shared;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    /// <summary>
    /// The null! initializers only silence nullable warnings. Each such field still holds null
    /// until it is assigned, and touching a member before that throws.
    /// </summary>
    private NetworkService _networkService = null!;
    private Label _statusLabel = null!;
    private PanelContainer _statusPanel = null!;
    private PanelContainer _remotePlayersPanel = null!;
    private VBoxContainer _infoToolbar = null!;
    private PanelContainer _infoMenuPanel = null!;
    private ControlPanelView _controlPanel = null!;
    private InventoryManagementScreen _inventoryView = null!;
    private ShopScreen _shopView = null!;
    private InfoPanelView _info = null!;
    private MissionBoardView _missionBoard = null!;
    private string _trackedMission = "coin_crawler";
    /// <summary>
    /// Seen-version fields that start at uint.MaxValue differ from a counter that starts at zero,
    /// so the first comparison against such a counter reports a change.
    /// </summary>
    private uint _contractsSeenVersion = uint.MaxValue;
    private ulong _contractHudNextMsec;
    private StatisticsSectionView _statisticsSection = null!;
    private HonorSectionView _honorSection = null!;
    private uint _honorEventSeenVersion = uint.MaxValue;
    private uint _honorSeenVersion = uint.MaxValue;
    private Button _menuButton = null!;
    private VBoxContainer _hudTopBar = null!;
    private HBoxContainer _topSystemBar = null!;
    private Label _telemetryLabel = null!;
    private ulong _telemetryNextMsec;
    private Button _questToggle = null!;
    private QuestTrackerView _questTracker = null!;
    private bool _trackerShowsContracts;
    private PanelContainer _actionDock = null!;
    private uint _missionStatesSeenVersion = uint.MaxValue;
    private ulong _missionStatesSinceMsec;
    private Label _boosterHud = null!;
    private bool _boosterHudActive;
    private uint _boosterHudVersion = uint.MaxValue;
    private ulong _boosterHudNextMsec;
    private Button _fireButton = null!;
    private AmmoBarView _ammoBar = null!;
    private TacticalDeckView _tacticalDeck = null!;
    private MobileActionPad _mobilePad = null!;
    private MobileVitalsView _mobileVitals = null!;
    private int _padVeilCharges;
    private PanelContainer _settingsPanel = null!;
    private bool _automaticMissileLaunchEnabled = true;
    private MissileType _selectedSingleMissile = MissileType.Standard;
    private bool _autoWeaveEnabled;
    private bool _autoRefineEnabled;
    private HotbarSlot? _veilButton;
    private string _moduleSlotsKey = "";
    private Button _contextButton = null!;
    private uint _seenCpuResultVersion;
    private uint _seenMissileResultVersion;
    private uint _seenLaserAmmunitionStateVersion = uint.MaxValue;
    private ulong _nextAutomaticMissileAttemptAtMilliseconds;
    private PanelContainer _actionFeedbackPanel = null!;
    private Label _actionFeedbackLabel = null!;
    private ulong _actionFeedbackUntilMilliseconds;
    private KillRewardFeedView _killRewardFeed = null!;
    private uint _displayedDropPickupRequestId;
    private uint _displayedResourceCollectRequestId;
    private PanelContainer _activeInfoPanel = null!;
    private VBoxContainer _remotePlayersBox = null!;
    private Label _controlsGuide = null!;
    private Node3D _localPlayerVisual = null!;
    private LocalShipTrail? _localShipTrail;
    private SmoothnessOverlay? _smoothness;
    private RadiationWaveEffect? _radiationWaves;
    private LocalShipHitEffect? _localHitEffect;
    private MeshInstance3D? _localPlayerMesh;
    private MeshInstance3D _localFacingMarker = null!;
    private Node3D _worldRoot = null!;
    private SectorGateVisuals? _sectorGateVisuals;
    private RiftGateVisuals? _riftGateVisuals;
    private RiftNexusView? _riftNexus;
    private FloatingCombatText? _floatingCombatText;
    private LocalShipStatusBars? _localStatusBars;
    private SelectionRing? _selectionRing;
    private SelectionRing? _groupTargetRing;
    private SelectionRing? _captainRing;
    private SpaceballBallFx? _spaceballFx;
    private ShipExplosionEffect? _shipExplosions;
    private AbilityEffects? _abilityEffects;
    private AbilityTimerView? _abilityTimer;
    private float _abilityTimerTop = 152f;
    private SectorId _portalFxSector = new(0);
    private ulong _portalFxQuietUntil;
    private AlienExplosionEffect? _alienExplosions;
    private LootTractorEffects? _lootTractor;
    private PlayerNameplates? _nameplates;
    private NpcNameplates? _npcNameplates;
    private NpcStatusBars? _npcStatusBars;
    private bool _localLifecycleWasActive = true;
    private PanelContainer _deathPanel = null!;
    private Button _respawnButton = null!;
    private Label _deathStatusLabel = null!;
    private Button _autoWeaveButton = null!;
    private Button _nearestNpcButton = null!;
    private Button _nearestPlayerButton = null!;
    private Button _configButton = null!;
    private MenuButton _arrayButton = null!;
    private string _shipAbilitiesShipId = "";
    private uint _seenAbilityFxVersion;
    private RadiationZoneVisuals? _radiationZoneVisuals;
    private Mesh _remotePlayerMesh = null!;
    private Mesh _titanMesh = null!;
    private Mesh _dartMesh = null!;
    private Mesh _stealtherMesh = null!;
    private Mesh _voyagerMesh = null!;
    private Mesh _wingFighterMesh = null!;
    private uint _seenOwnedInventoryVersion;
    private Mesh _facingMarkerMesh = null!;
    private StandardMaterial3D _remotePlayerMaterial = null!;
    private LaserImpactEffects? _laserImpacts;
    private WingPodVisuals? _wingPods;
    private RepairBotEffects? _repairEffects;
    private bool _localVeiled;
    private Mesh _localVeiledMesh = null!;
    private Mesh _npcMesh = null!;
    private StandardMaterial3D _npcPassiveMaterial = null!;
    private StandardMaterial3D _npcAggressiveMaterial = null!;
    private StandardMaterial3D _npcWreckMaterial = null!;
    private GameAudio? _audio;
    private bool _audioWasInRadiation;
    private bool _audioWasNearStation;
    private bool _audioShieldWasUp;
    private ulong _lastCombatMilliseconds;
    private uint _audioTargetId;
    private MissileVisualEffects? _missileEffects;
    private Mesh _dropMesh = null!;
    private StandardMaterial3D _ownedDropMaterial = null!;
    private StandardMaterial3D _reservedDropMaterial = null!;
    private StandardMaterial3D _publicDropMaterial = null!;
    private Mesh _resourceAMesh = null!;
    private Mesh _resourceBMesh = null!;
    private Mesh _resourceCMesh = null!;
    private StandardMaterial3D _resourceAMaterial = null!;
    private StandardMaterial3D _resourceBMaterial = null!;
    private StandardMaterial3D _resourceCMaterial = null!;
    private Camera3D _previewCamera = null!;
    private SectorBackdrop? _sectorBackdrop;
    private SectorParallaxBackground? _sectorParallaxBackground;
    private SectorStationVisuals? _sectorStationVisuals;
    private SubViewportContainer _worldPreview = null!;
    private SubViewport _worldViewport = null!;
    private bool _hasPreviewCameraFocus;
    private uint _selectedCombatTargetId;
    private uint _requestedFireTargetId;
    private uint _selectedNpcTargetId;
    private uint _requestedNpcFireTargetId;
    private SectorId _navigationSector;
    private Vector2 _lastResponsiveLayoutSize;
    private Vector2 _lastResponsiveActionMinimumSize;
    private double _destinationSendAccumulator;
    private bool _isFollowingCursor;
    private Vector2 _recentMoveFacingTarget;
    private ulong _recentMoveFacingUntilMilliseconds;
    /// <summary>
    /// -1 means no finger is tracked. Godot touch indices start at zero, so -1 never matches a real
    /// touch.
    /// </summary>
    private int _moveTouchIndex = -1;
    private int _fireTouchIndex = -1;
    private Vector2 _moveTouchStart;
    private Vector2 _moveTouchPosition;
    private Vector2 _fireTouchStart;
    private Vector2 _fireTouchPosition;
    private bool _touchControlsVisible;
    private bool _moveTouchEngaged;
    private bool _fireTouchEngaged;
    private double _touchMovementAccumulator;
    private uint _touchAimNpcTargetId;
    private uint _touchAimPlayerTargetId;
    private ColorRect _gateTransitionOverlay = null!;
    private uint _seenGateTravelVersion;
    private bool _systemsReadySpoken;
    private uint _seenRespawnVersion;
    private bool _localWasDestroyed;
    private double _gateTransitionRemaining;
    private GateId _chargingGateId;
    private uint _chargingPlayerId;
    private bool _gateRequestAwaiting;
    private double _gateRequestWaitSeconds;
    private bool _gateTransitionIsJump;
    private PanelContainer _refineryPanel = null!;
    private RefinementPiecesView _refinementPieces = null!;
    private RefineryTreeView _refineryTree = null!;
    private PanelContainer _chatPanel = null!;
    private OptionButton _chatChannelPicker = null!;
    private RichTextLabel _chatMessages = null!;
    private LineEdit _chatInput = null!;
    private Button _chatSendButton = null!;
    private Label _chatFeedback = null!;
    private bool _chatHistoryRequestedInWorld;
    private uint _displayedChatVersion;
    private ChatChannel _displayedChatChannel;
    private byte _displayedChatScope;
    private uint _displayedGroupChatVersion = uint.MaxValue;
    /// <summary>
    /// Id sentinels set to their type's maximum make the first group or clan id compared, zero
    /// included, count as different.
    /// </summary>
    private uint _displayedGroupChatId = uint.MaxValue;
    private uint _displayedClanChatVersion = uint.MaxValue;
    private long _displayedClanChatId = long.MaxValue;
    private GroupPanelView _groupPanel = null!;
    private PanelContainer _clanPanel = null!;
    private Button _clanToggle = null!;
    private Label _clanOwnLabel = null!;
    private RichTextLabel _clanMembers = null!;
    private RichTextLabel _clanPending = null!;
    private Label _clanViewed = null!;
    private Label _clanFeedback = null!;
    private LineEdit _clanSearchTag = null!;
    private uint _displayedClanVersion = uint.MaxValue;
    private LineEdit _clanNameInput = null!;
    private LineEdit _clanTagInput = null!;
    private LineEdit _clanTargetUsername = null!;
    private OptionButton _clanProposalPicker = null!;
    private OptionButton _clanMemberPicker = null!;
    private ClanPath _clanPath;
    private VBoxContainer _clanChoice = null!;
    private VBoxContainer _clanJoin = null!;
    private VBoxContainer _clanCreate = null!;
    private VBoxContainer _clanPendingBox = null!;
    private VBoxContainer _clanManage = null!;
    private Button _actionsIcon = null!;
    private Button _minimapCollapse = null!;
    private Button _minimapIcon = null!;
    private Button _minimapSize = null!;
    private int _minimapSizeIndex = 1;
    private MinimapExpandedView _minimapExpanded = null!;
    private uint _riftCompletionShown;
    private ulong _touchAimNextSwitchMilliseconds;
    private ulong _touchAimShownMilliseconds;
    private string _arrayChoicesKey = "";
    private float _minimapBottomInset;

    [Export]
    public string SettingsFilePath { get; set; } = "user://privat/first-login.settings.json";

    /// <summary>
    /// These exported switches default to off (false, and a zero sector id) unless a scene or the
    /// inspector sets them.
    /// </summary>
    [Export]
    public SectorId MinimapSectorForProbes { get; set; }

    [Export]
    public bool HudVisibleWithoutWorldForProbes { get; set; }

    [Export]
    public bool TouchAimConeVisibleForProbes { get; set; }
}
