/*
 * Wraps one BACnet client, over UDP/IPv4 or MS/TP serial, to discover devices with Who-Is/I-Am,
 * read properties, walk a device's Object_List and make confirmed writes. Every read and write
 * goes through one semaphore, so at most one request of this session is in flight at a time. A
 * lifetime token is linked into each operation, so Dispose cancels waiting and running work. I-Am
 * replies are accepted only while discovery's collection window is open. After the window closes,
 * device names are read under a 15-second budget.
 */
using System.Collections.Concurrent;
using System.IO.BACnet;

namespace ObleVo.Bacrelix;

public sealed class BacnetSession : IDisposable
{
    private readonly BacnetClient client;
    private readonly ConnectionSettings settings;
    /// <summary>
    /// Serializes request/response exchanges: ReadAsync and WriteWithConfirmationAsync hold it, and
    /// ReadCore expects its caller to hold it already. It is not reentrant.
    /// </summary>
    private readonly SemaphoreSlim io = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into every public operation's token, so pending waits and
    /// requests end when the session is disposed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Keyed by DeviceInfo.Key rather than instance number, so two entries can share an instance;
    /// OnIam flags such pairs.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceInfo> devices = new();
    /// <summary>
    /// These int fields act as 0/1 flags changed through Interlocked or Volatile, so they are safe
    /// to touch from the I-Am callback thread.
    /// </summary>
    private int started;
    private int disposed;
    private int discovering;
    private int invokeCounter;

    public BacnetSession(ConnectionSettings settings, IBacnetTransport? transport = null)
    {
        settings.Validate();
        this.settings = settings;
        // A transport is built here only when the caller supplies none; the link kind selects UDP
        // or MS/TP settings.
        transport ??= settings.Link == LinkKind.Ipv4Bvlc
            ? new BacnetIpUdpProtocolTransport(settings.LocalPort, false, false, 1472, settings.LocalIp, BacnetMaxAdpu.MAX_APDU1476)
            : SerialTransport.Mstp(settings.SerialPort, settings.BaudRate, settings.SourceMac, settings.MaxMaster, settings.MaxInfoFrames);
        client = new BacnetClient(transport, settings.TimeoutMs, 1)
        { TransmitTimeout = settings.TimeoutMs, MaxSegments = BacnetMaxSegments.MAX_SEG16, WritePriority = 0 };
        // The handler stays attached for the session's life and is removed in Dispose.
        client.OnIam += OnIam;
    }

    /// <summary>
    /// Maps the running counter into 1–255 and skips 0: counter values 1, 255 and 256 give invoke
    /// IDs 1, 255 and 1.
    /// </summary>
    private byte NextInvoke() => (byte)((Interlocked.Increment(ref invokeCounter) - 1) % 255 + 1);

    public event Action<DeviceInfo>? DeviceFound;
    public event Action<string>? Trace;
    /// <summary>
    /// Returns a sorted array copy, so callers can iterate it while OnIam keeps adding entries.
    /// </summary>
    public IReadOnlyList<DeviceInfo> Devices => devices.Values.OrderBy(d => d.Instance).ToArray();
    public ConnectionSettings Settings => settings;

    public async Task StartAsync(CancellationToken token = default)
    {
        // Only the first call starts the client; later calls return at once, even if that first
        // start is still running.
        if (Interlocked.Exchange(ref started, 1) != 0) return;
        // A failed start disposes the whole session before rethrowing, so this instance cannot be
        // started again.
        try
        {
            await Task.Run(client.Start, token).ConfigureAwait(false);
            Trace?.Invoke("CONNECTED · " + (settings.Link == LinkKind.Ipv4Bvlc
                ? settings.LocalIp + ":" + settings.LocalPort + " UDP"
                : settings.SerialPort + " / " + settings.BaudRate + " / MAC " + settings.SourceMac));
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Deep-copies the address, including its byte array and routed source and destination, so the
    /// stored DeviceInfo does not share those objects with the address passed in.
    /// </summary>
    private static BacnetAddress Copy(BacnetAddress a) => new(a.type, a.net, a.adr is null ? null : a.adr.ToArray())
    { RoutedSource = a.RoutedSource is null ? null : Copy(a.RoutedSource), RoutedDestination = a.RoutedDestination is null ? null : Copy(a.RoutedDestination) };

    private void OnIam(BacnetClient sender, BacnetAddress address, uint id, uint maxApdu, BacnetSegmentations segmentation, ushort vendor)
    {
        // Drops replies outside the discovery window, above instance 4194302, outside the
        // configured range, or once 256 devices are held.
        if (Volatile.Read(ref discovering) == 0 || id > 4194302 || id < settings.LowInstance || id > settings.HighInstance || devices.Count >= 256) return;
        var device = new DeviceInfo(id, Copy(address), maxApdu, vendor, segmentation);
        // A repeated I-Am for a key already held is ignored, so DeviceFound fires once per key
        // during collection.
        if (!devices.TryAdd(device.Key, device)) return;
        // Marks both the new entry and every earlier entry with the same instance but a different
        // key.
        foreach (var other in devices.Values.Where(d => d.Instance == id && d.Key != device.Key)) other.DuplicateInstance = device.DuplicateInstance = true;
        DeviceFound?.Invoke(device);
    }

    public async Task DiscoverAsync(CancellationToken token)
    {
        // A second concurrent discovery fails immediately instead of waiting for the first.
        if (Interlocked.Exchange(ref discovering, 1) != 0) throw new InvalidOperationException("Discovery is already running.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        try
        {
            // Earlier results are discarded, so DeviceInfo objects from a previous run are no
            // longer in Devices.
            devices.Clear();
            // Unicast is used only for IPv4 with a target IP set; otherwise a null destination
            // means local broadcast.
            var destination = settings.Link == LinkKind.Ipv4Bvlc && settings.TargetIp.Length > 0 ? new BacnetAddress(BacnetAddressTypes.IP, settings.TargetIp + ":" + settings.TargetPort) : null;
            Trace?.Invoke("WHO-IS · " + (destination?.ToString() ?? "local broadcast") + " · " + settings.LowInstance + "–" + settings.HighInstance);
            await Task.Run(() => client.WhoIs(settings.LowInstance, settings.HighInstance, destination), linked.Token).ConfigureAwait(false);
            // This delay is the collection window. The finally block below closes it even on
            // cancellation, so late I-Am replies are dropped.
            await Task.Delay(settings.DiscoveryMs, linked.Token).ConfigureAwait(false);
        }
        finally { Volatile.Write(ref discovering, 0); }
        // Naming inherits caller and lifetime cancellation and is also capped at 15 seconds.
        using var naming = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
        naming.CancelAfter(TimeSpan.FromSeconds(15));
        // The catch filter swallows only the 15-second budget; cancellation by the caller or by
        // Dispose still propagates.
        try
        {
            foreach (var device in Devices)
            {
                naming.Token.ThrowIfCancellationRequested();
                var oid = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, device.Instance);
                // Each name goes through ReadAsync and the semaphore one at a time; a failed read
                // becomes an empty string.
                device.Name = await OptionalText(device, oid, BacnetPropertyIds.PROP_OBJECT_NAME, naming.Token).ConfigureAwait(false);
                device.Vendor = await OptionalText(device, oid, BacnetPropertyIds.PROP_VENDOR_NAME, naming.Token).ConfigureAwait(false);
                device.Model = await OptionalText(device, oid, BacnetPropertyIds.PROP_MODEL_NAME, naming.Token).ConfigureAwait(false);
                // Raised a second time for the same device, now with names filled in.
                DeviceFound?.Invoke(device);
            }
        }
        catch (OperationCanceledException) when (!linked.IsCancellationRequested)
        { Trace?.Invoke("Device naming budget reached; remaining names can be read after selecting a device."); }
        Trace?.Invoke("DISCOVERY COMPLETE · " + devices.Count);
    }

    /// <summary>
    /// Reads the whole property (index uint.MaxValue, shown without brackets in the trace).
    /// Cancellation is rethrown and any other failure yields "".
    /// </summary>
    private async Task<string> OptionalText(DeviceInfo device, BacnetObjectId oid, BacnetPropertyIds property, CancellationToken token)
    { try { return (await ReadAsync(device, oid, property, uint.MaxValue, token).ConfigureAwait(false)).Text; } catch (OperationCanceledException) { throw; } catch { return ""; } }

    public async Task<PropertyRead> ReadAsync(DeviceInfo device, BacnetObjectId oid, BacnetPropertyIds property, uint index, CancellationToken token)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        // Waiting with the linked token lets Dispose release callers queued on the semaphore.
        await io.WaitAsync(linked.Token).ConfigureAwait(false);
        try { return await ReadCore(device, oid, property, index, linked.Token).ConfigureAwait(false); }
        finally { io.Release(); }
    }

    private async Task<PropertyRead> ReadCore(DeviceInfo device, BacnetObjectId oid, BacnetPropertyIds property, uint index, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Per-read deadline is three times TimeoutMs, capped at 30 s: 3000 ms gives 9000 ms and
        // 15000 ms gives 30000 ms.
        deadline.CancelAfter(Math.Min(30000, settings.TimeoutMs * 3));
        var values = await Task.Run(() => client.ReadPropertyAsync(device.Address, oid, property, NextInvoke(), index, deadline.Token), deadline.Token).ConfigureAwait(false);
        if (values.Count > 10000) throw new InvalidDataException("Response contains too many values.");
        Trace?.Invoke("READ · " + device.AddressText + " · " + oid + " · " + property + (index == uint.MaxValue ? "" : "[" + index + "]"));
        return new PropertyRead(oid, property, index, values.ToArray());
    }

    public async Task<BrowseResult> BrowseAsync(DeviceInfo device, Action<int, int>? progress, CancellationToken token)
    {
        var self = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, device.Instance);
        // In BACnet, index 0 of an array property returns its element count, which must be one
        // unsigned value.
        var length = await ReadAsync(device, self, BacnetPropertyIds.PROP_OBJECT_LIST, 0, token).ConfigureAwait(false);
        if (length.Values.Count != 1 || length.Values[0].Tag != BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT) throw new InvalidDataException("Invalid Object_List length.");
        var count = Convert.ToUInt32(length.Values[0].Value);
        // For example, count 500 with ObjectLimit 200 reads indexes 1–200 and reports the list as
        // truncated.
        var limit = (int)Math.Min(count, (uint)settings.ObjectLimit);
        var result = new List<BacnetObjectId>();
        var seen = new HashSet<BacnetObjectId>();
        // Each element is a separate ReadAsync, so other reads can interleave between elements.
        for (uint i = 1; i <= limit; i++)
        {
            token.ThrowIfCancellationRequested();
            var item = await ReadAsync(device, self, BacnetPropertyIds.PROP_OBJECT_LIST, i, token).ConfigureAwait(false);
            if (item.Values.Count != 1 || item.Values[0].Value is not BacnetObjectId oid || oid.instance > 4194302) throw new InvalidDataException("Invalid Object_List item.");
            // Duplicate object IDs are dropped, but progress still counts every index read.
            if (seen.Add(oid)) result.Add(oid);
            progress?.Invoke((int)i, limit);
        }
        return new BrowseResult(count, result, count > limit);
    }

    /// <summary>
    /// Name and units failures become empty strings; a present-value failure leaves value "—" and
    /// puts the error message in status.
    /// </summary>
    public async Task<ObjectSnapshot> SnapshotAsync(DeviceInfo device, BacnetObjectId oid, CancellationToken token)
    {
        var name = await OptionalText(device, oid, BacnetPropertyIds.PROP_OBJECT_NAME, token).ConfigureAwait(false);
        string value = "—", status = "";
        try { value = (await ReadAsync(device, oid, BacnetPropertyIds.PROP_PRESENT_VALUE, uint.MaxValue, token).ConfigureAwait(false)).Text; }
        catch (OperationCanceledException) { throw; } catch (Exception ex) { status = ex.Message; }
        var units = await OptionalText(device, oid, BacnetPropertyIds.PROP_UNITS, token).ConfigureAwait(false);
        return new ObjectSnapshot(oid, name, value, units, status);
    }

    public async Task<WriteResult> WriteWithConfirmationAsync(DeviceInfo device, BacnetObjectId oid, BacnetPropertyIds property, uint index, BacnetValue value, byte? priority, Func<WriteProposal, Task<bool>> confirm, CancellationToken token)
    {
        // Argument checks run before the semaphore is taken, so bad input never blocks other
        // requests.
        ArgumentNullException.ThrowIfNull(confirm); ValueCodec.ValidatePriority(priority);
        if (index == 0) throw new ArgumentException("Array length (index 0) cannot be changed with the scalar editor.");
        if (!ValueCodec.EditableKinds.Contains(ValueCodec.Kind(value.Tag))) throw new ArgumentException("Unsupported write type.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        // The lock is held across read, confirm callback, write and read-back. A confirm callback
        // that calls ReadAsync on this session would wait until cancelled.
        await io.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var read = await ReadCore(device, oid, property, index, linked.Token).ConfigureAwait(false);
            if (read.Values.Count != 1 || !ValueCodec.EditableKinds.Contains(read.Type)) throw new ArgumentException("Select one scalar property or an individual array element.");
            var proposal = new WriteProposal(device, read, value, priority);
            // Rough encoded size of the value: string bytes + 8, octets + 5, anything else 9.
            int apduBytes = value.Value switch
            {
                string s => System.Text.Encoding.UTF8.GetByteCount(s) + 8,
                byte[] octets => octets.Length + 5,
                _ => 9
            };
            // Adds 24 bytes of overhead. A 40-byte UTF-8 string gives 48 + 24 = 72, so it is
            // rejected when MaxApdu is 1–71; MaxApdu 0 skips the check.
            if (device.MaxApdu > 0 && apduBytes + 24 > device.MaxApdu) throw new ArgumentException("Value exceeds the device's advertised APDU size.");
            // A declined proposal returns with nothing sent.
            if (!await confirm(proposal).ConfigureAwait(false)) return new WriteResult(true, false, false, null, "Cancelled before sending.");
            linked.Token.ThrowIfCancellationRequested();
            // The handler records an error only for this write's invoke ID and the WriteProperty
            // service, ignoring other requests' errors.
            var writeInvoke = NextInvoke(); string? rejection = null;
            void Handler(BacnetClient sender, BacnetAddress address, BacnetPduTypes type, BacnetConfirmedServices service, byte id, BacnetErrorClasses errorClass, BacnetErrorCodes errorCode, byte[] buffer, int offset, int length)
            { if (id == writeInvoke && service == BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROP) rejection = errorClass + " / " + errorCode; }
            // Attached only for the write and removed in finally. If the device returned an error,
            // the result carries its class and code; otherwise it carries the exception message.
            // The write is never retried.
            client.OnError += Handler;
            try
            { await Task.Run(() => client.WritePropertyAsync(device.Address, oid, property, new[] { value }, writeInvoke, priority ?? 0, index, linked.Token), linked.Token).ConfigureAwait(false); }
            catch (Exception ex)
            { Trace?.Invoke("WRITE NOT CONFIRMED · no automatic retry · " + ex.Message); return new WriteResult(false, false, rejection is null, null, rejection ?? ex.Message); }
            finally { client.OnError -= Handler; }
            Trace?.Invoke("WRITE ACK · " + device.AddressText + " · " + oid + " · " + property + " · priority " + (priority?.ToString() ?? "None"));
            // Read-back runs under the same lock. Its failure still reports the write as
            // acknowledged.
            try { var confirmed = await ReadCore(device, oid, property, index, linked.Token).ConfigureAwait(false); return new WriteResult(false, true, false, confirmed, "Acknowledged; read-back is the effective property value, not proof that this priority won."); }
            catch (Exception ex) { return new WriteResult(false, true, false, null, "Acknowledged; read-back failed: " + ex.Message); }
        }
        finally { io.Release(); }
    }

    public void Dispose()
    {
        // Makes Dispose idempotent.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancelling first ends waiting and running operations; clearing the flag stops further
        // I-Am replies from being accepted.
        lifetime.Cancel(); Volatile.Write(ref discovering, 0);
        // Unsubscribes before disposing the client, so no I-Am callback reaches a disposed
        // session.
        client.OnIam -= OnIam; client.Dispose();
    }
}
