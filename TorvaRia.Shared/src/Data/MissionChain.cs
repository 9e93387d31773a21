using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>
/// A server-side definition of a mission step.
/// </summary>
public sealed record MissionStep(
	MissionObjective Objective,
	ushort Count,
	string Title,
	string Text,
	MissionReward Reward)
{
	/// <summary>Species NPCs the step applies to. Empty means any species.</summary>
	public IReadOnlyList<ushort> Species { get; init; } = Array.Empty<ushort>();

	/// <summary>Sectors the step applies to.</summary>
	public IReadOnlyList<string> Sectors { get; init; } = Array.Empty<string>();

	/// <summary>Talk offers that count into the step. Empty means no dialogue counts.</summary>
	public IReadOnlyList<ushort> Offers { get; init; } = Array.Empty<ushort>();

	/// <summary>
	/// The catalogue item linked to the step.
	/// </summary>
	public int ItemDefinitionId { get; init; }

	/// <summary>
	/// The resource a <see cref="MissionObjective.Mining"/> step tracks. Null for
	/// any other objective.
	/// </summary>
	public ResourceType? Ore { get; init; }

	/// <summary>
	/// Minimum player level.
	/// </summary>
	public int Level { get; init; }

	/// <summary>
	/// Server events the step applies to. Empty means no event counts.
	/// </summary>
	public IReadOnlyList<string> Events { get; init; } = Array.Empty<string>();

	/// <summary>
	/// Space rifts the step applies to. Empty means any rift.
	/// </summary>
	public IReadOnlyList<string> Rifts { get; init; } = Array.Empty<string>();

	/// <summary>A read-only step — the client walks there and refreshes the progress.</summary>
	public bool IsState => MissionChainCatalog.IsStateObjective(Objective);

	/// <summary>A state step is analysed at the moment the player takes it.</summary>
	public bool CheckedAtStart => MissionChainCatalog.IsCheckedAtStart(Objective);

	/// <summary>True when an NPC of this network id counts toward the step.</summary>
	public bool AcceptsSpecies(ushort networkId)
	{
		// An empty list is a wildcard, so a step cannot be limited to no species at all.
		if (Species.Count == 0)
			return true;
		// A linear scan; duplicate ids in the list are harmless and just match earlier.
		foreach (var s in Species)
			if (s == networkId)
				return true;
		return false;
	}

	/// <summary>True when this sector counts toward the step.</summary>
	public bool AcceptsSector(FactionId faction, SectorId sector) =>
		MissionTargets.MatchesAny(Sectors, faction, sector);

	/// <summary>True when a dialogue of this offer counts toward the step.</summary>
	public bool AcceptsOffer(ushort offerId)
	{
		// Unlike species and rifts, an empty offer list matches nothing, so a step with no offers
		// never counts any dialogue.
		foreach (var o in Offers)
			if (o == offerId)
				return true;
		return false;
	}

	/// <summary>True when this server event counts toward the step.</summary>
	public bool AcceptsEvent(string eventId)
	{
		// Same as offers: an empty event list never matches, so only events listed explicitly
		// count.
		foreach (var e in Events)
			if (e == eventId)
				return true;
		return false;
	}

	/// <summary>True when this space rift counts toward the step.</summary>
	public bool AcceptsRift(string riftId)
	{
		// An empty list accepts every rift, even a null id, before any comparison runs.
		if (Rifts.Count == 0)
			return true;
		// String == here is ordinal and case-sensitive, so "RiftA" does not match "rifta".
		foreach (var r in Rifts)
			if (r == riftId)
				return true;
		return false;
	}
}

/// <summary>
/// One mission's server-side definition.
/// </summary>
public sealed record MissionChain(byte Id, string Name, IReadOnlyList<MissionStep> Steps)
{
	/// <summary>
	/// The number of steps in this chain.
	/// </summary>
	public byte CompletedStep => (byte)Steps.Count;

	/// <summary>The active-mission entitlement this chain draws against.</summary>
	public MissionTrack Track { get; init; } = MissionTrack.Main;

	/// <summary>
	/// The minimum player level for this mission.
	/// </summary>
	public int MinimumLevel { get; init; } = 1;

	/// <summary>
	/// The prerequisite mission. 0 = none.
	/// </summary>
	public byte Requires { get; init; }
}
