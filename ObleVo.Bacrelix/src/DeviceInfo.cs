/*
 * Records describing a discovered device and the result of one property read, with display text
 * built from their fields.
 */
using System.IO.BACnet;

namespace ObleVo.Bacrelix;

/// <summary>A discovered device; DNET is shown separately from its local MAC.</summary>
public sealed record DeviceInfo(uint Instance,
    BacnetAddress Address,
    uint MaxApdu,
    ushort VendorId,
    BacnetSegmentations Segmentation)
{
    /// <summary>
    /// Combines the instance with the address text, so the same instance number seen at two
    /// addresses yields two distinct keys.
    /// </summary>
    public string Key => Instance + "@" + AddressText;
    public string AddressText => Address.ToString(false) + (Address.RoutedSource is { } source ? " · DNET " + source.net : "");
    public string Name { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Model { get; set; } = "";
    public bool DuplicateInstance { get; set; }
}

/// <summary>A property result.</summary>
public sealed record PropertyRead(BacnetObjectId ObjectId, BacnetPropertyIds PropertyId, uint ArrayIndex, IReadOnlyList<BacnetValue> Values)
{
    public string Text => ValueCodec.Format(Values);
    /// <summary>
    /// Zero values and multiple values both report "Array / complex".
    /// </summary>
    public string Type => Values.Count == 1 ? ValueCodec.Kind(Values[0].Tag) : "Array / complex";
}
