// The device files name this namespace; nothing in it is called.
namespace SOLNOTEC.SDK.Socket
{
    internal static class SDKSocket { }
}
