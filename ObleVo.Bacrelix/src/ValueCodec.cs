using System.IO.BACnet;

namespace ObleVo.Bacrelix;

/// <summary>One listed object: its identity and the values shown beside it.</summary>
public sealed record ObjectSnapshot(
    BacnetObjectId Id,
    string Name,
    string PresentValue,
    string Units,
    string Status);

/// <summary>The outcome of walking a device's object list — possibly a truncation, and says so.</summary>
public sealed record BrowseResult(
    /// <summary>The device's own object count; valid whether or not this browse could finish.</summary>
    uint AdvertisedCount,
    IReadOnlyList<BacnetObjectId> Objects,
    /// <summary>true when the list gave out below the advertised count.</summary>
    bool Truncated);

/// <summary>A user's proposed write, for the moment before the dialog appears.</summary>
public sealed record WriteProposal(
    /// <summary>Device live when the proposal was built — for the record.</summary>
    DeviceInfo Device,
    /// <summary>The property as last read, for the before-half of the transcript record.</summary>
    PropertyRead Before,
    /// <summary>Typed by ValueCodec against the live value's own tag.</summary>
    BacnetValue NewValue,
    /// <summary>Priority to write at; null omits the field.</summary>
    byte? Priority)
{
    /// <summary>The canonical text of NewValue.</summary>
    public string NewText => ValueCodec.Format([NewValue]);
}

/// <summary>What a write came to, once the dialog has resolved and the write ack or timeout arrived.</summary>
public sealed record WriteResult(
    /// <summary>User backed out of the dialog — a "this won't transmit" record.</summary>
    bool Cancelled,
    /// <summary>Device acknowledged the write.</summary>
    bool Acknowledged,
    /// <summary>Timeout or error: the write may or may not have taken.</summary>
    bool OutcomeUncertain,
    /// <summary>Read back after any transmission.</summary>
    PropertyRead? ReadBack,
    /// <summary>The error text, preserved for the record.</summary>
    string Detail);

/// <summary>
/// The codec at the edge between the text the UI shows and edits and BacnetValue's shape.
/// </summary>
public static class ValueCodec
{
    /// <summary>A quoted CSV field, neutralized against formula injection: a leading = + - @ is read by spreadsheets as the start of a formula.</summary>
    public static string Csv(string value)
    {
        // Leading whitespace does not hide a formula from a spreadsheet.
        if (value.TrimStart().StartsWith('=') || value.TrimStart().StartsWith('+')
            || value.TrimStart().StartsWith('-') || value.TrimStart().StartsWith('@'))
            value = "'" + value;
        // Embedded quotes are doubled per CSV quoting, and the prefix quote stays inside the
        // field.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Display text for one or more values, joined by "; " — at most 128 values, each bounded in length.</summary>
    public static string Format(IEnumerable<BacnetValue> values) => string.Join("; ",
        values.Take(128).Select(v =>
        {
            // Each value renders independently; one failing ToString yields "[unavailable]" in its
            // slot and the join continues.
            try
            {
                // Invariant culture keeps numbers with a dot separator regardless of the machine's
                // locale, matching what Parse accepts back.
                var text = v.Value switch
                {
                    null => "NULL",
                    // Octet strings as hex, capped at 256 bytes.
                    byte[] octets => Convert.ToHexString(octets.Take(256).ToArray()),
                    IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                    _ => v.Value.ToString() ?? ""
                };
                // Bounded per value, not only at the end.
                return text.Length > 2048 ? text[..2048] + "…" : text;
            }
            catch { return "[unavailable]"; } // a value that cannot render never cancels the rest
        }));

    /// <summary>Types the editor offers.</summary>
    public static readonly string[] EditableKinds =
    ["Real", "Double", "Unsigned", "Signed", "Enumerated", "Boolean", "String",
     "ObjectIdentifier", "Octets", "Null"];

    /// <summary>The editor's type name for an application tag.</summary>
    public static string Kind(BacnetApplicationTags tag) => tag switch
    {
        BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL => "Real",
        BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE => "Double",
        BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT => "Unsigned",
        BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT => "Signed",
        BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED => "Enumerated",
        BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN => "Boolean",
        BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING => "String",
        BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID => "ObjectIdentifier",
        BacnetApplicationTags.BACNET_APPLICATION_TAG_OCTET_STRING => "Octets",
        BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL => "Null",
        _ => tag.ToString().Replace("BACNET_APPLICATION_TAG_", "")
    };

    /// <summary>Text → a BacnetValue of the declared type; ArgumentException names the problem for the dialog.</summary>
    public static BacnetValue Parse(string kind, string text)
    {
        // Real and Double parse the comma-adjusted text; other kinds read the trimmed original.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // A lone comma is a decimal separator (French, German keyboards); both
        // commas and dots as a decimal separator are genuinely ambiguous — refuse those.
        var trimmed = text.Trim();
        // Only a single comma with no dot becomes a decimal point; "1,5" parses as 1.5, while
        // "1,000.5" or "1,2,3" stay as typed and fail float parsing with the invariant culture.
        if (trimmed.Contains(',') && !trimmed.Contains('.')
            && trimmed.Count(c => c == ',') == 1)
            trimmed = trimmed.Replace(',', '.');
        // Unsigned, Enumerated and Signed parse the untrimmed-comma text, so "1,5" fails for
        // integer kinds instead of becoming a decimal. NumberStyles.None rejects signs, spaces and
        // separators: "-1" and "+1" fail as Unsigned.
        object? value = kind switch
        {
            "Null" => null,
            "Boolean" => text.Trim().ToLowerInvariant() switch
            {
                "true" or "1" or "active" => true,
                "false" or "0" or "inactive" => false,
                _ => throw new FormatException("Boolean: true / false or 1 / 0.")
            },
            "Unsigned" or "Enumerated" =>
                uint.Parse(text.Trim(), System.Globalization.NumberStyles.None, inv),
            "Signed" =>
                int.Parse(text.Trim(), System.Globalization.NumberStyles.AllowLeadingSign, inv),
            "Real" => float.Parse(trimmed, System.Globalization.NumberStyles.Float, inv),
            "Double" => double.Parse(trimmed, System.Globalization.NumberStyles.Float, inv),
            // The limit counts UTF-8 bytes, not UTF-16 units.
            "String" when System.Text.Encoding.UTF8.GetByteCount(text) > 240
                => throw new ArgumentException("String is limited to 240 UTF-8 bytes."),
            "String" => text,
            "ObjectIdentifier" => ObjectId(text),
            "Octets" => ParseOctets(text),
            _ => throw new ArgumentException("This data type is read-only in this release.")
        };
        // NumberStyles.Float accepts "NaN" and "Infinity" text under the invariant culture, so
        // non-finite values are rejected here after parsing rather than by the parser.
        if (value is float f and (float.NaN or float.PositiveInfinity or float.NegativeInfinity)
            || value is double d and (double.NaN or double.PositiveInfinity or double.NegativeInfinity))
            throw new ArgumentException("Use a finite numeric value.");
        // "Enumerated" and "Octets" get their tags explicitly: uint alone would read as Unsigned.
        var tag = kind switch { "Enumerated" => BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED,
                                "Octets" => BacnetApplicationTags.BACNET_APPLICATION_TAG_OCTET_STRING,
                                _ => new BacnetValue(value!).Tag };
        // For "Null" the value is null and the tag comes from BacnetValue's own inference;
        // Enumerated and Octets keep their explicit tags.
        return new BacnetValue(tag, value!);
    }

    static byte[] ParseOctets(string text)
    {
        // Whitespace, colons and dashes are dropped, so "0A:1B", "0A-1B" and "0A 1B" all read as
        // two bytes. Empty input yields an empty byte array.
        var clean = new string(text.Where(c => !char.IsWhiteSpace(c) && c != ':' && c != '-').ToArray());
        // The check counts hex digits after separators are stripped: 256 digits is 128 bytes. An
        // odd digit count passes here and is refused by FromHexString with a FormatException.
        if (clean.Length > 2 * 128)
            throw new ArgumentException("Octet string is limited to 128 bytes.");
        return Convert.FromHexString(clean);
    }

    /// <summary>"type:instance" → a BacnetObjectId.</summary>
    public static BacnetObjectId ObjectId(string text)
    {
        // "2:1:3" and "2" both give a part count other than two and are refused.
        var parts = text.Trim().Split(':');
        if (parts.Length != 2) throw new FormatException("Object identifier: type:instance, for example 2:1.");
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // uint.Parse rejects negatives and overflow with its own FormatException or
        // OverflowException, before the range check below.
        var t = uint.Parse(parts[0], inv);
        var i = uint.Parse(parts[1], inv);
        // Domain bounds checked here rather than left to the BacnetObjectId constructor.
        if (t > 1023 || i > 4194302) // object type is 10 bits; MAX_INSTANCE = 2^22 - 2
            throw new ArgumentException("Object type: 0–1023; instance: 0–4194302.");
        // Both bounds are checked before the cast, so the enum value is always within the 10-bit
        // type field.
        return new BacnetObjectId((BacnetObjectTypes)t, i);
    }

    /// <summary>Null is allowed (no priority field on the wire); anything else must be 1–16 and not 6.</summary>
    public static void ValidatePriority(byte? priority)
    {
        // Null passes through unchanged; any byte from 17 to 255, zero, or six throws.
        if (priority is > 16 or 0 or 6) // 6 is reserved
            throw new ArgumentException("Priority must be 1–16; priority 6 is reserved. Use None to omit the priority field.");
    }
}
