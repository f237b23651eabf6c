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
        /// Boundary; null when the server answers with an error status.
        /// </summary>
        public async Task<Boundary> GetBoundariesAsync()
        {
            var http = _server.HttpClient;
            using (var message = new HttpRequestMessage(HttpMethod.Get, $"/archive/{_channel.Id}/boundaries"))
            // 10 seconds into the future
            using (var cancelTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            using (var responseMessage = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancelTokenSource.Token))
            {
                if (!responseMessage.IsSuccessStatusCode)
                    return null;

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
