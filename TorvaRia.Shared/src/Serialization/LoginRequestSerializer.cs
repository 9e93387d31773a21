/*
 * Encodes a login request as a type byte, a UInt16 length-prefixed UTF-8 username, a UInt16
 * length-prefixed UTF-8 password and a one-byte remember-me flag, all little-endian, and parses
 * that layout back. A strict UTF-8 encoding makes invalid Unicode throw instead of being replaced.
 * Serialize turns that into ArgumentException and TryDeserialize into a false result. Both
 * directions require non-empty strings within the same byte limits. Parsing also requires the
 * input to end exactly after the flag byte.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization
{

    public static class LoginRequestSerializer
    {

        /// <summary>
        /// No byte-order mark is emitted, and the second argument makes encoding and decoding throw
        /// on invalid sequences such as lone surrogates.
        /// </summary>
        private static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);
        public const int MaxUsernameUtf8Bytes = 254;
        public const int MaxPasswordUtf8Bytes = 512;

        private const int PacketTypeSize = 1;
        private const int StringLengthSize = 2;
        private const int RememberMeSize = 1;


        public static byte[] Serialize(LoginRequestPacket packet)
        {
            if (string.IsNullOrEmpty(packet.Username))
            {
                throw new ArgumentException(
                    "Login username non valido.",
                    nameof(packet));
            }

            if (string.IsNullOrEmpty(packet.Password))
            {
                throw new ArgumentException(
                    "Login password non valida.",
                    nameof(packet));
            }

            byte[] usernameBytes;
            byte[] passwordBytes;

            // Encoding happens before the size checks because the limits count UTF-8 bytes, not
            // characters, so a multi-byte character uses up more of the limit.
            try
            {
                usernameBytes = StrictUtf8.GetBytes(packet.Username);
                passwordBytes = StrictUtf8.GetBytes(packet.Password);
            }
            catch (System.Text.EncoderFallbackException exception)
            {
                throw new ArgumentException(
                    "Login contiene testo Unicode non valido.",
                    nameof(packet),
                    exception);
            }

            // The finally block below runs on every exit from this block, including the size-limit
            // exceptions.
            try
            {
                if (usernameBytes.Length > MaxUsernameUtf8Bytes)
                {
                    throw new ArgumentException(
                        $"Username troppo grande. " +
                        $"Massimo {MaxUsernameUtf8Bytes} byte UTF-8.",
                        nameof(packet));
                }

                if (passwordBytes.Length > MaxPasswordUtf8Bytes)
                {
                    throw new ArgumentException(
                        $"Password troppo grande. " +
                        $"Massimo {MaxPasswordUtf8Bytes} byte UTF-8.",
                        nameof(packet));
                }

                // Example: a 2-byte username and a 3-byte password give 1 + 2 + 2 + 2 + 3 + 1 = 11
                // bytes.
                int totalSize =
                    PacketTypeSize +
                    StringLengthSize +
                    usernameBytes.Length +
                    StringLengthSize +
                    passwordBytes.Length +
                    RememberMeSize;

                byte[] data = new byte[totalSize];

                int offset = 0;

                data[offset] = (byte)PacketType.LoginRequest;
                offset += PacketTypeSize;

                // The ushort cast keeps the full length because it was capped at 254 above; the
                // password length, capped at 512, is cast the same way below.
                BinaryPrimitives.WriteUInt16LittleEndian(
                    data.AsSpan(offset, StringLengthSize),
                    (ushort)usernameBytes.Length);

                offset += StringLengthSize;

                usernameBytes.CopyTo(data, offset);

                offset += usernameBytes.Length;

                BinaryPrimitives.WriteUInt16LittleEndian(
                    data.AsSpan(offset, StringLengthSize),
                    (ushort)passwordBytes.Length);

                offset += StringLengthSize;

                passwordBytes.CopyTo(data, offset);

                offset += passwordBytes.Length;

                // The flag is written as exactly 0 or 1, the only values TryDeserialize accepts.
                data[offset] =
                    packet.RememberMe
                        ? (byte)1
                        : (byte)0;

                return data;
            }
            finally
            {
                // Clears the intermediate password byte array whether Serialize returns or throws;
                // the returned buffer still holds its own copy of those bytes.
                CryptographicOperations.ZeroMemory(passwordBytes);
            }
        }


        public static bool TryDeserialize(
            ReadOnlySpan<byte> data,
            out LoginRequestPacket packet)
        {
            packet = default;

            // The smallest frame with both length fields and the flag is 1 + 2 + 2 + 1 = 6 bytes,
            // enough to read the type and the username length without a bounds error.
            const int MinimumPacketSize =
                PacketTypeSize +
                StringLengthSize +
                StringLengthSize +
                RememberMeSize;

            if (data.Length < MinimumPacketSize)
            {
                return false;
            }

            int offset = 0;

            var packetType =
                (PacketType)data[offset];

            if (packetType != PacketType.LoginRequest)
            {
                return false;
            }

            offset += PacketTypeSize;

            ushort usernameLength =
                BinaryPrimitives.ReadUInt16LittleEndian(
                    data.Slice(offset, StringLengthSize));

            offset += StringLengthSize;

            if (usernameLength == 0 ||
                usernameLength > MaxUsernameUtf8Bytes)
            {
                return false;
            }

            // Makes sure the username and the password length field after it are both present
            // before they are sliced.
            if (data.Length - offset < usernameLength + StringLengthSize)
            {
                return false;
            }

            ReadOnlySpan<byte> usernameBytes =
                data.Slice(offset, usernameLength);

            offset += usernameLength;

            ushort passwordLength =
                BinaryPrimitives.ReadUInt16LittleEndian(
                    data.Slice(offset, StringLengthSize));

            offset += StringLengthSize;

            if (passwordLength == 0 ||
                passwordLength > MaxPasswordUtf8Bytes)
            {
                return false;
            }

            // Equality, not a minimum, so both truncated input and trailing bytes after the flag
            // are rejected.
            if (data.Length - offset != passwordLength + RememberMeSize)
            {
                return false;
            }

            byte rememberMeByte =
                data[offset + passwordLength];

            if (rememberMeByte > 1)
            {
                return false;
            }

            ReadOnlySpan<byte> passwordBytes =
                data.Slice(offset, passwordLength);

            string username;
            string password;

            // Strings are decoded only after all length and flag checks have passed.
            try
            {
                username =
                    StrictUtf8.GetString(usernameBytes);

                password =
                    StrictUtf8.GetString(passwordBytes);
            }
            catch (System.Text.DecoderFallbackException)
            {
                return false;
            }

            if (string.IsNullOrEmpty(username) ||
                string.IsNullOrEmpty(password))
            {
                return false;
            }

            packet = new LoginRequestPacket(
                username,
                password,
                rememberMeByte == 1);

            return true;
        }
    }
}
