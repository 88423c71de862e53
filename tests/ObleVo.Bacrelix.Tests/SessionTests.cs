using System.Diagnostics;
using System.IO.BACnet;

namespace ObleVo.Bacrelix.Tests;

/// <summary>The library's jobs through BacnetSession as the program builds it, against the device stand-in on loopback.</summary>
public class SessionTests
{
    /// <summary>
    /// Shared by tests that may run in parallel, and advanced by 2 with Interlocked. The first call
    /// gets 47902 for the device and 47903 for the session.
    /// </summary>
    private static int nextPort = 47900;
    private static readonly BacnetObjectId Setpoint = new(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1);
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>A transport on a fresh loopback port, and the settings that aim a session at it from the next port.</summary>
    private static (BacnetIpUdpProtocolTransport, ConnectionSettings) Loopback(ConnectionSettings settings)
    {
        var port = Interlocked.Add(ref nextPort, 2);
        // With the exclusive flag set, ReuseAddress is off, so two tests can never bind the same
        // port.
        return (new(port, true, false, 1472, "127.0.0.1", BacnetMaxAdpu.MAX_APDU1476),
            settings with { LocalIp = "127.0.0.1", LocalPort = port + 1, TargetIp = "127.0.0.1", TargetPort = port, DiscoveryMs = 1000 });
    }

    /// <summary>A device on its own port, and a session beside it that has run discovery.</summary>
    private static async Task<(BacnetDevice, BacnetSession)> Connect(ConnectionSettings settings)
    {
        // Replaces any timeout the caller set with 500 ms.
        var (link, loopback) = Loopback(settings with { TimeoutMs = 500 });
        // The device's constructor starts its own transport, so no Start call is needed here,
        // unlike for the bare link below.
        var device = new BacnetDevice(link, 1234);
        var session = new BacnetSession(loopback);
        await session.StartAsync();
        await session.DiscoverAsync(None);
        return (device, session);
    }

    /// <summary>
    /// Every read goes to the analog-value setpoint on the first device discovered.
    /// </summary>
    private static Task<PropertyRead> Read(BacnetSession session, BacnetPropertyIds property) => session.ReadAsync(session.Devices[0], Setpoint, property, uint.MaxValue, None);

    [Fact]
    public async Task Discovery_names_the_device_and_lists_no_instance_outside_the_range()
    {
        var (device, session) = await Connect(new());
        using (device) using (session)
        {
            var found = Assert.Single(session.Devices);
            Assert.Equal((1234u, "Device stand-in 1234", "Stand-in Vendor", "BacnetDevice"), (found.Instance, found.Name, found.Vendor, found.Model));
        }
        // I-Ams that reach the session whatever it asked for, sent by hand: only the one within the range is listed.
        var (link, settings) = Loopback(new() { LowInstance = 1235, HighInstance = 1300, TimeoutMs = 250 });
        // No BacnetDevice wraps this link, so it has to be started by hand.
        link.Start();
        using (link) using (var ranged = new BacnetSession(settings))
        {
            await ranged.StartAsync();
            // Discovery is started without awaiting, so the I-Ams below arrive within its 1000 ms
            // window.
            var discovery = ranged.DiscoverAsync(None);
            // 1234 is below the range, 1300 equals the high limit and 1301 is above it, so only
            // 1300 shows that the range is inclusive.
            foreach (var instance in new uint[] { 1234, 1300, 1301 })
                link.Send(Npdu.Encode(null, false, new BacnetWriter().Raw(0x10, 0).ObjectId(12, false, new(BacnetObjectTypes.OBJECT_DEVICE, instance))
                    .Unsigned(2, false, 1476).Unsigned(9, false, 3).Unsigned(2, false, 999).ToArray()), new BacnetAddress(BacnetAddressTypes.IP, "127.0.0.1:" + settings.LocalPort));
            await discovery;
            Assert.Equal(1300u, Assert.Single(ranged.Devices).Instance);
        }
    }

    [Fact]
    public async Task Browse_truncates_at_the_limit_and_snapshots_name_value_units_or_status()
    {
        var (device, session) = await Connect(new() { ObjectLimit = 3 });
        using (device) using (session)
        {
            var steps = new List<int>();
            var browse = await session.BrowseAsync(session.Devices[0], (i, limit) => steps.Add(i), None);
            Assert.Equal((4u, true, "1 2 3"), (browse.AdvertisedCount, browse.Truncated, string.Join(" ", steps)));
            Assert.Equal([new(BacnetObjectTypes.OBJECT_DEVICE, 1234), Setpoint, new(BacnetObjectTypes.OBJECT_BINARY_VALUE, 1)], browse.Objects);
            var snapshot = await session.SnapshotAsync(session.Devices[0], Setpoint, None);
            // Units come back as the raw enumeration number, "62".
            Assert.Equal(("Supply setpoint", "21.5", "62", ""), (snapshot.Name, snapshot.PresentValue, snapshot.Units, snapshot.Status));
            // The device object has no Present_Value, so its value shows "—" and the device's
            // error lands in Status as "class / code".
            snapshot = await session.SnapshotAsync(session.Devices[0], browse.Objects[0], None); // no Present_Value
            Assert.Equal(("—", "ERROR_CLASS_PROPERTY / ERROR_CODE_UNKNOWN_PROPERTY"), (snapshot.PresentValue, snapshot.Status));
        }
    }

    [Fact]
    public async Task Read_gives_text_and_type_and_an_unknown_property_throws()
    {
        var (device, session) = await Connect(new());
        using (device) using (session)
        {
            var read = await Read(session, BacnetPropertyIds.PROP_PRESENT_VALUE);
            Assert.Equal(("21.5", "Real"), (read.Text, read.Type));
            var error = await Assert.ThrowsAsync<IOException>(() => Read(session, (BacnetPropertyIds)28));
            Assert.Contains("UNKNOWN_PROPERTY", error.Message);
        }
    }

    [Fact]
    public async Task Write_is_confirmed_declined_or_refused()
    {
        var (device, session) = await Connect(new());
        using (device) using (session)
        {
            WriteProposal? shown = null;
            // Instance 1 picks the writable analog value and any other instance picks the
            // read-only analog input. The confirm callback records the proposal and answers with
            // `yes`.
            Task<WriteResult> Write(uint instance, byte? priority, bool yes, uint index = uint.MaxValue) =>
                session.WriteWithConfirmationAsync(session.Devices[0], new(instance == 1 ? BacnetObjectTypes.OBJECT_ANALOG_VALUE : BacnetObjectTypes.OBJECT_ANALOG_INPUT, 1),
                    BacnetPropertyIds.PROP_PRESENT_VALUE, index, ValueCodec.Parse("Real", "30"), priority, p => Task.FromResult((shown = p) is not null && yes), None);

            var declined = await Write(1, 8, false);
            Assert.Equal((true, false, "21.5", "30"), (declined.Cancelled, declined.Acknowledged, shown!.Before.Text, shown.NewText));
            // Declining sends nothing, so the setpoint still reads 21.5.
            Assert.Equal("21.5", (await Read(session, BacnetPropertyIds.PROP_PRESENT_VALUE)).Text);
            var written = await Write(1, 8, true);
            Assert.Equal((true, false, "30"), (written.Acknowledged, written.OutcomeUncertain, written.ReadBack?.Text));

            // The device refuses with WRITE_ACCESS_DENIED; the result is neither cancelled nor
            // uncertain.
            var refused = await Write(0, null, true); // the analog-input's Present_Value is read-only
            Assert.Equal((false, false, false), (refused.Cancelled, refused.Acknowledged, refused.OutcomeUncertain));
            Assert.Contains("WRITE_ACCESS_DENIED", refused.Detail);

            // Resetting the recorded proposal lets the Null check show that priority 6 and index 0
            // are refused before any proposal is made.
            shown = null;
            await Assert.ThrowsAsync<ArgumentException>(() => Write(1, 6, true));
            await Assert.ThrowsAsync<ArgumentException>(() => Write(1, null, true, 0));
            Assert.Null(shown);
        }
    }

    [Fact]
    public async Task Mstp_discovers_and_reads_over_a_serial_pair()
    {
        // Removes links left by an earlier run so that the wait below sees new ones.
        File.Delete("COM8"); File.Delete("COM9");
        // Needs socat on the PATH. It links the two ends of a pty pair under the names COM8 and
        // COM9 in the working folder.
        using var socat = Process.Start("socat", "pty,raw,echo=0,link=COM8 pty,raw,echo=0,link=COM9");
        try
        {
            // Waits up to 50 × 100 ms, that is 5 seconds, for both links to appear.
            for (var i = 0; i < 50 && !(File.Exists("COM8") && File.Exists("COM9")); i++) await Task.Delay(100);
            using var device = new BacnetDevice(SerialTransport.Mstp("COM9", 38400, 1, 127, 1), 77);
            // BusSettingsConfirmed must be set because Validate refuses an unconfirmed bus, as
            // RuleTests shows.
            using var session = new BacnetSession(new() { Link = LinkKind.Mstp, SerialPort = "COM8", BusSettingsConfirmed = true, DiscoveryMs = 1000 });
            await session.StartAsync();
            await session.DiscoverAsync(None);
            var found = Assert.Single(session.Devices);
            Assert.Equal(("1", "Device stand-in 77", "21.5"), (found.AddressText, found.Name, (await Read(session, BacnetPropertyIds.PROP_PRESENT_VALUE)).Text));
        }
        finally { socat.Kill(); }
    }
}
