/*
 * Two request/result pairs, one for upgrading an existing module and one for synthesis from a
 * recipe, each keyed by a Guid RequestId. Requests carry only the module id or the recipe. Results
 * echo that input along with an accepted flag and an ItemCraftRejectReason, and add either an
 * UpgradeLevel or a ModuleId. Each constructor writes its own packet type into the header.
 */
using System;

namespace TorvaRia.Shared.Packets
{
    public readonly struct ItemUpgradeRequestPacket
    {
        public PacketHeader Header { get; }
        public Guid RequestId { get; }
        public long ModuleId { get; }

        public ItemUpgradeRequestPacket(Guid requestId, long moduleId)
        {
            Header = new PacketHeader(PacketType.ItemUpgradeRequest);
            RequestId = requestId;
            ModuleId = moduleId;
        }
    }

    /// <summary>
    /// Echoes ModuleId so the result names its module on its own. UpgradeLevel is a byte, so levels
    /// above 255 cannot be represented.
    /// </summary>
    public readonly struct ItemUpgradeResultPacket
    {
        public PacketHeader Header { get; }
        public Guid RequestId { get; }
        public long ModuleId { get; }
        public bool Accepted { get; }
        public ItemCraftRejectReason RejectReason { get; }
        public byte UpgradeLevel { get; }

        public ItemUpgradeResultPacket(
            Guid requestId,
            long moduleId,
            bool accepted,
            ItemCraftRejectReason rejectReason,
            byte upgradeLevel)
        {
            Header = new PacketHeader(PacketType.ItemUpgradeResult);
            RequestId = requestId;
            ModuleId = moduleId;
            Accepted = accepted;
            RejectReason = rejectReason;
            UpgradeLevel = upgradeLevel;
        }
    }

    /// <summary>
    /// Carries only the recipe; unlike the upgrade request, no module id is sent.
    /// </summary>
    public readonly struct ItemSynthesisRequestPacket
    {
        public PacketHeader Header { get; }
        public Guid RequestId { get; }
        public ItemSynthesisRecipe Recipe { get; }

        public ItemSynthesisRequestPacket(Guid requestId, ItemSynthesisRecipe recipe)
        {
            Header = new PacketHeader(PacketType.ItemSynthesisRequest);
            RequestId = requestId;
            Recipe = recipe;
        }
    }

    /// <summary>
    /// Here ModuleId comes after the reject reason, and Recipe repeats the request's recipe.
    /// </summary>
    public readonly struct ItemSynthesisResultPacket
    {
        public PacketHeader Header { get; }
        public Guid RequestId { get; }
        public ItemSynthesisRecipe Recipe { get; }
        public bool Accepted { get; }
        public ItemCraftRejectReason RejectReason { get; }
        public long ModuleId { get; }

        public ItemSynthesisResultPacket(
            Guid requestId,
            ItemSynthesisRecipe recipe,
            bool accepted,
            ItemCraftRejectReason rejectReason,
            long moduleId)
        {
            Header = new PacketHeader(PacketType.ItemSynthesisResult);
            RequestId = requestId;
            Recipe = recipe;
            Accepted = accepted;
            RejectReason = rejectReason;
            ModuleId = moduleId;
        }
    }
}
