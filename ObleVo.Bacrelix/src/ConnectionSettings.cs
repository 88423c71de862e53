/*
 * Holds the connection profile for either a BACnet/IPv4 link or an MS/TP serial link, checks it
 * with Validate, and saves or loads it as indented JSON. Only the settings for the selected Link
 * are checked. BusSettingsConfirmed is cleared on every save and load, so a user must confirm the
 * MS/TP bus again after a profile is loaded.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ObleVo.Bacrelix;

public enum LinkKind { Ipv4Bvlc, Mstp }

public sealed record ConnectionSettings
{
    /// <summary>
    /// Shared by ToJson and FromJson, so enums are written and read as names such as "Mstp" rather
    /// than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    public LinkKind Link { get; init; } = LinkKind.Ipv4Bvlc;
    public string LocalIp { get; init; } = "127.0.0.1";
    public int LocalPort { get; init; } = 47808;
    public string TargetIp { get; init; } = "";
    public int TargetPort { get; init; } = 47808;
    public string SerialPort { get; init; } = "";
    public int BaudRate { get; init; } = 38400;
    public short SourceMac { get; init; } = 127;
    public byte MaxMaster { get; init; } = 127;
    public byte MaxInfoFrames { get; init; } = 1;
    public bool BusSettingsConfirmed { get; init; } = false;
    public int TimeoutMs { get; init; } = 2000;
    public int DiscoveryMs { get; init; } = 5000;
    public int LowInstance { get; init; } = 0;
    public int HighInstance { get; init; } = 4194302;
    public int ObjectLimit { get; init; } = 500;

    public void Validate()
    {
        // Catches out-of-range numbers cast or deserialized into the enum.
        if (!Enum.IsDefined(Link)) throw new ArgumentException("Unknown connection type.");
        if (TimeoutMs is < 250 or > 10000 || DiscoveryMs is < 1000 or > 60000) throw new ArgumentException("Timeout: 250–10000 ms; discovery: 1000–60000 ms.");
        if (LowInstance < 0 || HighInstance > 4194302 || LowInstance > HighInstance) throw new ArgumentException("Device instance range must be 0–4194302, low ≤ high.");
        if (ObjectLimit is < 1 or > 5000) throw new ArgumentException("Object limit must be 1–5000.");
        if (Link == LinkKind.Ipv4Bvlc)
        {
            IPv4(LocalIp);
            if (LocalPort is < 1 or > 65535 || TargetPort is < 1 or > 65535) throw new ArgumentException("UDP ports must be 1–65535.");
            if (TargetIp.Length > 0) IPv4(TargetIp);
            return;
        }
        // Accepts COM1 through COM9999 in any letter case; a leading zero such as COM01 fails.
        if (!Regex.IsMatch(SerialPort, @"^COM[1-9][0-9]{0,3}$", RegexOptions.IgnoreCase)) throw new ArgumentException("Select an existing Windows COM port.");
        if (!new[] { 9600, 19200, 38400, 57600, 76800, 115200 }.Contains(BaudRate)) throw new ArgumentException("Unsupported MS/TP baud rate.");
        // MaxMaster must not be below SourceMac, so a MAC of 5 with Max Master 3 is rejected;
        // MaxInfoFrames is a byte, so only 0 can fail.
        if (SourceMac is < 0 or > 127 || MaxMaster > 127 || MaxMaster < SourceMac || MaxInfoFrames == 0) throw new ArgumentException("MS/TP source MAC: 0–127; Max Master ≥ source MAC and ≤127; Max Info Frames: 1–255.");
        // Checked last, so all other MS/TP errors are reported before the confirmation prompt.
        if (!BusSettingsConfirmed) throw new ArgumentException("Confirm a unique MS/TP MAC and the existing bus settings before joining the token ring.");
    }

    public static IPAddress IPv4(string text)
    {
        if (text.Length > 15 || !IPAddress.TryParse(text, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork
            || Equals(ip, IPAddress.Any) || Equals(ip, IPAddress.Broadcast) || ip.GetAddressBytes()[0] >= 0xe0
            || !string.Equals(ip.ToString(), text, StringComparison.Ordinal)) throw new ArgumentException("Enter a unicast IPv4 address.");
        return ip;
    }
    public string ToJson() => JsonSerializer.Serialize<ConnectionSettings>(this with { BusSettingsConfirmed = false }, Json);
    public static ConnectionSettings FromJson(string text)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 256 * 1024) throw new ArgumentException("Profile is too large.");
        // The size limit is checked in UTF-8 bytes before parsing. Validation runs on a copy that
        // is marked as confirmed, so a loaded MS/TP profile is not rejected only for missing
        // confirmation, while the returned settings stay unconfirmed.
        var settings = (JsonSerializer.Deserialize<ConnectionSettings>(text, Json) ?? throw new ArgumentException("Invalid profile.")) with { BusSettingsConfirmed = false };
        (settings.Link == LinkKind.Mstp ? settings with { BusSettingsConfirmed = true } : settings).Validate();
        return settings;
    }
}
