/*
 * Writes and reads an 11-byte login response made of a type byte, an accepted flag, a
 * reject-reason byte and a little-endian Int64 account id. Both directions apply IsConsistent, so
 * Serialize throws and TryDeserialize returns false for any combination of flag, reason and id
 * that it rejects.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization
{
    public static class LoginResponseSerializer
    {
        /// <summary>
        /// 1 + 1 + 1 + 8 = 11 bytes.
        /// </summary>
        public const int PacketSize =
            sizeof(byte) +
            sizeof(byte) +
            sizeof(byte) +
            sizeof(long);

        public static byte[] Serialize(LoginResponsePacket packet)
        {
            if (!IsConsistent(packet))
            {
                throw new ArgumentException(
                    "LoginResponsePacket incoerente.",
                    nameof(packet));
            }

            var data =
                new byte[PacketSize];

            data[0] =
                (byte)PacketType.LoginResponse;

            data[1] =
                packet.Accepted
                    ? (byte)1
                    : (byte)0;

            data[2] =
                (byte)packet.RejectReason;

            BinaryPrimitives.WriteInt64LittleEndian(
                data.AsSpan(3, sizeof(long)),
                packet.AccountId);

            return data;
        }

        public static bool TryDeserialize(
            ReadOnlySpan<byte> data,
            out LoginResponsePacket packet)
        {
            packet = default;

            if (data.Length != PacketSize)
            {
                return false;
            }

            var packetType =
                (PacketType)data[0];

            if (packetType !=
                PacketType.LoginResponse)
            {
                return false;
            }

            // Only 0 and 1 are accepted as the flag byte.
            if ((data[1] != 0) &&
                (data[1] != 1))
            {
                return false;
            }

            bool accepted =
                data[1] == 1;

            var rejectReason =
                (LoginRejectReason)data[2];

            // Rejects reason bytes that are not a declared LoginRejectReason value.
            if (!Enum.IsDefined(
                    typeof(LoginRejectReason),
                    rejectReason))
            {
                return false;
            }

            long accountId =
                BinaryPrimitives.ReadInt64LittleEndian(
                    data.Slice(3, sizeof(long)));

            var decoded =
                new LoginResponsePacket(
                    accepted,
                    rejectReason,
                    accountId);

            if (!IsConsistent(decoded))
            {
                return false;
            }

            packet = decoded;

            return true;
        }

        /// <summary>
        /// An accepted response needs reason None and a positive account id, and a rejected one
        /// needs a reason other than None and id 0; for example, accepted with id 0 and rejected
        /// with id 5 both fail.
        /// </summary>
        private static bool IsConsistent(
            LoginResponsePacket packet)
        {
            if (packet.Accepted)
            {
                return
                    packet.RejectReason ==
                        LoginRejectReason.None &&
                    packet.AccountId > 0;
            }

            return
                packet.RejectReason !=
                    LoginRejectReason.None &&
                packet.AccountId == 0;
        }
    }
}
