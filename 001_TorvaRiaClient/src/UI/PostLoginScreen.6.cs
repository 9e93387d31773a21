using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Godot;
using System.Text.Json;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Combat;
using TorvaRia.Shared.Command;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Gameplay;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Security;
using TorvaRia.Shared.Ships;
using TorvaRia.Shared.Economy;
using TorvaRia.Shared.Configuration;
using TorvaRia.Shared.Network;
using TorvaRia.Shared.Progression;
using Environment = System.Environment;
using TorvaRia.Shared.Networking;
using ProtocolVersion = TorvaRia.Shared.ProtocolVersion;

namespace TorvaRia.Client.UI;

[GlobalClass]
public partial class PostLoginScreen : Control
{
private NetworkService _networkService = null!;
    private VBoxContainer _hudTopBar = null!;
    private const int HudFontSize = 14, HudNarrowFontSize = 11;
    private TacticalDeckView _tacticalDeck = null!;
    private MobileVitalsView? _mobileVitals;
    /// <summary>
    /// Version of the last result handled for each source; compared on every refresh.
    /// </summary>
    private uint _seenCpuResultVersion;
    private uint _seenMissileResultVersion;
    private uint _seenLaserAmmunitionStateVersion;
    private PanelContainer _actionFeedbackPanel = null!;
    /// <summary>
    /// Deadline in Time.GetTicksMsec milliseconds; the panel hides once it is reached.
    /// </summary>
    private ulong _actionFeedbackUntilMilliseconds;
    private KillRewardFeedView _killRewardFeed = null!;
    private GateTravelResultPacket? _displayedGateResult;
    /// <summary>
    /// Request id of the last pickup shown; reset to 0 outside the world.
    /// </summary>
    private uint _displayedDropPickupRequestId;
    private uint _displayedResourceCollectRequestId;
    private AbilityTimerView _abilityTimer = null!;
    /// <summary>
    /// Zero or less means not set, and the kill feed then starts at the alert line.
    /// </summary>
    private float _abilityTimerTop;
    private uint _seenAbilityFxVersion;
    private GameAudio _audio = null!;
    private uint _requestedFireTargetId;
    private uint _requestedNpcFireTargetId;
    private PanelContainer _clanPanel = null!;
    private Label _clanFeedback = null!;
    private LineEdit _clanNameInput = null!;
    private LineEdit _clanTagInput = null!;
    private LineEdit _clanTargetUsername = null!;
    private OptionButton _clanProposalPicker = null!;
    private OptionButton _clanMemberPicker = null!;
    private MobileDisplay.Insets _safeInsets;
    /// <summary>
    /// Upper bound in pixels on the kill feed width.
    /// </summary>
    internal const float ActionFeedbackWidth = 460f;
    internal const float ResourceModelScale = 0.85f;
    private uint _displayedClanVersion;
    /// <summary>
    /// Member picker indices point into this list.
    /// </summary>
    private readonly List<ClanMemberStatePacket> _clanSelectableMembers = new();
    private readonly Dictionary<ClanAction, Button> _clanActionButtons = new();
}
