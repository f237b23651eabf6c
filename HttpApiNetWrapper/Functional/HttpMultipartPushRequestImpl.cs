/*
 * Streams a multipart/mixed HTTP POST over a TcpConnection. The connect handler sends the request
 * headers and the first boundary, each SendMultipartMessage call writes a part followed by the
 * next boundary, and Terminate writes the closing boundary before the connection ends.
 */
using System;
using System.Diagnostics;

namespace HttpApiNetWrapper.Functional
{
    class HttpMultipartPushRequestImpl : TcpConnection, ISomethingWithGenericLog
    {
        private readonly string _boundary;

        public HttpMultipartPushRequestImpl(IGenericLog log, Uri uri)
            : base(new Config { uri, "https" == uri.Scheme, log })
        {
            // Format "N" gives 32 hex digits with no hyphens.
            _boundary = Guid.NewGuid().ToString("N");
        }

        protected override void HandleConnect()
        {
            string requestHeaders = "POST " + _uri.PathAndQuery + " HTTP/1.1\r\n";
            requestHeaders += string.Format("Host: {0}:{1}\r\n", _uri.DnsSafeHost, _uri.Port);
            requestHeaders += "User-Agent: HTTP Api Net Wrapper Client\r\n";
            requestHeaders += "Content-Type: multipart/mixed;boundary=" + _boundary + "\r\n";

            var str = requestHeaders + "\r\n--" + _boundary + "\r\n\r\n";

            var t = BeginSendText(str, null);
            // Waits until the headers and the first boundary are written before HandleConnect
            // returns.
            t.AsyncWaitHandle.WaitOne();
        }

        public void SendMultipartMessage(string message)
        {
            BeginSendText(message + "\r\n--" + _boundary + "\r\n\r\n", null);
        }

        public void Terminate()
        {
            DefaultLog.Trace(F.M());
            // The base termination runs from the send callback, after the write of the closing
            // boundary has completed or failed.
            BeginSendText("\r\n--" + _boundary + "--\r\n\r\n", delegate
            {
                base.Terminate();
            });
        }
    }
}
