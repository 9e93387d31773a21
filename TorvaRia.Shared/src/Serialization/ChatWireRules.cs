using System.Text;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Centralized chat validation rules shared by serializers and both network endpoints.</summary>
public static class ChatWireRules
{
    /// <summary>Maximum UTF-8 payload length for one chat message.</summary>
    public const int MaxTextUtf8Bytes = 256;

    /// <summary>Maximum messages sent back by one history request.</summary>
    public const int MaxHistoryMessages = 50;

    /// <summary>
    /// No BOM is emitted, and invalid sequences throw instead of being replaced; the Try methods
    /// turn those throws into false.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>Checks the channels a client may write to.</summary>
    public static bool IsUserWritable(ChatChannel channel) =>
        channel is ChatChannel.Global or ChatChannel.Faction or ChatChannel.Sector;

    /// <summary>Checks every channel value, including server-only <see cref="ChatChannel.System"/>.</summary>
    public static bool IsValidChannel(ChatChannel channel) =>
        IsUserWritable(channel) || channel == ChatChannel.System;

    /// <summary>Checks that a scope is canonical for its channel. Factions are 1-3; sectors are the defined sector ids.</summary>
    public static bool IsValidScope(ChatChannel channel, byte scopeId) => channel switch
    {
        ChatChannel.Global or ChatChannel.System => scopeId == 0,
        ChatChannel.Faction => scopeId is >= 1 and <= 3,
        ChatChannel.Sector => scopeId != 0 && Enum.IsDefined((SectorId)scopeId),
        _ => false,
    };

    /// <summary>
    /// Encodes valid, non-blank UTF-8 text without BOM or malformed bytes. Unicode control
    /// characters, including \n, \r and \t, never enter the logical chat format.
    /// </summary>
    public static bool TryEncodeText(string? text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // Null, empty and whitespace-only text are rejected. Control characters are checked per
        // UTF-16 code unit.
        if (string.IsNullOrWhiteSpace(text) || HasControlCharacter(text))
        {
            return false;
        }

        try
        {
            // A lone surrogate throws EncoderFallbackException here. The byte limit is checked
            // after encoding, so short text can still fail when non-ASCII characters take several
            // bytes.
            bytes = StrictUtf8.GetBytes(text);
            return bytes.Length is > 0 and <= MaxTextUtf8Bytes;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>Strictly decodes one complete UTF-8 payload. Surrogates and overlongs are rejected.</summary>
    public static bool TryDecodeText(ReadOnlySpan<byte> bytes, out string text)
    {
        text = string.Empty;
        // Length is checked first, so oversized payloads are never decoded.
        if (bytes.Length is <= 0 or > MaxTextUtf8Bytes)
        {
            return false;
        }

        try
        {
            var value = StrictUtf8.GetString(bytes);
            // Blank and control-character checks repeat on decode, so both directions accept the
            // same texts.
            if (string.IsNullOrWhiteSpace(value) || HasControlCharacter(value))
            {
                return false;
            }

            text = value;
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    private static bool HasControlCharacter(string text)
    {
        foreach (var character in text)
        {
            // char.IsControl covers C0 and C1 controls, including tab, line feed and carriage
            // return.
            if (char.IsControl(character))
            {
                return true;
            }
        }

        return false;
    }
}
