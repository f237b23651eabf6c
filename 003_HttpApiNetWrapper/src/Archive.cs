using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static HttpApiNetWrapper.EventHandlerHelpers;
using Newtonsoft.Json.Linq;
using HttpApiNetWrapper.Functional;


namespace HttpApiNetWrapper
{
    public class Archive
    {
        /// <summary>
        /// Asks the server for the channel's recording time range and reads the JSON body as a
        /// Boundary.
        /// </summary>
        public async Task<Boundary> GetBoundariesAsync()
        {
            var http = _server.HttpClient;
            using (var message = new HttpRequestMessage(HttpMethod.Get, $"/archive/{_channel.Id}/boundaries"))
            {
                // 10 seconds into the future
                var cancelTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var token = cancelTokenSource.Token;
                // The status code is not checked, so an error body is handed to the deserializer
                // as it stands.
                var responseMessage = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);

                var utf8Encoding = Encoding.UTF8;
                // The body is decoded as UTF-8 whatever charset the response declares.
                var endResultString = utf8Encoding.GetString(await responseMessage.Content.ReadAsByteArrayAsync());
                return JsonConvert.DeserializeObject<Boundary>(endResultString);        
            }
        }

        readonly ServerImpl _server;
        readonly ChannelImpl _channel;

        public IServerEx Server => _server;

        internal Archive(ServerImpl server, ChannelImpl channel)
        {
            _server = server;
            _channel = channel;
        }
    }
}
