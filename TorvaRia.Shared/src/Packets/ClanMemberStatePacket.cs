/*
 * Pairs one username with a clan role and declares no packet header.
 */
using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

public readonly record struct ClanMemberStatePacket(string Username, ClanMemberRole Role);
