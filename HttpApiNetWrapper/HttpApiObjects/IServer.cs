/*
 * A server resource exposing its name and its plain and HTTPS addresses.
 */
namespace HttpApiNetWrapper.HttpApiObjects
{
    public interface IServer : IResource
    {
        string Ip { get; }

        string HttpsIp { get; }

        string Name { get; }
    }

}
