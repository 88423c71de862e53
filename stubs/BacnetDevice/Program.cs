// A stand-in for a BACnet device, to run the library against on this machine, over BACnet/IP
// (`-- IP PORT [INSTANCE]`) or MS/TP (`-- COMn [INSTANCE]`, MAC 1), on the BACnet stand-in's encoding.
// It serves a device object and three objects; there is no priority array: a write stores the value.
using System.IO.BACnet;
using static System.IO.BACnet.BacnetPropertyIds;

var mstp = args.Length > 0 && args[0].StartsWith("COM", StringComparison.OrdinalIgnoreCase);
IBacnetTransport transport = mstp ? SerialTransport.Mstp(args[0], 38400, 1, 127, 1)
    : new BacnetIpUdpProtocolTransport(int.Parse(args[1]), true, false, 1472, args[0], BacnetMaxAdpu.MAX_APDU1476);
using var device = new BacnetDevice(transport, args.Length > (mstp ? 1 : 2) ? uint.Parse(args[^1]) : 1234);
Console.WriteLine("BACnet device stand-in on " + string.Join(" ", args) + "; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);

public sealed class BacnetDevice : IDisposable
{
    private sealed record Property(List<BacnetValue> Values, bool Writable = false, bool Array = false);
    private readonly Dictionary<BacnetObjectId, Dictionary<BacnetPropertyIds, Property>> objects = [];
    private readonly IBacnetTransport transport;
    private readonly BacnetObjectId self;

    public BacnetDevice(IBacnetTransport transport, uint instance)
    {
        (this.transport, self) = (transport, new(BacnetObjectTypes.OBJECT_DEVICE, instance));
        Add(new(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1), "Supply setpoint", new(21.5f), true, 62);
        Add(new(BacnetObjectTypes.OBJECT_BINARY_VALUE, 1), "Fan enable", Enumerated(0), true, null);
        Add(new(BacnetObjectTypes.OBJECT_ANALOG_INPUT, 1), "Outdoor temperature", new(4.25f), false, 62);
        objects[self] = new()
        {
            [PROP_OBJECT_NAME] = new([new("Device stand-in " + instance)]),
            [PROP_VENDOR_NAME] = new([new("Stand-in Vendor")]),
            [PROP_MODEL_NAME] = new([new("BacnetDevice")]),
            [PROP_OBJECT_LIST] = new([new(self), .. objects.Keys.Select(id => new BacnetValue(id))], Array: true)
        };
        // Property_List leaves out Object_Name and itself, as the standard does.
        foreach (var properties in objects.Values)
            properties[PROP_PROPERTY_LIST] = new([.. properties.Keys.Where(p => p != PROP_OBJECT_NAME).Select(p => Enumerated((uint)p))], Array: true);
        transport.MessageReceived += Receive;
        transport.Start();
    }

    private static BacnetValue Enumerated(uint value) => new(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, value);

    private void Add(BacnetObjectId id, string name, BacnetValue presentValue, bool writable, uint? units)
    {
        objects[id] = new() { [PROP_OBJECT_NAME] = new([new(name)]), [PROP_PRESENT_VALUE] = new([presentValue], writable) };
        if (units is { } u) objects[id][PROP_UNITS] = new([Enumerated(u)]);
    }

    private void Receive(byte[] npdu, BacnetAddress source)
    {
        void Reply(BacnetWriter apdu) => transport.Send(Npdu.Encode(source, false, apdu.ToArray()), source);
        var i = Npdu.Decode(npdu, source);
        if (i < 0) return;
        if (npdu[i] == 0x10 && npdu[i + 1] == 8) // Who-Is: I-Am to the asker, when within the limits
        {
            var whoIs = new BacnetReader(npdu, i + 2);
            if (!whoIs.Is(0) || whoIs.Unsigned() <= self.instance && whoIs.Unsigned() >= self.instance)
                Reply(new BacnetWriter().Raw(0x10, 0).ObjectId(12, false, self).Unsigned(2, false, transport.MaxAdpu == BacnetMaxAdpu.MAX_APDU480 ? 480u : 1476u)
                    .Unsigned(9, false, (uint)BacnetSegmentations.SEGMENTATION_NONE).Unsigned(2, false, 999));
            return;
        }
        // Only ReadProperty (12) and WriteProperty (15) requests get an answer; any other
        // confirmed request is dropped silently, where a BACnet device would send a Reject or an
        // Error.
        if ((npdu[i] & 0xF0) != 0 || npdu[i + 3] is not (12 or 15)) return;
        byte invokeId = npdu[i + 2], service = npdu[i + 3];
        var request = new BacnetReader(npdu, i + 4);
        var id = request.ObjectId();
        var propertyId = (BacnetPropertyIds)request.Unsigned();
        uint? index = request.Is(2) ? request.Unsigned() : null;
        var property = objects.GetValueOrDefault(id)?.GetValueOrDefault(propertyId);
        BacnetErrorCodes? error = !objects.ContainsKey(id) ? BacnetErrorCodes.ERROR_CODE_UNKNOWN_OBJECT
            : property is null ? BacnetErrorCodes.ERROR_CODE_UNKNOWN_PROPERTY
            : index > (property.Array ? property.Values.Count : -1L) ? BacnetErrorCodes.ERROR_CODE_INVALID_ARRAY_INDEX
            : service == 15 ? Write(request, property) : null;
        if (error is { } code)
            Reply(new BacnetWriter().Raw(0x50, invokeId, service).Unsigned(9, false, (uint)(code == BacnetErrorCodes.ERROR_CODE_UNKNOWN_OBJECT ? BacnetErrorClasses.ERROR_CLASS_OBJECT : BacnetErrorClasses.ERROR_CLASS_PROPERTY)).Unsigned(9, false, (uint)code));
        else if (service == 15) Reply(new BacnetWriter().Raw(0x20, invokeId, 15));
        else
        {
            var ack = new BacnetWriter().Raw(0x30, invokeId, 12).ObjectId(0, true, id).Unsigned(1, true, (uint)propertyId);
            if (index is { } n) ack.Unsigned(2, true, n);
            ack.Open(3);
            foreach (var value in index switch { null => property!.Values, 0 => [new((uint)property!.Values.Count)], _ => [property!.Values[(int)index - 1]] }) ack.Value(value);
            Reply(ack.Close(3));
        }
    }

    /// <summary>Stores the value, or names the error.</summary>
    private static BacnetErrorCodes? Write(BacnetReader request, Property property)
    {
        request.Offset++; // opening tag 3
        var value = request.Value();
        if (!property.Writable) return BacnetErrorCodes.ERROR_CODE_WRITE_ACCESS_DENIED;
        if (value.Tag != property.Values[0].Tag) return BacnetErrorCodes.ERROR_CODE_INVALID_DATA_TYPE;
        property.Values[0] = value;
        return null;
    }

    public void Dispose() { transport.MessageReceived -= Receive; transport.Dispose(); }
}
