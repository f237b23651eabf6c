/*
 * Holds one batch of received message buffers together with the response's content headers and a
 * Last flag.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace HttpApiNetWrapper.Functional
{
    public class GetMessagesResult
    {
        public HttpContentHeaders ResponseHeaders;

        public List<BufferPointer> Messages;

        public bool Last = false;


        public override string ToString()
        {
            return $"{Messages.Count} messages";
        }
    }
}
