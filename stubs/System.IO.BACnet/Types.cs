// A stand-in for the BACnet library (namespace System.IO.BACnet), which no registry serves here: only the types
// and members that ObleVo.Bacrelix, Bacrelix and the device stand-in call, with the standard's numbers.
using System.Net;

namespace System.IO.BACnet;

public enum BacnetApplicationTags
{
    BACNET_APPLICATION_TAG_NULL, BACNET_APPLICATION_TAG_BOOLEAN, BACNET_APPLICATION_TAG_UNSIGNED_INT,
    BACNET_APPLICATION_TAG_SIGNED_INT, BACNET_APPLICATION_TAG_REAL, BACNET_APPLICATION_TAG_DOUBLE,
    BACNET_APPLICATION_TAG_OCTET_STRING, BACNET_APPLICATION_TAG_CHARACTER_STRING,
    BACNET_APPLICATION_TAG_ENUMERATED = 9, BACNET_APPLICATION_TAG_OBJECT_ID = 12
}
public enum BacnetObjectTypes { OBJECT_ANALOG_INPUT, OBJECT_ANALOG_VALUE = 2, OBJECT_BINARY_VALUE = 5, OBJECT_DEVICE = 8 }
public enum BacnetPropertyIds
{
    PROP_MODEL_NAME = 70, PROP_OBJECT_LIST = 76, PROP_OBJECT_NAME, PROP_PRESENT_VALUE = 85, PROP_UNITS = 117,
    PROP_VENDOR_NAME = 121, PROP_PROPERTY_LIST = 371
}
public enum BacnetSegmentations { SEGMENTATION_BOTH, SEGMENTATION_TRANSMIT, SEGMENTATION_RECEIVE, SEGMENTATION_NONE }
/// <summary>Already in bits 6-4, where a confirmed request carries it.</summary>
public enum BacnetMaxSegments { MAX_SEG16 = 0x40 }
public enum BacnetMaxAdpu { MAX_APDU480 = 3, MAX_APDU1476 = 5 }
public enum BacnetAddressTypes { IP, MSTP }
public enum BacnetPduTypes { PDU_TYPE_UNCONFIRMED_SERVICE_REQUEST = 0x10, PDU_TYPE_SIMPLE_ACK = 0x20, PDU_TYPE_COMPLEX_ACK = 0x30, PDU_TYPE_ERROR = 0x50, PDU_TYPE_REJECT = 0x60, PDU_TYPE_ABORT = 0x70 }
public enum BacnetConfirmedServices { SERVICE_CONFIRMED_READ_PROPERTY = 12, SERVICE_CONFIRMED_WRITE_PROP = 15 }
public enum BacnetErrorClasses { ERROR_CLASS_OBJECT = 1, ERROR_CLASS_PROPERTY }
public enum BacnetErrorCodes
{
    ERROR_CODE_INVALID_DATA_TYPE = 9, ERROR_CODE_UNKNOWN_OBJECT = 31, ERROR_CODE_UNKNOWN_PROPERTY,
    ERROR_CODE_WRITE_ACCESS_DENIED = 40, ERROR_CODE_INVALID_ARRAY_INDEX = 42
}

/// <summary>For IP, adr holds the four address octets and the port; for MS/TP, the MAC.</summary>
public sealed class BacnetAddress(BacnetAddressTypes type, ushort net, byte[]? adr)
{
    public BacnetAddressTypes type = type;
    public ushort net = net;
    public byte[]? adr = adr;
    /// <summary>A device behind a router: SNET and SADR of its replies, DNET and DADR of requests to it.</summary>
    public BacnetAddress? RoutedSource { get; set; }
    public BacnetAddress? RoutedDestination { get; set; }

    /// <summary>"ip:port".</summary>
    public BacnetAddress(BacnetAddressTypes type, string address) : this(type, 0, null)
    {
        var endPoint = IPEndPoint.Parse(address);
        adr = [.. endPoint.Address.GetAddressBytes(), (byte)(endPoint.Port >> 8), (byte)endPoint.Port];
    }

    public IPEndPoint EndPoint => new(new IPAddress(adr.AsSpan(0, 4)), adr![4] << 8 | adr[5]);
    /// <summary>The link address alone; the routed parts are the caller's to show.</summary>
    public string ToString(bool sourceOnly) => type == BacnetAddressTypes.IP ? EndPoint.ToString() : string.Join(":", adr ?? []);
    public override string ToString() => ToString(true);
}

public readonly record struct BacnetObjectId(BacnetObjectTypes type, uint instance)
{
    /// <summary>"type:instance" in numbers, as ValueCodec.ObjectId reads it back.</summary>
    public override string ToString() => (uint)type + ":" + instance;
}

public readonly record struct BacnetValue(BacnetApplicationTags Tag, object? Value)
{
    public BacnetValue(object? value) : this(value switch
    {
        null => BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL,
        bool => BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN,
        uint => BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT,
        int => BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT,
        float => BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL,
        double => BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE,
        string => BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING,
        byte[] => BacnetApplicationTags.BACNET_APPLICATION_TAG_OCTET_STRING,
        BacnetObjectId => BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID,
        _ => throw new ArgumentException("No application tag for " + value.GetType().Name)
    }, value) { }
}
