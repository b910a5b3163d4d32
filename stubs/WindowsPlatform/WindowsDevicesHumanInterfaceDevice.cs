// Stand-in for WinRT's Windows.Devices.HumanInterfaceDevice: HID devices, their boolean controls
// and input/output reports. No HID device can be opened on this machine.
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Devices.HumanInterfaceDevice;

public enum HidReportType
{
    Input = 0,
    Output = 1,
}

public sealed class HidDevice : IDisposable
{
    private HidDevice()
    {
    }

    /// <summary>Never raised: no device is open here.</summary>
    public event TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs>? InputReportReceived { add { } remove { } }

    /// <summary>Opens a device by id; null, as Windows gives when the device cannot be opened.</summary>
    public static Task<HidDevice?> FromIdAsync(string deviceId, FileAccessMode accessMode) =>
        Task.FromResult<HidDevice?>(null);

    public IReadOnlyList<HidBooleanControlDescription> GetBooleanControlDescriptions(
        HidReportType reportType, ushort usagePage, ushort usageId) =>
        Array.Empty<HidBooleanControlDescription>();

    public HidOutputReport CreateOutputReport(ushort reportId) => new(reportId);

    public Task<uint> SendOutputReportAsync(HidOutputReport outputReport) => Task.FromResult(0u);

    public void Dispose()
    {
    }
}

public sealed class HidBooleanControlDescription
{
    public HidBooleanControlDescription(ushort reportId, ushort usageId)
    {
        ReportId = reportId;
        UsageId = usageId;
    }

    public ushort ReportId { get; }

    public ushort UsageId { get; }
}

public sealed class HidBooleanControl
{
    internal HidBooleanControl()
    {
    }

    public bool IsActive { get; set; }
}

public sealed class HidInputReportReceivedEventArgs
{
    public HidInputReportReceivedEventArgs(HidInputReport report)
    {
        Report = report;
    }

    public HidInputReport Report { get; }
}

/// <summary>An input report: the usages whose boolean controls are on in it.</summary>
public sealed class HidInputReport
{
    private readonly ushort[] _activeUsages;

    public HidInputReport(ushort id, params ushort[] activeUsages)
    {
        Id = id;
        _activeUsages = activeUsages;
    }

    public ushort Id { get; }

    public HidBooleanControl GetBooleanControlByDescription(HidBooleanControlDescription controlDescription)
        => new() { IsActive = _activeUsages.Contains(controlDescription.UsageId) };
}

public sealed class HidOutputReport
{
    internal HidOutputReport(ushort id)
    {
        Id = id;
    }

    public ushort Id { get; }

    public HidBooleanControl GetBooleanControlByDescription(HidBooleanControlDescription controlDescription) => new();
}
