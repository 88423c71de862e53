/*
 * Checks ConnectionSettings and ValueCodec without any network: the JSON profile round trip,
 * Validate's range checks, and how values are parsed, formatted and written to CSV. Bus is a valid
 * MS/TP setting that the tests vary with `with`, which copies it, so Bus itself is never changed.
 */
using System.IO.BACnet;

namespace ObleVo.Bacrelix.Tests;

/// <summary>The rules the jobs rest on: connection settings and profiles, and the value codec.</summary>
public class RuleTests
{
    private static readonly ConnectionSettings Bus = new() { Link = LinkKind.Mstp, SerialPort = "COM3", BaudRate = 76800, SourceMac = 5, MaxMaster = 20, BusSettingsConfirmed = true };

    [Fact]
    public void Profile_round_trip_never_carries_the_bus_confirmation()
    {
        var json = Bus.ToJson();
        Assert.Contains("\"Mstp\"", json);
        // Bus has the confirmation set, yet the JSON carries false. The equality on the next line
        // shows that nothing else is lost.
        Assert.Contains("\"BusSettingsConfirmed\": false", json);
        Assert.Equal(Bus with { BusSettingsConfirmed = false }, ConnectionSettings.FromJson(json));
        // FromJson validates, so a profile with a baud rate outside the list is refused on load.
        Assert.Throws<ArgumentException>(() => ConnectionSettings.FromJson(json.Replace("76800", "4800")));
    }

    [Fact]
    public void Validate_refuses_each_out_of_range_setting()
    {
        Bus.Validate();
        // An empty target address passes validation.
        new ConnectionSettings { TargetIp = "" }.Validate();
        // Each case breaks a single rule of an otherwise valid setting, so every throw points at
        // that one rule.
        foreach (var refused in new ConnectionSettings[]
        {
            Bus with { BusSettingsConfirmed = false }, Bus with { SerialPort = "/dev/ttyS0" }, Bus with { MaxMaster = 4 },
            new() { LocalIp = "10.1" }, new() { TargetIp = "224.0.0.1" }, new() { LowInstance = 9, HighInstance = 8 },
            new() { TimeoutMs = 100 }, new() { ObjectLimit = 0 }, new() { Link = (LinkKind)7 }
        })
            Assert.Throws<ArgumentException>(refused.Validate);
    }

    [Fact]
    public void Parse_follows_the_codec_rules()
    {
        // A comma is taken as the decimal separator and the spaces are trimmed; "1,000.5" fails,
        // so the comma is never a group separator.
        Assert.Equal(1.5f, ValueCodec.Parse("Real", " 1,5 ").Value);
        Assert.Throws<FormatException>(() => ValueCodec.Parse("Real", "1,000.5"));
        Assert.Throws<FormatException>(() => ValueCodec.Parse("Unsigned", "1,5"));
        Assert.Throws<FormatException>(() => ValueCodec.Parse("Unsigned", "-1"));
        // "NaN" parses as a number but is then refused as a value, which is why it throws
        // ArgumentException rather than FormatException.
        Assert.Throws<ArgumentException>(() => ValueCodec.Parse("Real", "NaN"));
        Assert.Equal(new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, 3u), ValueCodec.Parse("Enumerated", "3"));
        Assert.Equal(new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null), ValueCodec.Parse("Null", ""));
        Assert.Equal(true, ValueCodec.Parse("Boolean", "Active").Value);
        Assert.Equal(new byte[] { 0x0A, 0x1B }, ValueCodec.Parse("Octets", "0A:1B").Value);
        Assert.Throws<ArgumentException>(() => ValueCodec.Parse("String", new string('é', 121)));
        Assert.Equal(new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1), ValueCodec.Parse("ObjectIdentifier", "2:1").Value);
        Assert.Throws<FormatException>(() => ValueCodec.ObjectId("2:1:3"));
        // Object types in an identifier run from 0 to 1023, so 1024 is refused.
        Assert.Throws<ArgumentException>(() => ValueCodec.ObjectId("1024:1"));
    }

    [Fact]
    public void Format_and_Csv_render_for_the_list_and_the_export()
    {
        // Values are joined with "; ", a null shows as NULL and octets show as hex with no
        // separator.
        Assert.Equal("1.5; NULL; 0A1B", ValueCodec.Format([new(1.5f), new((object?)null), new(new byte[] { 0x0A, 0x1B })]));
        // 3000 characters are cut to 2048 and an ellipsis is added.
        Assert.Equal(new string('x', 2048) + "…", ValueCodec.Format([new(new string('x', 3000))]));
        // A leading space does not stop the formula guard: the field gets a quote prefix and is
        // wrapped in quotes.
        Assert.Equal("\"' =SUM(A1)\"", ValueCodec.Csv(" =SUM(A1)"));
        Assert.Equal("\"a\"\"b\"", ValueCodec.Csv("a\"b"));
    }
}
