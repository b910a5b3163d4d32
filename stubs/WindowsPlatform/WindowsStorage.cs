// Stand-in for WinRT's Windows.Storage.FileAccessMode.
namespace Windows.Storage;

public enum FileAccessMode
{
    Read = 0,
    ReadWrite = 1,
}
