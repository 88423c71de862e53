// Part of the stand-in for the BACnet library: Who-Is and I-Am, ReadProperty and WriteProperty, each reply
// matched to its request by invoke id.
using System.Collections.Concurrent;

namespace System.IO.BACnet;

/// <summary>
/// Confirmed calls encode their parameters with BacnetWriter, wrap them with Npdu.Encode and send
/// them through the transport, then wait on a completion source stored under the invoke id. Receive
/// is hooked to the transport by Start; it completes that source with the reply buffer and the
/// offset past the ack header, or fails it with an IOException on Error, Reject or Abort. After
/// each timeout the request is sent again until the retries are spent, and the entry is removed
/// however the call ends.
/// </summary>
public sealed class BacnetClient(IBacnetTransport transport, int timeout, int retries) : IDisposable
{
    public delegate void IamHandler(BacnetClient sender, BacnetAddress address, uint deviceId, uint maxApdu, BacnetSegmentations segmentation, ushort vendorId);
    public delegate void ErrorHandler(BacnetClient sender, BacnetAddress address, BacnetPduTypes type, BacnetConfirmedServices service, byte invokeId, BacnetErrorClasses errorClass, BacnetErrorCodes errorCode, byte[] buffer, int offset, int length);
    public event IamHandler? OnIam;
    /// <summary>Raised for an Error PDU before the waiting call fails.</summary>
    public event ErrorHandler? OnError;
    public int TransmitTimeout { get; set; }
    public BacnetMaxSegments MaxSegments { get; set; }
    /// <summary>Written when a call passes priority 0; 0 here too leaves the field out.</summary>
    public byte WritePriority { get; set; }
    private readonly ConcurrentDictionary<byte, TaskCompletionSource<(byte[], int)>> pending = new();

    public void Start() { transport.MessageReceived += Receive; transport.Start(); }

    /// <summary>To the local broadcast when <paramref name="receiver"/> is null; negative limits send none.</summary>
    public void WhoIs(int low, int high, BacnetAddress? receiver)
    {
        var apdu = new BacnetWriter().Raw(0x10, 8);
        if (low >= 0 && high >= 0) apdu.Unsigned(0, true, (uint)low).Unsigned(1, true, (uint)high);
        transport.Send(Npdu.Encode(receiver, false, apdu.ToArray()), receiver);
    }

    /// <summary>uint.MaxValue as <paramref name="arrayIndex"/> asks for no index.</summary>
    public async Task<IList<BacnetValue>> ReadPropertyAsync(BacnetAddress address, BacnetObjectId objectId, BacnetPropertyIds propertyId, byte invokeId, uint arrayIndex, CancellationToken token)
    {
        var (buffer, offset) = await Confirmed(address, invokeId, BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROPERTY, Property(objectId, propertyId, arrayIndex), token).ConfigureAwait(false);
        var ack = new BacnetReader(buffer, offset);
        ack.ObjectId(); ack.Unsigned();
        if (ack.Is(2)) ack.Unsigned();
        ack.Offset++; // opening tag 3
        var values = new List<BacnetValue>();
        while (ack.More && !ack.At(0x3F)) values.Add(ack.Value());
        return values;
    }

    public async Task WritePropertyAsync(BacnetAddress address, BacnetObjectId objectId, BacnetPropertyIds propertyId, IEnumerable<BacnetValue> values, byte invokeId, byte priority, uint arrayIndex, CancellationToken token)
    {
        var request = Property(objectId, propertyId, arrayIndex).Open(3);
        foreach (var value in values) request.Value(value);
        request.Close(3);
        if (priority == 0) priority = WritePriority;
        if (priority != 0) request.Unsigned(4, true, priority);
        await Confirmed(address, invokeId, BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROP, request, token).ConfigureAwait(false);
    }

    private static BacnetWriter Property(BacnetObjectId objectId, BacnetPropertyIds propertyId, uint arrayIndex)
    {
        var request = new BacnetWriter().ObjectId(0, true, objectId).Unsigned(1, true, (uint)propertyId);
        return arrayIndex == uint.MaxValue ? request : request.Unsigned(2, true, arrayIndex);
    }

    /// <summary>Each try waits the timeout; then the request goes again, as often as retries allows.</summary>
    private async Task<(byte[], int)> Confirmed(BacnetAddress address, byte invokeId, BacnetConfirmedServices service, BacnetWriter parameters, CancellationToken token)
    {
        var npdu = Npdu.Encode(address, true, [0, (byte)((int)MaxSegments | (int)transport.MaxAdpu), invokeId, (byte)service, .. parameters.ToArray()]);
        var reply = pending[invokeId] = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                transport.Send(npdu, address);
                try { return await reply.Task.WaitAsync(TimeSpan.FromMilliseconds(timeout), token).ConfigureAwait(false); }
                catch (TimeoutException) when (attempt < retries) { }
            }
        }
        finally { pending.TryRemove(invokeId, out _); }
    }

    private void Receive(byte[] npdu, BacnetAddress source)
    {
        var i = Npdu.Decode(npdu, source);
        if (i < 0) return;
        var type = (BacnetPduTypes)(npdu[i] & 0xF0);
        var reader = new BacnetReader(npdu, i + 2);
        if (type == BacnetPduTypes.PDU_TYPE_UNCONFIRMED_SERVICE_REQUEST && npdu[i + 1] == 0)
            OnIam?.Invoke(this, source, reader.ObjectId().instance, reader.Unsigned(), (BacnetSegmentations)reader.Unsigned(), (ushort)reader.Unsigned());
        if (type < BacnetPduTypes.PDU_TYPE_SIMPLE_ACK || !pending.TryGetValue(npdu[i + 1], out var reply)) return;
        if (type is BacnetPduTypes.PDU_TYPE_SIMPLE_ACK or BacnetPduTypes.PDU_TYPE_COMPLEX_ACK) reply.TrySetResult((npdu, i + 3));
        else if (type == BacnetPduTypes.PDU_TYPE_ERROR)
        {
            reader.Offset++;
            var (errorClass, errorCode) = ((BacnetErrorClasses)reader.Unsigned(), (BacnetErrorCodes)reader.Unsigned());
            OnError?.Invoke(this, source, type, (BacnetConfirmedServices)npdu[i + 2], npdu[i + 1], errorClass, errorCode, npdu, i, npdu.Length - i);
            reply.TrySetException(new IOException(errorClass + " / " + errorCode));
        }
        else reply.TrySetException(new IOException(type.ToString()[9..] + " · reason " + npdu[i + 2])); // Reject, Abort
    }

    public void Dispose() { transport.MessageReceived -= Receive; transport.Dispose(); }
}
