// Stand-in for WinRT's Windows.Devices.Enumeration: the device watcher. There are no HID devices
// on this machine, so a started watcher never reports one.
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

public class DeviceInformation
{
    internal DeviceInformation()
    {
    }

    public string Id { get; } = string.Empty;

    public string Name { get; } = string.Empty;

    public static DeviceWatcher CreateWatcher(string aqsFilter) => new();
}

public class DeviceInformationUpdate
{
    internal DeviceInformationUpdate()
    {
    }

    public string Id { get; } = string.Empty;
}

public class DeviceWatcher
{
    internal DeviceWatcher()
    {
    }

    /// <summary>Never raised: no device matches on this machine.</summary>
    public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added { add { } remove { } }

    /// <summary>Never raised: no device was ever added.</summary>
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed { add { } remove { } }

    /// <summary>Never raised: no device was ever added.</summary>
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated { add { } remove { } }

    /// <summary>Starts watching; no device matches here, so Added is never raised.</summary>
    public void Start()
    {
    }

    public void Stop()
    {
    }
}
