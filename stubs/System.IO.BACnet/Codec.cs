// Part of the stand-in for the BACnet library: tags, values and the NPDU (shared/bacnet-wire.md), shared by the
// client and the device stand-in.
using System.Text;
using static System.IO.BACnet.BacnetApplicationTags;

namespace System.IO.BACnet;

public sealed class BacnetWriter
{
    private readonly List<byte> bytes = [];
    public byte[] ToArray() => [.. bytes];
    public BacnetWriter Raw(params byte[] octets) { bytes.AddRange(octets); return this; }
    public BacnetWriter Tag(int number, bool context, int length)
    {
        Raw((byte)(number << 4 | (context ? 8 : 0) | Math.Min(length, 5)));
        // Lengths of 254 and above always get the 254 marker and two octets, so a length over
        // 65535 loses its high bits in this stub. The library's ASN.1 tag encoder switches to 255
        // and four octets there. It also writes tag numbers above 14 as 0xF plus an extra octet,
        // which this stub does not.
        return length < 5 ? this : length < 254 ? Raw((byte)length) : Raw(254, (byte)(length >> 8), (byte)length);
    }
    public BacnetWriter Open(int number) => Raw((byte)(number << 4 | 0x0E));
    public BacnetWriter Close(int number) => Raw((byte)(number << 4 | 0x0F));
    public BacnetWriter Unsigned(int number, bool context, uint value) => Content(number, context, Fewest(value, false));
    public BacnetWriter ObjectId(int number, bool context, BacnetObjectId id) => Content(number, context, Id(id));
    private BacnetWriter Content(int number, bool context, byte[] content) => Tag(number, context, content.Length).Raw(content);

    /// <summary>One application-tagged value.</summary>
    public BacnetWriter Value(BacnetValue value) => value.Tag == BACNET_APPLICATION_TAG_BOOLEAN
        ? Tag(1, false, Convert.ToBoolean(value.Value) ? 1 : 0)
        : Content((int)value.Tag, false, value.Tag switch
        {
            BACNET_APPLICATION_TAG_NULL => [],
            BACNET_APPLICATION_TAG_UNSIGNED_INT or BACNET_APPLICATION_TAG_ENUMERATED => Fewest(Convert.ToUInt32(value.Value), false),
            BACNET_APPLICATION_TAG_SIGNED_INT => Fewest((uint)Convert.ToInt32(value.Value), true),
            BACNET_APPLICATION_TAG_REAL => Be(BitConverter.SingleToUInt32Bits(Convert.ToSingle(value.Value))),
            BACNET_APPLICATION_TAG_DOUBLE => Be(BitConverter.DoubleToUInt64Bits(Convert.ToDouble(value.Value)), 8),
            BACNET_APPLICATION_TAG_CHARACTER_STRING => [0, .. Encoding.UTF8.GetBytes((string)value.Value!)],
            BACNET_APPLICATION_TAG_OBJECT_ID => Id((BacnetObjectId)value.Value!),
            _ => (byte[])value.Value! // octet strings, and the types kept as their content octets
        });

    private static byte[] Id(BacnetObjectId id) => Be((uint)id.type << 22 | id.instance);
    private static byte[] Be(ulong value, int octets = 4) => [.. Enumerable.Range(1, octets).Select(i => (byte)(value >> 8 * (octets - i)))];
    /// <summary>The fewest big-endian octets; signed keeps the sign bit of two's complement.</summary>
    private static byte[] Fewest(uint value, bool signed)
    {
        var all = Be(value);
        var skip = 0;
        while (skip < 3 && (all[skip] == 0 && (!signed || all[skip + 1] < 0x80) || signed && all[skip] == 0xFF && all[skip + 1] >= 0x80)) skip++;
        return all[skip..];
    }
}

public sealed class BacnetReader(byte[] buffer, int offset)
{
    public int Offset = offset;
    public bool More => Offset < buffer.Length;
    /// <summary>The next octet is context tag <paramref name="number"/> with a value (not opening or closing).</summary>
    public bool Is(int number) => More && (buffer[Offset] & 0xF8) == (number << 4 | 8) && (buffer[Offset] & 7) < 6;
    public bool At(byte octet) => More && buffer[Offset] == octet;

    /// <summary>A tag's number and length (for an application Boolean, its value).</summary>
    public (int Number, uint Length) Tag()
    {
        // The high nibble is taken as the tag number directly, so the extended form (0xF plus a
        // following octet) is not read. The 255 length marker with four octets is not read either.
        // The library's ASN.1 tag decoder handles both.
        var octet = buffer[Offset++];
        uint length = (uint)(octet & 7);
        if (length == 5) length = buffer[Offset++];
        return (octet >> 4, length == 254 ? (uint)Number(Take(2)) : length);
    }
    public uint Unsigned() => (uint)Number(Take(Tag().Length));
    public BacnetObjectId ObjectId() => Id(Unsigned());

    /// <summary>One application-tagged value; Bit String, Date and Time stay as their content octets.</summary>
    public BacnetValue Value()
    {
        var (number, length) = Tag();
        var tag = (BacnetApplicationTags)number;
        if (tag == BACNET_APPLICATION_TAG_BOOLEAN) return new(tag, length != 0);
        var content = Take(length);
        var bits = 64 - 8 * content.Length;
        return new(tag, tag switch
        {
            BACNET_APPLICATION_TAG_NULL => null,
            BACNET_APPLICATION_TAG_UNSIGNED_INT or BACNET_APPLICATION_TAG_ENUMERATED => (uint)Number(content),
            BACNET_APPLICATION_TAG_SIGNED_INT => (int)((long)(Number(content) << bits) >> bits),
            BACNET_APPLICATION_TAG_REAL => BitConverter.UInt32BitsToSingle((uint)Number(content)),
            BACNET_APPLICATION_TAG_DOUBLE => BitConverter.UInt64BitsToDouble(Number(content)),
            BACNET_APPLICATION_TAG_CHARACTER_STRING => Encoding.UTF8.GetString(content, 1, content.Length - 1),
            BACNET_APPLICATION_TAG_OBJECT_ID => Id((uint)Number(content)),
            _ => content
        });
    }

    private byte[] Take(uint length) { Offset += (int)length; return buffer[(Offset - (int)length)..Offset]; }
    private static ulong Number(byte[] content) => content.Aggregate(0UL, (value, octet) => value << 8 | octet);
    private static BacnetObjectId Id(uint value) => new((BacnetObjectTypes)(value >> 22), value & 0x3FFFFF);
}

public static class Npdu
{
    /// <summary>Version 1, control (0x04: a reply is expected) and, for a routed device, DNET, DADR and hop count.</summary>
    public static byte[] Encode(BacnetAddress? destination, bool expectingReply, byte[] apdu)
    {
        var routed = destination?.RoutedSource;
        var npdu = new BacnetWriter().Raw(1, (byte)((expectingReply ? 4 : 0) | (routed?.adr is null ? 0 : 0x20)));
        if (routed?.adr is { } dadr) npdu.Raw((byte)(routed.net >> 8), (byte)routed.net, (byte)dadr.Length).Raw(dadr).Raw(255);
        return npdu.Raw(apdu).ToArray();
    }

    /// <summary>Where the APDU starts, or -1 for a network-layer message; a source network becomes RoutedSource.</summary>
    public static int Decode(byte[] npdu, BacnetAddress source)
    {
        var control = npdu[1];
        var i = (control & 0x20) != 0 ? 5 + npdu[4] : 2;
        if ((control & 0x08) != 0)
        {
            source.RoutedSource = new(source.type, (ushort)(npdu[i] << 8 | npdu[i + 1]), npdu[(i + 3)..(i + 3 + npdu[i + 2])]);
            i += 3 + npdu[i + 2];
        }
        return (control & 0x80) != 0 ? -1 : (control & 0x20) != 0 ? i + 1 : i;
    }
}
