/*
 * Defines bindable rows for BACnet devices, objects and properties, each deriving display strings
 * from the data it wraps. None of the property setters raise change events, so callers update the
 * data and then call Refresh to make bound views reread every property.
 */
using System.ComponentModel;
using System.IO.BACnet;
namespace Bacrelix;
/// <summary>
/// A null property name tells INotifyPropertyChanged listeners that all properties changed.
/// </summary>
public abstract class Row : INotifyPropertyChanged { public event PropertyChangedEventHandler? PropertyChanged; public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); }
public sealed class DeviceRow(ObleVo.Bacrelix.DeviceInfo device) : Row
{
    public ObleVo.Bacrelix.DeviceInfo Device { get; set; } = device;
    public string Name => !string.IsNullOrWhiteSpace(Device.Name) ? Device.Name : "Device " + Device.Instance;
    public string InstanceText => "Device · " + Device.Instance;
    public string Address => Device.AddressText;
    /// <summary>
    /// With Vendor empty, VendorId 5 and Model "X", this yields "Vendor ID 5 · X".
    /// </summary>
    public string VendorText => (Device.Vendor.Length>0 ? Device.Vendor : "Vendor ID "+Device.VendorId) + (Device.Model.Length>0 ? " · "+Device.Model : "");
    public string Warning => Device.DuplicateInstance ? Localization.Translate("Duplicate") : "";
}
public sealed class ObjectRow : Row
{
    public ObjectRow(BacnetObjectId id) { Id=id; Name=""; Value="—"; Units=""; Status=""; }
    public BacnetObjectId Id { get; }
    /// <summary>
    /// An analog-input object with instance 3 shows as "0:3 · analog_input".
    /// </summary>
    public string Identifier => ((uint)Id.type) + ":" + Id.instance + " · " + Id.type.ToString().Replace("OBJECT_","").ToLowerInvariant();
    public string Name { get; set; } public string Value { get; set; } public string Units { get; set; } public string Status { get; set; }
    /// <summary>
    /// All four fields are assigned before the single Refresh, so views never see a half-updated
    /// row.
    /// </summary>
    public void Set(ObleVo.Bacrelix.ObjectSnapshot snapshot) { Name=snapshot.Name; Value=snapshot.PresentValue; Units=snapshot.Units; Status=snapshot.Status; Refresh(); }
}
public sealed class PropertyRow(uint id, ObleVo.Bacrelix.PropertyRead read, string error="") : Row
{
    public uint Id { get; } = id;
    public ObleVo.Bacrelix.PropertyRead Read { get; set; } = read;
    public string Name => ((BacnetPropertyIds)Id).ToString().Replace("PROP_","").Replace('_','-').ToLowerInvariant();
    public string Type => Read?.Type ?? "—";
    /// <summary>
    /// When there is no read result, the error text passed in at construction is shown instead.
    /// </summary>
    public string Value => Read?.Text ?? error;
}
public record InterfaceChoice(string Ip, string Display)
{
    /// <summary>
    /// List controls display Display rather than the record's default text.
    /// </summary>
    public override string ToString() => Display;
}
