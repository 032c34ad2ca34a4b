/*
 * Builds and parses STUN messages: a 20-byte header holding type, attribute length, magic cookie
 * and 12-byte transaction ID, followed by type-length-value attributes padded to four-byte
 * boundaries. Attributes are kept in a dictionary keyed by type, so a message carries at most one
 * value per type. Serialize writes attributes in dictionary enumeration order. Parse returns null
 * for a malformed header and stops early at a truncated attribute. The Add helpers encode values
 * big-endian into that dictionary, and the Get helpers decode them back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Collections.Generic;

namespace GalvaRen.P2P.ICE;

public enum StunAttributeType : ushort
{
    MappedAddress = 0x0001,
    Username = 0x0006,
    MessageIntegrity = 0x0008,
    ErrorCode = 0x0009,
    UnknownAttributes = 0x000A,
    XorMappedAddress = 0x0020,
    Priority = 0x0024,
    UseCandidate = 0x0025,
    Software = 0x8022,
    AlternateServer = 0x8023,
    Fingerprint = 0x8028,
    IceControlled = 0x8029,
    IceControlling = 0x802A
}

public class StunMessage
{
    /// <summary>
    /// Fills header bytes 4 to 7 and also serves as the XOR key for mapped addresses.
    /// </summary>
    public static readonly byte[] MagicCookie = { 0x21, 0x12, 0xA4, 0x42 };
    public const ushort BindingRequest = 0x0001;
    public const ushort BindingResponse = 0x0101;
    public const ushort BindingErrorResponse = 0x0111;

    public ushort MessageType { get; set; }
    /// <summary>
    /// Always 12 bytes; the constructor copies a supplied ID into this array instead of keeping the
    /// caller's array.
    /// </summary>
    public byte[] TransactionId { get; set; } = new byte[12];
    public Dictionary<StunAttributeType, byte[]> Attributes { get; set; } = new();

    public StunMessage(ushort messageType, byte[]? transactionId = null)
    {
        MessageType = messageType;
        if (transactionId != null)
        {
            if (transactionId.Length != 12) throw new ArgumentException("Transaction ID must be 12 bytes.");
            Array.Copy(transactionId, TransactionId, 12);
        }
        else
        {
            // Without a supplied ID, a fresh random one is generated for each message.
            RandomNumberGenerator.Fill(TransactionId);
        }
    }

    public byte[] Serialize()
    {
        var attrs = new List<byte>();
        foreach (var kvp in Attributes)
        {
            ushort type = (ushort)kvp.Key;
            // Records the unpadded value length; the padding bytes added afterwards are not
            // counted here.
            ushort length = (ushort)kvp.Value.Length;

            attrs.Add((byte)(type >> 8));
            attrs.Add((byte)(type & 0xFF));
            attrs.Add((byte)(length >> 8));
            attrs.Add((byte)(length & 0xFF));
            attrs.AddRange(kvp.Value);

            // Padding
            int pad = (4 - (length % 4)) % 4;
            // For a 5-byte value, pad is (4 - 1) % 4 = 3 zero bytes; the outer % 4 turns a
            // multiple of four into 0 instead of 4.
            for (int i = 0; i < pad; i++) attrs.Add(0);
        }

        // The header length covers the attribute bytes, padding included, but not the 20-byte
        // header.
        ushort attrLength = (ushort)attrs.Count;
        var result = new byte[20 + attrLength];

        result[0] = (byte)(MessageType >> 8);
        result[1] = (byte)(MessageType & 0xFF);
        result[2] = (byte)(attrLength >> 8);
        result[3] = (byte)(attrLength & 0xFF);

        Array.Copy(MagicCookie, 0, result, 4, 4);
        Array.Copy(TransactionId, 0, result, 8, 12);

        if (attrLength > 0)
        {
            Array.Copy(attrs.ToArray(), 0, result, 20, attrLength);
        }

        return result;
    }

    public static StunMessage? Parse(byte[] data)
    {
        // Anything shorter than 20 bytes cannot hold a full header.
        if (data == null || data.Length < 20) return null;

        // Check top 2 bits of first byte are zero (RFC 8489 Demultiplexing)
        if ((data[0] & 0xC0) != 0) return null;

        // Verify Magic Cookie
        if (data[4] != MagicCookie[0] || data[5] != MagicCookie[1] || data[6] != MagicCookie[2] || data[7] != MagicCookie[3])
            return null;

        ushort msgType = (ushort)((data[0] << 8) | data[1]);
        ushort length = (ushort)((data[2] << 8) | data[3]);

        // A declared length that runs past the data rejects the message; trailing bytes beyond 20
        // + length are ignored.
        if (data.Length < 20 + length) return null;

        var txId = new byte[12];
        Array.Copy(data, 8, txId, 0, 12);

        var msg = new StunMessage(msgType, txId);

        int offset = 20;
        // An attribute is read only while its full four-byte header fits inside the declared
        // length.
        while (offset + 4 <= 20 + length)
        {
            ushort type = (ushort)((data[offset] << 8) | data[offset + 1]);
            ushort valLength = (ushort)((data[offset + 2] << 8) | data[offset + 3]);

            // A value running past the declared length ends parsing; attributes read so far are
            // kept.
            if (offset + 4 + valLength > 20 + length) break;

            var val = new byte[valLength];
            Array.Copy(data, offset + 4, val, 0, valLength);

            // Unknown type codes are still stored, and a repeated type overwrites the earlier
            // value.
            msg.Attributes[(StunAttributeType)type] = val;

            int padding = (4 - (valLength % 4)) % 4;
            // Skips the padding; if the final padding overshoots the declared length, the loop
            // condition ends parsing.
            offset += 4 + valLength + padding;
        }

        return msg;
    }

    public void AddPriority(uint priority)
    {
        byte[] val = new byte[4];
        // Priority is stored big-endian, most significant byte first.
        val[0] = (byte)(priority >> 24);
        val[1] = (byte)((priority >> 16) & 0xFF);
        val[2] = (byte)((priority >> 8) & 0xFF);
        val[3] = (byte)(priority & 0xFF);
        Attributes[StunAttributeType.Priority] = val;
    }

    public void AddUseCandidate()
    {
        // An empty value serializes as just the four-byte attribute header.
        Attributes[StunAttributeType.UseCandidate] = Array.Empty<byte>();
    }

    public void AddUsername(string username)
    {
        byte[] val = Encoding.UTF8.GetBytes(username);
        Attributes[StunAttributeType.Username] = val;
    }

    public string? GetUsername()
    {
        if (Attributes.TryGetValue(StunAttributeType.Username, out var val))
            return Encoding.UTF8.GetString(val);
        return null;
    }

    public void AddXorMappedAddress(IPAddress address, int port)
    {
        // The family is always written as IPv4, and the address is read after MapToIPv4, giving an
        // 8-byte value for a four-byte address.
        byte[] ipBytes = address.MapToIPv4().GetAddressBytes();
        byte[] val = new byte[4 + ipBytes.Length];
        val[0] = 0; val[1] = 1; // Family IPv4
        // Port is XORed with the cookie's top 16 bits, 0x2112; port 0x3000 becomes 0x1112.
        int xPort = port ^ (MagicCookie[0] << 8 | MagicCookie[1]);
        val[2] = (byte)(xPort >> 8);
        val[3] = (byte)(xPort & 0xFF);
        for (int i = 0; i < ipBytes.Length; i++)
            val[4 + i] = (byte)(ipBytes[i] ^ MagicCookie[i % 4]);

        Attributes[StunAttributeType.XorMappedAddress] = val;
    }

    public void AddIceControlling(ulong tieBreaker)
    {
        // For i = 0 the shift is 56, so byte 0 holds the most significant byte of the tie-breaker.
        byte[] val = new byte[8];
        for (int i = 0; i < 8; i++)
            val[i] = (byte)((tieBreaker >> (56 - i * 8)) & 0xFF);
        Attributes[StunAttributeType.IceControlling] = val;
    }

    public void AddIceControlled(ulong tieBreaker)
    {
        byte[] val = new byte[8];
        for (int i = 0; i < 8; i++)
            val[i] = (byte)((tieBreaker >> (56 - i * 8)) & 0xFF);
        Attributes[StunAttributeType.IceControlled] = val;
    }

    public uint? GetPriority()
    {
        // A value shorter than four bytes yields null, the same as a missing attribute.
        if (Attributes.TryGetValue(StunAttributeType.Priority, out var val) && val.Length >= 4)
            return (uint)((val[0] << 24) | (val[1] << 16) | (val[2] << 8) | val[3]);
        return null;
    }

    public bool HasUseCandidate() => Attributes.ContainsKey(StunAttributeType.UseCandidate);

    public (bool IsControlling, ulong TieBreaker)? GetRoleAndTieBreaker()
    {
        // Controlling is checked first, so if both attributes are present, the controlling role is
        // reported.
        if (Attributes.TryGetValue(StunAttributeType.IceControlling, out var val) && val.Length >= 8)
        {
            ulong tb = 0;
            for (int i = 0; i < 8; i++)
                tb |= (ulong)val[i] << (56 - i * 8);
            return (true, tb);
        }
        else if (Attributes.TryGetValue(StunAttributeType.IceControlled, out var val2) && val2.Length >= 8)
        {
            ulong tb = 0;
            for (int i = 0; i < 8; i++)
                tb |= (ulong)val2[i] << (56 - i * 8);
            return (false, tb);
        }
        return null;
    }
}
