// Working replacement for the content helpers' networking names: the plug-in imports these namespaces and calls nothing in them.
namespace R2API.Networking
{
    public static class NetworkingAPI
    {
    }
}

namespace R2API.Networking.Interfaces
{
    public interface INetMessage
    {
    }
}
