// Stand-in for WinRT's Windows.Foundation.TypedEventHandler, the event type of the device watcher
// and the HID device.
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
