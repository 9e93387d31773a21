/*
 * Builds the rift-completion result message by flattening rewards into an ordered entry list and
 * summing the currency totals. Entries come in this order: base reward items and booster, then
 * first-time items and booster on a first clear, then rare hits. The zenith fields are filled only
 * when zenithPart is non-negative and the catalog has a zenith rift.
 */
using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

public readonly record struct RiftCompletionResultPacket(byte RiftNetworkId, bool FirstTime, ushort CompletedCount, byte ZenithRiftNetworkId, byte ZenithPart, long Solaris, long Experience, long Aetherium, long Honor, IReadOnlyList<RiftCompletionEntry> Entries)
{
	public PacketHeader Header { get; } = new(PacketType.RiftCompletionResult);

	public static RiftCompletionResultPacket Create(RiftDefinition rift, bool firstTime, ushort completedCount, IReadOnlyList<RiftRareDrop> rareHits, int zenithPart)
	{
		ArgumentNullException.ThrowIfNull(rift);
		ArgumentNullException.ThrowIfNull(rareHits);

		List<RiftCompletionEntry> entries = [];
		AppendReward(rift.Reward, RiftCompletionSource.Reward);
		if (firstTime)
			AppendReward(rift.FirstTimeReward, RiftCompletionSource.FirstTime);
		foreach (RiftRareDrop hit in rareHits)
			entries.Add(hit.IsBooster
				? new RiftCompletionEntry(RiftCompletionEntryKind.Booster, RiftCompletionSource.Rare, (byte)hit.Booster, hit.Minutes)
				: new RiftCompletionEntry(RiftCompletionEntryKind.Item, RiftCompletionSource.Rare, (ushort)hit.DefinitionId, hit.Quantity));
		RiftReward first = rift.FirstTimeReward;
		// A negative zenithPart means no zenith part, so the packet carries network id 0 and
		// RiftWire.NoPart.
		bool zenith = zenithPart >= 0 && RiftCatalog.Zenith is not null;
		return new RiftCompletionResultPacket(rift.NetworkId, firstTime, completedCount,
			zenith ? RiftCatalog.Zenith!.NetworkId : (byte)0,
			zenith ? (byte)zenithPart : RiftWire.NoPart,
			rift.Reward.Solaris + (firstTime ? first.Solaris : 0L), rift.Reward.Experience + (firstTime ? first.Experience : 0L),
			rift.Reward.Aetherium + (firstTime ? first.Aetherium : 0L), rift.Reward.Honor + (firstTime ? first.Honor : 0L), entries);

		// Appends to the captured entries list and adds a booster entry only when the reward names
		// a booster.
		void AppendReward(RiftReward reward, RiftCompletionSource source)
		{
			foreach (RiftRewardItem item in reward.Items)
				entries.Add(new RiftCompletionEntry(RiftCompletionEntryKind.Item, source, (ushort)item.DefinitionId, item.Quantity));
			if (reward.Booster != BoosterKind.None)
				entries.Add(new RiftCompletionEntry(RiftCompletionEntryKind.Booster, source, (byte)reward.Booster, reward.BoosterMinutes));
		}
	}
}
