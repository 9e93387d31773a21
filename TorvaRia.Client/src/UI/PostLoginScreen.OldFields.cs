/*
 * Holds the instance state of the post-login screen, a Godot Control: handles to HUD, panel, chat,
 * clan, minimap and 3D world nodes, meshes and materials, plus touch-input tracking, timestamps
 * and counters. Because PostLoginScreen is partial, each field is shared by every declaration of
 * the class. Apart from the read-only properties ending in ForProbes, nothing in this declaration
 * reads the fields. Most fields have no initializer and start as null, false or 0. A few get
 * explicit starting values: -1, empty arrays, or a minimap index.
 */
using Godot;
using System;
using TorvaRia.Shared;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    /// <summary>
    /// The global:: prefix makes the type resolve from the root namespace rather than relative to
    /// TorvaRia.Client.UI.
    /// </summary>
    private global::TorvaRia.Client.Network.NetworkService _networkService;
    private Label _statusLabel;
    private PanelContainer _statusPanel;
    private VBoxContainer _remotePlayersPanel;
    private HBoxContainer _infoToolbar;
    private Control _infoMenuPanel;
    private Control _controlPanel;
    private Control _inventoryView;
    private Control _shopView;
    private Control _info;
    private Control _missionBoard;
    private string _trackedMission = "";
    private long _contractsSeenVersion;
    private long _contractHudNextMsec;
    private Control _statisticsSection;
    private Control _honorSection;
    private long _honorEventSeenVersion;
    private long _honorSeenVersion;
    private Button _menuButton;
    private Control _hudTopBar;
    private VBoxContainer _topSystemBar;
    private Label _telemetryLabel;
    private long _telemetryNextMsec;
    private Button _questToggle;
    private PanelContainer _questTracker;
    private bool _trackerShowsContracts = true;
    private Font _hudFontTheme;
    private VBoxContainer _actionDock;
    private long _missionStatesSeenVersion;
    private long _missionStatesSinceMsec;
    private PanelContainer _boosterHud;
    private bool _boosterHudActive;
    private long _boosterHudVersion;
    private long _boosterHudNextMsec;
    private Button _fireButton;
    private ProgressBar _ammoBar;
    private Container _tacticalDeck;
    private Control _mobilePad;
    private VBoxContainer _mobileVitals;
    private long _padVeilCharges;
    private Control _settingsPanel;
    private bool _automaticMissileLaunchEnabled;
    private long _selectedSingleMissile;
    private bool _autoWeaveEnabled;
    private bool _autoRefineEnabled;
    private Button _veilButton;
    /// <summary>
    /// Array.Empty gives a shared zero-length array, so the field starts non-null with Length 0.
    /// </summary>
    private string[] _moduleSlots = Array.Empty<string>();
    /// <summary>
    /// A Godot variant array, which can hold engine objects such as buttons; it starts empty rather
    /// than null.
    /// </summary>
    private Godot.Collections.Array _moduleButtons = new();
    private string _moduleSlotsKey = "";
    private Button _contextButton;
    private long _seenCpuResultVersion;
    private long _seenMissileResultVersion;
    private long _seenLaserAmmunitionStateVersion;
    private long _nextAutomaticMissileAttemptAtMilliseconds;
    public string SettingsFilePath { get; set; } = "user://Settings/player-preferences.json";
    private PanelContainer _actionFeedbackPanel;
    private Label _actionFeedbackLabel;
    private long _actionFeedbackUntilMilliseconds;
    private VBoxContainer _killRewardFeed;
    private long _displayedDropPickupRequestId;
    private long _displayedResourceCollectRequestId;
    private Control _activeInfoPanel;
    private GridContainer _remotePlayersBox;
    private Control _controlsGuide;
    private Node3D _localPlayerVisual;
    private Node3D _localShipTrail;
    private Node3D _smoothness;
    private Node3D _radiationWaves;
    private TorvaRia.Client.Combat.HitEffect _localHitEffect;
    private MeshInstance3D _localPlayerMesh;
    private MeshInstance3D _localFacingMarker;
    private Node3D _worldRoot;
    private Node3D _sectorGateVisuals;
    private Node3D _riftGateVisuals;
    private Node3D _riftNexus;
    private Properties.UI.FloatingCombatText _floatingCombatText;
    private Properties.UI.SpaceBallStatusBars _localStatusBars;
    private Node3D _selectionRing;
    private Node3D _groupTargetRing;
    private Node3D _captainRing;
    private TorvaRia.Client.Combat.SpaceBallFxRenderer _spaceballFx;
    private TorvaRia.Client.Combat.ShipExplosionRenderer _shipExplosions;
    private TorvaRia.Client.Combat.AbilityEffectRenderer _abilityEffects;
    private Properties.UI.RadialTimer _abilityTimer;
    private float _abilityTimerTop;
    private long _portalFxSector = -1;
    private long _portalFxQuietUntil = -1;
    private TorvaRia.Client.Combat.AlienExplosionService _alienExplosions;
    private TorvaRia.Client.Combat.LootTractorEffectRenderer _lootTractor;
    private TorvaRia.Client.Audio.CombatAudio _nameplates;
    private TorvaRia.Client.Combat.NpcNameplateRenderer _npcNameplates;
    private TorvaRia.Client.Combat.NpcStatusBarRenderer _npcStatusBars;
    private bool _localLifecycleWasActive;
    private Control _deathPanel;
    private Button _respawnButton;
    private Label _deathStatusLabel;
    private Button _autoWeaveButton;
    private Button _nearestNpcButton;
    private Button _nearestPlayerButton;
    private Button _configButton;
    private Button _arrayButton;
    /// <summary>
    /// Like _moduleButtons, this Godot array starts empty, and the matching _shipAbilityIds starts
    /// as an empty string array.
    /// </summary>
    private Godot.Collections.Array _shipAbilityButtons = new();
    private string[] _shipAbilityIds = Array.Empty<string>();
    private string _shipAbilitiesShipId = "";
    private long _seenAbilityFxVersion;
    private Node3D _radiationZoneVisuals;
    private MeshInstance3D _remotePlayerMesh;
    private MeshInstance3D _titanMesh;
    private MeshInstance3D _dartMesh;
    private MeshInstance3D _stealtherMesh;
    private MeshInstance3D _voyagerMesh;
    private MeshInstance3D _wingFighterMesh;
    private long _seenOwnedInventoryVersion;
    private MeshInstance3D _facingMarkerMesh;
    private StandardMaterial3D _remotePlayerMaterial;
    private Node3D _laserImpacts;
    private Node3D _wingPods;
    private TorvaRia.Client.Combat.RepairEffectRenderer _repairEffects;
    private bool _localVeiled;
    private MeshInstance3D _localVeiledMesh;
    private MeshInstance3D _npcMesh;
    private StandardMaterial3D _npcPassiveMaterial;
    private StandardMaterial3D _npcAggressiveMaterial;
    private StandardMaterial3D _npcWreckMaterial;
    private TorvaRia.Client.Audio.CombatAudio _audio;
    private bool _audioWasInRadiation;
    private bool _audioWasNearStation;
    private bool _audioShieldWasUp;
    private long _lastCombatMilliseconds = -1000000;
    private long _audioTargetId;
    private TorvaRia.Client.Combat.MissileEffectRenderer _missileEffects;
    private MeshInstance3D _dropMesh;
    private StandardMaterial3D _ownedDropMaterial;
    private StandardMaterial3D _reservedDropMaterial;
    private StandardMaterial3D _publicDropMaterial;
    private MeshInstance3D _resourceAMesh;
    private MeshInstance3D _resourceBMesh;
    private MeshInstance3D _resourceCMesh;
    private StandardMaterial3D _resourceAMaterial;
    private StandardMaterial3D _resourceBMaterial;
    private StandardMaterial3D _resourceCMaterial;
    private Camera3D _previewCamera;
    private Node3D _sectorBackdrop;
    private Parallax2D _sectorParallaxBackground;
    private Node3D _sectorStationVisuals;
    private TorvaRia.Client.World.SpacePreview3D _worldPreview;
    private SubViewport _worldViewport;
    private bool _hasPreviewCameraFocus;
    private long _selectedCombatTargetId;
    private long _requestedFireTargetId;
    private long _selectedNpcTargetId;
    private long _requestedNpcFireTargetId;
    private long _navigationSector;
    /// <summary>
    /// Godot control sizes are never negative, so (-1, -1) cannot equal any measured size.
    /// </summary>
    private Vector2 _lastResponsiveLayoutSize = new(-1.0f, -1.0f);
    private Vector2 _lastResponsiveActionMinimumSize = new(-1.0f, -1.0f);
    /// <summary>
    /// A field initializer cannot use instance members, so SendInterval must be a const or static
    /// member of this class.
    /// </summary>
    private float _destinationSendAccumulator = SendInterval;
    private bool _isFollowingCursor;
    private Vector2 _recentMoveFacingTarget;
    private long _recentMoveFacingUntilMilliseconds;
    /// <summary>
    /// Godot touch indices start at 0, so -1 matches no finger.
    /// </summary>
    private int _moveTouchIndex = -1;
    private int _fireTouchIndex = -1;
    /// <summary>
    /// -Vector2.One is (-1, -1), a starting value shared by the four touch position fields.
    /// </summary>
    private Vector2 _moveTouchStart = -Vector2.One;
    private Vector2 _moveTouchPosition = -Vector2.One;
    private Vector2 _fireTouchStart = -Vector2.One;
    private Vector2 _fireTouchPosition = -Vector2.One;
    private bool _touchControlsVisible;
    private bool _moveTouchEngaged;
    private bool _fireTouchEngaged;
    /// <summary>
    /// Starts at the same SendInterval value as _destinationSendAccumulator, not at zero.
    /// </summary>
    private float _touchMovementAccumulator = SendInterval;
    private long _touchAimNpcTargetId;
    private long _touchAimPlayerTargetId;
    private Control _gateTransitionOverlay;
    private long _seenGateTravelVersion;
    private bool _systemsReadySpoken;
    private long _seenRespawnVersion;
    private bool _localWasDestroyed;
    private float _gateTransitionRemaining;
    private long _chargingGateId;
    private long _chargingPlayerId;
    private bool _gateRequestAwaiting;
    private float _gateRequestWaitSeconds;
    private bool _gateTransitionIsJump;
    private Control _refineryPanel;
    private Control _refinementPieces;
    private Tree _refineryTree;
    private PanelContainer _chatPanel;
    private OptionButton _chatChannelPicker;
    private RichTextLabel _chatMessages;
    private LineEdit _chatInput;
    private Button _chatSendButton;
    private Label _chatFeedback;
    private bool _chatHistoryRequestedInWorld;
    /// <summary>
    /// The displayed chat, group and clan counters start at -1. The seen-version counters above
    /// have no initializer and start at 0.
    /// </summary>
    private long _displayedChatVersion = -1;
    private long _displayedChatChannel = -1;
    private long _displayedChatScope = -1;
    private long _displayedGroupChatVersion = -1;
    private long _displayedGroupChatId = -1;
    private long _displayedClanChatVersion = -1;
    private long _displayedClanChatId = -1;
    private Control _groupPanel;
    private Control _clanPanel;
    private Button _clanToggle;
    private Label _clanOwnLabel;
    private Tree _clanMembers;
    private Tree _clanPending;
    private Tree _clanViewed;
    private Label _clanFeedback;
    private LineEdit _clanSearchTag;
    private long _displayedClanVersion = -1;
    private LineEdit _clanNameInput;
    private LineEdit _clanTagInput;
    private LineEdit _clanTargetUsername;
    private OptionButton _clanProposalPicker;
    private OptionButton _clanMemberPicker;
    private long _clanPath;
    private Control _clanChoice;
    private Control _clanJoin;
    private Control _clanCreate;
    private Control _clanPendingBox;
    private Control _clanManage;
    /// <summary>
    /// Each ForProbes member is a read-only getter over private state, with no setter.
    /// </summary>
    public bool TouchControlsVisibleForProbes => _touchControlsVisible;
    /// <summary>
    /// Returns 0 while the size control is unassigned. Otherwise it truncates the minimum width
    /// toward zero, so a CustomMinimumSize.X of 180.7 reports 180.
    /// </summary>
    public int MinimapSizeForProbes => _minimapSize == null ? 0 : (int)_minimapSize.CustomMinimumSize.X;
    /// <summary>
    /// GetGlobalRect gives the rectangle in global canvas coordinates. A missing view reports new
    /// Rect2(), with zero position and size.
    /// </summary>
    public Rect2 MinimapRectForProbes => _minimapView == null ? new Rect2() : _minimapView.GetGlobalRect();
    public Rect2 MinimapHeaderRectForProbes => _minimapHeader == null ? new Rect2() : _minimapHeader.GetGlobalRect();
    public Control MinimapExpandedForProbes => _minimapExpanded;
    /// <summary>
    /// Reports the screen's _navigationSector value, the same field the minimap shares with
    /// navigation.
    /// </summary>
    public long MinimapSectorForProbes => _navigationSector;
    private Button _actionsIcon;
    private Button _minimapCollapse;
    private Control _minimapIcon;
    private Control _minimapSize;
    /// <summary>
    /// The initializer can only read MinimapSizeCycle if it is static or const. The index starts at
    /// its last entry: with three sizes it starts at 2. An empty cycle would give -1.
    /// </summary>
    private long _minimapSizeIndex = MinimapSizeCycle.Length - 1;
    private Control _minimapExpanded;
    /// <summary>
    /// True only when the top bar exists and is visible while the world layer exists and is hidden.
    /// A null on either side gives false.
    /// </summary>
    public bool HudVisibleWithoutWorldForProbes => _hudTopBar != null && _hudTopBar.Visible && _worldLayer != null && !_worldLayer.Visible;
    private long _riftCompletionShown = -1;
    public VBoxContainer KillRewardFeedForProbes => _killRewardFeed;
    /// <summary>
    /// A radar that exists but is hidden reports the same empty Rect2 as a missing one.
    /// </summary>
    public Rect2 MobileRadarRectForProbes => _mobileRadar != null && _mobileRadar.Visible ? _mobileRadar.GetGlobalRect() : new Rect2();
    private long _touchAimNextSwitchMilliseconds;
    /// <summary>
    /// Measured on the TorvaRia.Shared.World.TimeProvider.UtcMilliseconds clock, as the aim-cone
    /// probe below reads it.
    /// </summary>
    private long _touchAimShownMilliseconds;
    /// <summary>
    /// Besides requiring the cone to exist, be visible and have positive alpha, this reuses the
    /// cone's alpha as a time limit in seconds. Elapsed milliseconds times 0.001 must stay below
    /// it. With alpha 0.6, a cone shown 400 ms ago gives 0.4 &lt; 0.6 and reports true. At 700 ms,
    /// 0.7 is not below 0.6, so it reports false.
    /// </summary>
    public bool TouchAimConeVisibleForProbes => _touchAimCone != null && _touchAimCone.Visible && _touchAimCone.Color.A > 0.0f && (TorvaRia.Shared.World.TimeProvider.UtcMilliseconds - _touchAimShownMilliseconds) * 0.001 < _touchAimCone.Color.A;
    public Control MobilePadForProbes => _mobilePad;
    public Control MobileVitalsForProbes => _mobileVitals;
    /// <summary>
    /// Returns the field's own array reference, so a caller sees the instance the screen holds, not
    /// a copy.
    /// </summary>
    public string[] ModuleSlotsForProbes => _moduleSlots;
    /// <summary>
    /// Unlike _moduleSlotsKey, which starts as an empty string, this key has no initializer and
    /// starts as null.
    /// </summary>
    private string _arrayChoicesKey;
    private float _minimapBottomInset = 50.0f;
}
