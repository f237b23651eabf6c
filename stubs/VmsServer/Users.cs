// Stand-in for the video-management server: its users and groups (see README.md).
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace VmsServer
{
    public partial class StandInServer
    {
        private partial bool RouteUsers(Request request, string[] parts, int id, TcpClient client, NetworkStream stream)
        {
            return WriteJson(stream, new JObject(), 404);
        }
    }
}
