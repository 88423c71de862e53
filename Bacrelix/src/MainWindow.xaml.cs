/*
 * Drives a BacnetSession from the window's controls. Settings() reads the form into a
 * ConnectionSettings and Show() writes one back, so JSON profiles pass through the form in both
 * directions. Connect replaces the session and hooks its trace and device events onto the window's
 * dispatcher. Picking a device browses its objects and snapshots each one, picking an object reads
 * its property list and then each property, and Write needs a device, an object and a property all
 * selected. Every handler runs through Run, which hands out the shared cancel token and turns any
 * exception into the status text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.BACnet;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ObleVo.Bacrelix;

namespace Bacrelix;

/// <summary>
/// One window over the library: connection and profiles, discovery, objects, properties, writing and the trace.
/// Every failure ends in the status line; one Cancel cancels the running operations.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Rows behind the Devices list. Found fills it, and Connect and Discover empty it first.
    /// </summary>
    private readonly ObservableCollection<DeviceRow> devices = [];
    /// <summary>
    /// Replaced on each Connect. While it is null, the Session property throws the translated
    /// NotConnected message, which Run shows.
    /// </summary>
    private BacnetSession? session;
    /// <summary>
    /// CancelClick swaps in a new source, so operations started afterwards get a live token while
    /// the ones already running keep the cancelled one.
    /// </summary>
    private CancellationTokenSource cancel = new();

    public MainWindow()
    {
        InitializeComponent();
        if (Localization.DiagnosticMode) Localization.Validate();
        // Offers every IPv4 unicast address of every interface, shown as "address · interface
        // name"; Show later matches LocalIp against the Ip text.
        Interface.ItemsSource = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => new InterfaceChoice(a.Address.ToString(), a.Address + " · " + n.Name))).ToArray();
        Baud.ItemsSource = new[] { 9600, 19200, 38400, 57600, 76800, 115200 };
        Kind.ItemsSource = ValueCodec.EditableKinds;
        for (var priority = 1; priority <= 16; priority++) Priority.Items.Add(priority);
        Priority.SelectedIndex = 0;
        LanguageBox.ItemsSource = Localization.Languages;
        // First throws if the saved language code is not among Localization.Languages. Setting the
        // selection here also raises LanguageChanged, which then does nothing because the code is
        // unchanged.
        LanguageBox.SelectedItem = Localization.Languages.First(l => l.Code == Localization.Language);
        Devices.ItemsSource = devices;
        // Fills the form with the values of a default ConnectionSettings.
        Show(new ConnectionSettings());
    }

    public void InitializeUpdater() => ObleVo.Updates.Updater.Initialize(this);

    private BacnetSession Session => session ?? throw new InvalidOperationException(Localization.Translate("NotConnected"));
    private void Say(string text) => Status.Text = text;
    /// <summary>
    /// Gives null when the dialog is closed without a file, so callers do nothing.
    /// </summary>
    private string? Pick(FileDialog dialog, string filter) { dialog.Filter = filter; return dialog.ShowDialog(this) == true ? dialog.FileName : null; }
    /// <summary>
    /// Trims the text and parses it with the invariant culture. Bad text throws FormatException and
    /// too large a value throws OverflowException, for example "300" into a byte; Run shows either
    /// one.
    /// </summary>
    private static T Number<T>(TextBox box) where T : IParsable<T> => T.Parse(box.Text.Trim(), CultureInfo.InvariantCulture);

    /// <summary>Runs one operation with the Cancel token; a cancellation or any failure goes to the status line.</summary>
    private async Task Run(Func<CancellationToken, Task> work)
    {
        // OperationCanceledException is caught first, so a cancel shows the Cancelled text rather
        // than an exception message.
        try { await work(cancel.Token); }
        catch (OperationCanceledException) { Say(Localization.Translate("Cancelled")); }
        catch (Exception ex) { Say(ex.Message); }
    }

    private void Show(ConnectionSettings s)
    {
        Link.SelectedIndex = (int)s.Link;
        // Leaves no interface selected when LocalIp is not one of this machine's current
        // addresses.
        Interface.SelectedItem = ((InterfaceChoice[])Interface.ItemsSource).FirstOrDefault(c => c.Ip == s.LocalIp);
        (LocalPort.Text, TargetIp.Text, TargetPort.Text, SerialPort.Text, Baud.SelectedItem, BusConfirmed.IsChecked) = (s.LocalPort + "", s.TargetIp, s.TargetPort + "", s.SerialPort, s.BaudRate, s.BusSettingsConfirmed);
        (Mac.Text, MaxMaster.Text, MaxInfoFrames.Text, Timeout.Text, Discovery.Text, Low.Text, High.Text, Limit.Text) =
            (s.SourceMac + "", s.MaxMaster + "", s.MaxInfoFrames + "", s.TimeoutMs + "", s.DiscoveryMs + "", s.LowInstance + "", s.HighInstance + "", s.ObjectLimit + "");
    }

    /// <summary>
    /// Any field that fails to parse throws before a ConnectionSettings exists. No baud rate
    /// selected gives 0, no interface gives "", and Link is cast straight from the selected index.
    /// </summary>
    private ConnectionSettings Settings() => new()
    {
        Link = (LinkKind)Link.SelectedIndex, LocalIp = (Interface.SelectedItem as InterfaceChoice)?.Ip ?? "",
        LocalPort = Number<int>(LocalPort), TargetIp = TargetIp.Text.Trim(), TargetPort = Number<int>(TargetPort),
        SerialPort = SerialPort.Text.Trim(), BaudRate = Baud.SelectedItem as int? ?? 0, SourceMac = Number<short>(Mac),
        MaxMaster = Number<byte>(MaxMaster), MaxInfoFrames = Number<byte>(MaxInfoFrames), BusSettingsConfirmed = BusConfirmed.IsChecked == true,
        TimeoutMs = Number<int>(Timeout), DiscoveryMs = Number<int>(Discovery), LowInstance = Number<int>(Low), HighInstance = Number<int>(High), ObjectLimit = Number<int>(Limit)
    };

    private async void ConnectClick(object sender, RoutedEventArgs e) => await Run(async token =>
    {
        // Settings are read before anything is torn down, so a typing error leaves the old session
        // and device list in place.
        var settings = Settings();
        session?.Dispose();
        session = null;
        devices.Clear();
        session = new BacnetSession(settings);
        // Both handlers queue their work with Dispatcher.InvokeAsync, so the bound lists change on
        // the window's thread whichever thread raises the event.
        session.Trace += line => Dispatcher.InvokeAsync(() => Log.Items.Add(line));
        session.DeviceFound += Found;
        await session.StartAsync(token);
        Say(Localization.Translate("Connected"));
    });

    private void Found(DeviceInfo device) => Dispatcher.InvokeAsync(() =>
    {
        // Matching on Key means a repeated announcement updates the existing row instead of adding
        // a second one.
        if (devices.FirstOrDefault(row => row.Device.Key == device.Key) is { } found) found.Device = device;
        else devices.Add(new DeviceRow(device));
        foreach (var row in devices) row.Refresh(); // the duplicate warning can change on every row
    });

    private async void SaveClick(object sender, RoutedEventArgs e) => await Run(token =>
    {
        // ToJson writes BusSettingsConfirmed as false (RuleTests checks this), so after loading an
        // MS/TP profile the box has to be ticked again.
        if (Pick(new SaveFileDialog(), "JSON|*.json") is { } file) { File.WriteAllText(file, Settings().ToJson()); Say(string.Format(Localization.Translate("Saved"), file)); }
        return Task.CompletedTask;
    });

    private async void LoadClick(object sender, RoutedEventArgs e) => await Run(token =>
    {
        // FromJson throws on out-of-range values, for example a baud rate of 4800 in RuleTests.
        // The form is then left as it was.
        if (Pick(new OpenFileDialog(), "JSON|*.json") is { } file) { Show(ConnectionSettings.FromJson(File.ReadAllText(file))); Say(string.Format(Localization.Translate("Loaded"), file)); }
        return Task.CompletedTask;
    });

    private async void DiscoverClick(object sender, RoutedEventArgs e) => await Run(token =>
    {
        // The list is emptied even when no session exists, because the Session getter only throws
        // afterwards.
        devices.Clear();
        return Session.DiscoverAsync(token);
    });

    private void CancelClick(object sender, RoutedEventArgs e) { cancel.Cancel(); cancel = new(); }

    private async void DeviceSelected(object sender, SelectionChangedEventArgs e)
    {
        if (Devices.SelectedItem is not DeviceRow device) return;
        // Each selection gets its own collection. A browse still running for a device picked
        // earlier keeps filling its old rows, which are no longer shown.
        var rows = new ObservableCollection<ObjectRow>();
        (Objects.ItemsSource, Properties.ItemsSource) = (rows, null);
        await Run(async token =>
        {
            var browse = await Session.BrowseAsync(device.Device, (i, limit) => Dispatcher.InvokeAsync(() => (Progress.Value, Progress.Maximum) = (i, limit)), token);
            foreach (var id in browse.Objects) rows.Add(new ObjectRow(id));
            // Truncation is reported with the count kept and the count advertised, for example 3
            // of 4 with ObjectLimit 3. Otherwise the status is cleared.
            Say(browse.Truncated ? string.Format(Localization.Translate("Truncated"), browse.Objects.Count, browse.AdvertisedCount) : "");
            // Snapshots run one object at a time and fill each row as they arrive.
            foreach (var row in rows) row.Set(await Session.SnapshotAsync(device.Device, row.Id, token));
        });
    }

    private async void ExportClick(object sender, RoutedEventArgs e) => await Run(token =>
    {
        // Nothing is exported while no object list has been shown, because ItemsSource is then
        // null.
        if (Objects.ItemsSource is IEnumerable<ObjectRow> rows && Pick(new SaveFileDialog(), "CSV|*.csv") is { } file)
        {
            var header = new[] { "Object", "Name", "Value", "Units", "Status" }.Select(Localization.Translate).ToArray();
            // The translated header goes first, and each field goes through ValueCodec.Csv, which
            // quotes fields and neutralises formula-like text.
            File.WriteAllLines(file, rows.Select(r => new[] { r.Identifier, r.Name, r.Value, r.Units, r.Status }).Prepend(header).Select(fields => string.Join(",", fields.Select(ValueCodec.Csv))));
            Say(string.Format(Localization.Translate("Saved"), file));
        }
        return Task.CompletedTask;
    });

    private async void ObjectSelected(object sender, SelectionChangedEventArgs e)
    {
        if (Devices.SelectedItem is not DeviceRow device || Objects.SelectedItem is not ObjectRow objectRow) return;
        var rows = new ObservableCollection<PropertyRow>();
        Properties.ItemsSource = rows;
        await Run(async token =>
        {
            var list = await Session.ReadAsync(device.Device, objectRow.Id, BacnetPropertyIds.PROP_PROPERTY_LIST, uint.MaxValue, token);
            // Each Property_List entry is converted to a property number and read on its own.
            foreach (var id in list.Values.Select(v => Convert.ToUInt32(v.Value)))
                try { rows.Add(new PropertyRow(id, await Session.ReadAsync(device.Device, objectRow.Id, (BacnetPropertyIds)id, uint.MaxValue, token))); }
                catch (Exception ex) when (ex is not OperationCanceledException) { rows.Add(new PropertyRow(id, null!, ex.Message)); }
        });
    }

    private void PropertySelected(object sender, SelectionChangedEventArgs e)
    {
        // Presets the value kind only when the property's type is one the editor can write.
        if (Properties.SelectedItem is PropertyRow row && ValueCodec.EditableKinds.Contains(row.Type)) Kind.SelectedItem = row.Type;
    }

    private async void WriteClick(object sender, RoutedEventArgs e) => await Run(async token =>
    {
        if (Devices.SelectedItem is not DeviceRow device || Objects.SelectedItem is not ObjectRow objectRow || Properties.SelectedItem is not PropertyRow row) return;
        // Parse throws FormatException or ArgumentException on bad input, and Run shows the
        // message before anything is sent.
        var value = ValueCodec.Parse(Kind.SelectedItem as string ?? "", NewValue.Text);
        byte? priority = Priority.SelectedIndex > 0 ? (byte)Priority.SelectedIndex : null;
        var result = await Session.WriteWithConfirmationAsync(device.Device, objectRow.Id, (BacnetPropertyIds)row.Id, uint.MaxValue, value, priority,
            proposal => Dispatcher.InvokeAsync(() => Confirm(proposal)).Task, token);
        Say(result.Detail);
        // When the session read the value back after writing, the row shows that read.
        if (result.ReadBack is { } read) { row.Read = read; row.Refresh(); }
    });

    /// <summary>
    /// Format arguments in order: device instance with address, object, property, current text, new
    /// text, then the priority or the translated "None".
    /// </summary>
    private bool Confirm(WriteProposal p) => MessageBox.Show(this, string.Format(Localization.Translate("WriteConfirm"), p.Device.Instance + " · " + p.Device.AddressText,
        p.Before.ObjectId, p.Before.PropertyId, p.Before.Text, p.NewText, p.Priority?.ToString() ?? Localization.Translate("None")),
        Localization.Translate("Write"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private async void LanguageChanged(object sender, SelectionChangedEventArgs e) => await Run(token =>
    {
        // The guard skips the selection that the constructor makes for the current language, so
        // startup neither saves nor refreshes.
        if (LanguageBox.SelectedItem is Localization.LanguageChoice choice && choice.Code != Localization.Language)
        {
            Localization.Set(choice.Code);
            Localization.Save();
            // Only device rows are refreshed, because they hold translated text such as the
            // duplicate warning.
            foreach (var row in devices) row.Refresh();
        }
        return Task.CompletedTask;
    });
}
