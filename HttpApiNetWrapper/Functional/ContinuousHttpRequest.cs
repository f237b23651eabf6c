/*
 * Sends one HTTP/1.1 request over the TCP connection of the TcpConnection base, parses the
 * response status line and headers by hand, then passes body bytes to subclasses as they arrive.
 * SendRequestImpl posts a receive and writes the request. Each OnReceive runs
 * ProcessReceiveBuffer, which parses headers once and then routes bytes to ProcessMultipart or
 * ProcessChunked. The ReadControl it gets back decides whether to read again, resend or finish. A
 * 401 carrying a WWW-Authenticate challenge adds one Digest Authorization header and resends.
 * Callers block on the headers or finished events until FinishRequest or _permanentCancel releases
 * them.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using HttpApiNetWrapper.HttpApiObjects;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;

namespace HttpApiNetWrapper.Functional
{
    /// <summary>
    /// Returned by the body parsers to OnReceive: whether to keep reading, how many bytes are
    /// already held (the next read writes after them), and how many more bytes are wanted.
    /// </summary>
    public class ReadControl
    {
        public bool NeedMoreData { get; }
        public int Offset { get; }
        public int BytesToRead { get; }

        /// <summary>
        /// The video parser stores its per-call message counter here.
        /// </summary>
        public int DebugField { get; set; }

        public ReadControl(bool needMoreData = true, int offset = 0, int bytesToRead = 0)
        {
            NeedMoreData = needMoreData;
            Offset = offset;
            BytesToRead = bytesToRead;
        }
    }

    public abstract class ContinuousHttpRequest: TcpConnection, IDisposable
    {
        /// <summary>
        /// Set by FinishRequest, which runs on every way the request can end: Dispose, OnError, a
        /// zero read, a parse exception or a parser that needs no more data.
        /// </summary>
        public ManualResetEvent FinishedEvent {
            get {
                return _requestFinishedEvent;
            }
        }

        /// <summary>
        /// Filled through the Add overloads, so collection-initializer syntax works. Location and
        /// PathAndQuery must be set because the constructor reads them. PermanentCancel and
        /// PostData may stay null.
        /// </summary>
        public class Config : CanBeConfiguredFromFactory
        {
            public void Add(string pathAndQuery) {
                this.PathAndQuery = pathAndQuery;
            }
            public void Add(HttpApiLocation location) {
                this.Location = location;
            }
            public void Add(CancellationTokenSource permanentCancel) {
                this.PermanentCancel = permanentCancel;
            }
            public HttpApiLocation Location { get; private set; }
            public CancellationTokenSource PermanentCancel { get; private set; }
            public string PathAndQuery { get; private set; }
            public string PostData { get; set; }
        }
        
        /// <summary>
        /// Header holds until a non-401 response's headers are parsed; after a 401 the state stays
        /// Header so the resent request's reply is parsed afresh.
        /// </summary>
        private enum ReadState
        {
            Header = 1,
            Content = 2
        }

        /// <summary>
        /// Headers excludes the status line, and Clear leaves Data untouched.
        /// </summary>
        private struct InternalResponse
        {
            public int StatusCode;
            public int HeaderDataSize;
            public string HttpHeader;
            public string[] Headers;
            public byte[] Data;

            public void Clear()
            {
                this.StatusCode = 0;
                this.HeaderDataSize = 0;
                this.HttpHeader = null;
                this.Headers = new string[0];
            }
        }

        /// <summary>
        /// Copy handed to callers; GetResponseHeaders always returns it with Data null, since body
        /// bytes go to the subclasses.
        /// </summary>
        public struct HttpResponse
        {
            public int StatusCode;            
            public string[] Headers;
            public byte[] Data;
            public int HeadersSize;
            public string MaybeResponseHeaderValue(string header) {
                return MaybeHeaderValue(this.Headers, header);
            }
            public string DataAsUtf8Text {
                get {
                    return System.Text.Encoding.UTF8.GetString(Data);
                }
            }
        }
        
        private readonly HttpApiLocation _locationConfig;
        /// <summary>
        /// Guards the one-time GetResponseHeaders call and gates the data copy in FinishRequest.
        /// </summary>
        private readonly Once _once;
        private string _method;
        private readonly string _requestPostData;        
        protected readonly ManualResetEvent _requestFinishedEvent;
        private readonly ManualResetEvent _headersReceivedEvent;        
        private readonly CancellationTokenSource _permanentCancel;

        /// <summary>
        /// Set by OnHeaders after a 401; OnReceive consumes it to resend instead of reading again.
        /// </summary>
        private bool _resend;
        private string _requestHeaders;
        private bool _headersRemovedFromBuffer;
        private bool _haveContentLength;
        private int _contentLength;
        /// <summary>
        /// Holds "\r\n--" + boundary + "\r\n\r\n"; the field without CrLf drops the leading CRLF. A
        /// non-null value selects multipart parsing.
        /// </summary>
        protected string _multipartBoundary;
        protected string _multipartBoundaryWithoutCrLf;
        private bool _isChunked;
        private ReadState _httpReadState;
        private InternalResponse _internalResponse;
        private Config _config;

        /// <summary>
        /// The base connection is configured from the location URI, HTTPS flag, factory and log.
        /// When no PermanentCancel is supplied a private source is made, so Dispose and EnsureWait
        /// still have a token.
        /// </summary>
        protected ContinuousHttpRequest(Config cf)
            : base(new NetworkStreamProvider.Config { cf.Location.CreateUri(cf.PathAndQuery), cf.Location.UseHttps, cf.Factory, cf.OverrideLog })
        {
            _config = cf;
            _locationConfig = cf.Location;
            _once = new Once();
            _requestPostData = cf.PostData;
            _headersReceivedEvent = new ManualResetEvent(false);
            _requestFinishedEvent = new ManualResetEvent(false);
            _permanentCancel = cf.PermanentCancel ?? new CancellationTokenSource();
            _method = "GET";
            _httpReadState = ReadState.Header;
        }

        /// <summary>
        /// Cancelling first wakes any EnsureWait with OperationCanceledException before the
        /// finished event is set. A PermanentCancel passed in Config is cancelled too, so every
        /// other holder of that source sees it.
        /// </summary>
        public void Dispose() {
            this._permanentCancel.Cancel();
            FinishRequest(new byte[0]);
            this.Terminate();
        }

        /// <summary>
        /// Finishing with an empty buffer releases anyone blocked on the finished event.
        /// </summary>
        protected override void OnError(Exception ex)
        {
            DefaultLog.Trace(LF2.Func<ContinuousHttpRequest>(this));
            FinishRequest(new byte[0]);
        }
        
        protected override void HandleConnect()
        {
        }

        /// <summary>
        /// The cancel handle is appended last, so WaitAny returning args.Length means cancellation.
        /// With two handles, 0 or 1 is returned normally and 2 throws. WaitAny reports the lowest
        /// signalled index, so a set event wins over a simultaneous cancel.
        /// </summary>
        protected int EnsureWait(int timeoutMs, params System.Threading.WaitHandle[] args)
        {
            var result = System.Threading.WaitHandle.WaitAny(args.Concat(new System.Threading.WaitHandle[] {
                _permanentCancel.Token.WaitHandle
            }).ToArray(), timeoutMs);

            if (System.Threading.WaitHandle.WaitTimeout == result) {
                throw new TimeoutException("ContinuousHttpRequest timed out");
            }

            if (args.Length == result) {
                throw new OperationCanceledException("ContinuousHttpRequest cancelled");
            }

            return result;
        }
        
        public void WaitResponse(int timeoutMs) {
            EnsureWait(timeoutMs, _requestFinishedEvent);
        }

        /// <summary>
        /// Also returns when the request finishes without headers, and then StatusCode may still be
        /// 0.
        /// </summary>
        public void WaitResponseHeaders(int timeoutMs)
        {
            EnsureWait(timeoutMs, _headersReceivedEvent, _requestFinishedEvent);
        }        

        /// <summary>
        /// The request is sent on the calling thread; only the blocking wait moves to a thread-pool
        /// task. Both this and the synchronous overload pass the same key to _once.EnsureOnce.
        /// </summary>
        public async System.Threading.Tasks.Task<HttpResponse> GetResponseHeaders(Bytes readBuffer, Int32 timeoutMs)
        {
            DefaultLog.Trace(LF2.Func<ContinuousHttpRequest>(this));

            _once.EnsureOnce("GetResponseHeaders");

            SendRequestImpl(readBuffer);

            return await System.Threading.Tasks.Task.Factory.StartNew((timeoutMsParameter) => {
                return GetResponseHeadersImpl((int)timeoutMsParameter);
            }, timeoutMs);
        }

        public HttpResponse WaitResponseHeaders(Bytes readBuffer, Int32 timeoutMs) {
            DefaultLog.Trace(LF2.Func<ContinuousHttpRequest>(this));

            _once.EnsureOnce("GetResponseHeaders");

            SendRequestImpl(readBuffer);

            return GetResponseHeadersImpl(timeoutMs);
        }

        private HttpResponse GetResponseHeadersImpl(int timeoutMs)
        {           
            WaitResponseHeaders(timeoutMs);
            
            return new HttpResponse() {
                Headers = _internalResponse.Headers,
                Data = null,
                HeadersSize = _internalResponse.HeaderDataSize,
                StatusCode = _internalResponse.StatusCode
            };
        }

        /// <summary>
        /// Only GET, POST and HEAD are accepted. It must be called before sending, because both
        /// CreateRequestHeader and the digest computation read _method.
        /// </summary>
        public void SetMethod(string method)
        {
            if (!(("GET"==method)||("POST"==method)|| ("HEAD"==method))) {
                throw new ArgumentOutOfRangeException(nameof(method));
            }
            this._method = method;
        }
        /// <summary>
        /// Prefix match ignoring case, returning the whole header line, so "Content-Length" would
        /// match any line starting with it.
        /// </summary>
        protected string MaybeResponseHeader(string header_name)
        {
            return _internalResponse.Headers.FirstOrDefault( h => (h.StartsWith(header_name, StringComparison.InvariantCultureIgnoreCase)) );
        }

        protected string MaybeResponseHeaderValue(string header)
        {
            return MaybeHeaderValue(_internalResponse.Headers, header);
        }

        static string MaybeHeader(string[] headers, string header_name)
        {
            return headers.FirstOrDefault(h => (h.StartsWith(header_name, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// The header name goes into the regex unescaped. The value stops at the first character
        /// outside the class. Example: "Content-Type: multipart/x-mixed-replace; boundary=abc"
        /// yields "multipart/x-mixed-replace; boundary=abc".
        /// </summary>
        static string MaybeHeaderValue(string[] headers, string header) {
            var header_line = MaybeHeader(headers, header);
            if (header_line==null) {
                return null;
            }
            
            var re = new System.Text.RegularExpressions.Regex(header + @"\s?:\s?([ .""a-zA-Z0-9;/_=-]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var match_ok_header = re.Match(header_line);
            if (match_ok_header.Success) {
                return match_ok_header.Groups[1].Value;
            }
            return null;
        }

        /// <summary>
        /// Lines are appended in order to the raw header block placed after Host and User-Agent;
        /// each must already end in CRLF.
        /// </summary>
        public void AddHeader(string header_with_newline)
        {
            if (!header_with_newline.EndsWith("\r\n")) {
                throw new ArgumentOutOfRangeException(nameof(header_with_newline));
            }
            this._requestHeaders += header_with_newline;
        }

        /// <summary>
        /// SingleOrDefault throws if two added headers share the title.
        /// </summary>
        protected string MaybeAdditionalHeader(string header_title)
        {
            var headers = this._requestHeaders;
            if (headers == null) {
                return null;
            }
            return headers.Split(new string[] { "\r\n" }, StringSplitOptions.None)
                .SingleOrDefault(h => (h.StartsWith(header_title + ":", StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// Shifts the bytes after the header block to index 0. Example: 300 bytes held with 120
        /// header bytes leaves 180 body bytes. Bytes is a reference type, so the caller's
        /// StateObject buffer shrinks too.
        /// </summary>
        private bool RemoveHeaderFromReceiveBuffer(ref Bytes buffer)
        {
            DefaultLog.Trace(LF2.Func<ContinuousHttpRequest>(this));

            if (_headersRemovedFromBuffer) {
                return false;
            }
            if (buffer.Size - _internalResponse.HeaderDataSize > 0) {
                Array.Copy(buffer.Data, _internalResponse.HeaderDataSize, buffer.Data, 0, buffer.Size - _internalResponse.HeaderDataSize);
            }
            buffer.Size = buffer.Size - _internalResponse.HeaderDataSize;
            _headersRemovedFromBuffer = true;
            return true;
        }

        /// <summary>
        /// Called before a resend so the next response's headers are parsed and stripped again.
        /// </summary>
        private void Reset()
        {
            _headersRemovedFromBuffer = false;
            _internalResponse.Clear();
        }

        protected abstract void ClearMultipartMessages();
        protected abstract ReadControl ProcessChunked(Bytes buffer, int d);
        protected abstract ReadControl ProcessMultipart(Bytes buffer, int d);

        /// <summary>
        /// Ends after the last header line with no blank line; the send methods append the
        /// terminating CRLF before the post data.
        /// </summary>
        private string CreateRequestHeader()
        {
            DefaultLog.Trace(LF2.Func<ContinuousHttpRequest>(this));
           
            var requestHeader = _method + " " + _uri.PathAndQuery + " HTTP/1.1\r\n" +
                               string.Format("Host: {0}:{1}\r\n", _uri.DnsSafeHost, _uri.Port) +
                               "User-Agent: HTTP Api Demo Client\r\n";

            requestHeader += _requestHeaders;

            if (_requestPostData != null) {
                requestHeader += string.Format("Content-Length: {0}\r\n", _requestPostData.Length);
            }
            return requestHeader;
        }

        private void SendRequestImpl()
        {
            DefaultLog.Trace(LF2.Func<ContinuousHttpRequest>(this));

            // The receive is posted before the request is written, so a read is pending when the
            // server replies.
            BeginReceive();
            BeginSendText(CreateRequestHeader() + "\r\n" + _requestPostData, null);
        }

        /// <summary>
        /// Reuses the caller's buffer, writing the reply after the offset bytes already held.
        /// </summary>
        private void SendRequestImpl(Bytes receiveBuffer, int offset = 0, int size = 0)
        {
            DefaultLog.Trace(LF2.Func<ContinuousHttpRequest>(this));

            BeginReceive(receiveBuffer, offset, size);
            BeginSendText(CreateRequestHeader() + "\r\n" + _requestPostData, null);
        }

        /// <summary>
        /// Can run several times. The event Set and ClearMultipartMessages happen on every call,
        /// while the copy of the whole backing array (not just Size bytes) and the trace depend on
        /// _once. Exceptions are logged and returned instead of thrown, because callers include
        /// catch blocks.
        /// </summary>
        private Exception FinishRequest(Bytes buffer)
        {
            Exception ex = null;

            try {
                if (!_once.RegisterSafe("FinishRequest")) {
                    if (ReadState.Content == _httpReadState) {
                        this._internalResponse.Data = buffer.Data.ToArray();
                    }
                    DefaultLog.Trace(LF2.Func_<ContinuousHttpRequest>(this, string.Format("Request '{0}' finished ({1})", _uri, _internalResponse.StatusCode)));
                }
                _requestFinishedEvent.Set();
                ClearMultipartMessages();
            }
            catch (Exception x) {
                this.DefaultLog.Error(ex = x);
            }
            return ex;
        }

        protected override void OnReceive(StateObject o)
        {
            try {
                // Size is the count of bytes held, so 0, or no growth past the offset, means the
                // peer sent nothing and the request ends.
                if (o.Buffer.Size - o.Offset == 0 || o.Buffer.Size == 0) {
                    this.DefaultLog.Error(LF2.Func_<ContinuousHttpRequest>(this, "Zero read"));
                    FinishRequest(o.Buffer);
                } else {
                    var control = ProcessReceiveBuffer(o);
                    // An offset at or past the buffer's capacity with more data still wanted means
                    // the buffer is full, so the request ends through the catch below.
                    if (control.Offset >= o.ActualBufferSize && control.NeedMoreData) {
                        throw new Exception("buffer limit exceeded");
                    }                    
                    // Reading continues only while no cancel is requested and the parser wants
                    // more. A pending resend goes out on the same buffer at the returned offset.
                    if (!(_permanentCancel.IsCancellationRequested || !control.NeedMoreData)) {
                        if (_resend) {
                            _resend = false;
                            if (o.ExternalBuffer) {
                                SendRequestImpl(o.Buffer, control.Offset, control.BytesToRead);
                            } else {
                                SendRequestImpl();
                            }
                        } else {
                            if (o.ExternalBuffer) {
                                BeginReceive(o.Buffer, control.Offset, control.BytesToRead);
                            } else {
                                BeginReceive();
                            }
                        }
                    } else {
                        FinishRequest(o.Buffer);
                    }
                }
            }
            catch (Exception ex) {
                FinishRequest(o.Buffer);
                this.DefaultLog.Error(ex);
            }
        }

        /// <summary>
        /// In Header state, a true result (header incomplete or a 401 resend pending) or no bytes
        /// left after the header asks for more data. The headers event is therefore set only once
        /// body bytes are present.
        /// </summary>
        private ReadControl ProcessReceiveBuffer(StateObject o)
        {
            var buffer = o.Buffer;

            if (_httpReadState == ReadState.Header) {
                if (ReadHttpHeder(ref buffer)) {
                    return new ReadControl(true);
                }
                if (0>=buffer.Size) {
                    return new ReadControl(true);
                }
            }

            _headersReceivedEvent.Set();

            // With neither a boundary nor chunked coding, the call throws and OnReceive's catch
            // finishes the request.
            if (null == _multipartBoundary && !_isChunked) {
                return ProcessHttpResponseData_NotImplemented(o.Buffer, false);
            }

            if (!_isChunked) {
                return ProcessMultipart(buffer, 0);
            }

            return ProcessChunked(buffer, 0);
        }

        private ReadControl ProcessHttpResponseData_NotImplemented(Bytes b, bool unused)
        {
           throw new NotImplementedException(LF2.Func_("Finite request not supported"));
        }

        /// <summary>
        /// The CRLFCRLF search spans the whole backing array. Up to 1024 held bytes without it ask
        /// for more; beyond that it throws. Example: a match at index 118 makes HeaderDataSize 122.
        /// </summary>
        private bool ReadHttpHeder(ref Bytes buffer)
        {
            DefaultLog.Trace(LF2.Func<ContinuousHttpRequest>(this));

            var idx = (int)Extensions.IndexOf(buffer.Data, new byte[] { 13, 10, 13, 10 });
            if (idx < 0) {
                if (1024 >= buffer.Size) {
                    return true;
                }
                throw new InvalidOperationException(LF2.Func_<ContinuousHttpRequest>(this, "No http header in first 1024 bytes"));
            }
            _internalResponse.HeaderDataSize = idx + "\r\n\r\n".Length;
            return ProcessHttpHeaders(ref buffer);
        }
        
        private bool ProcessHttpHeaders(ref Bytes buffer)
        {
            DefaultLog.Trace(LF2.Func<ContinuousHttpRequest>(this));

            // Splitting the block, which ends in CRLFCRLF, leaves two empty strings at the end of
            // headers.
            string[] headers = Encoding.ASCII.GetString(buffer.Data, 0, this._internalResponse.HeaderDataSize).Split(new string[] { "\r\n" }, StringSplitOptions.None);

            // Only an HTTP/1.1 status line with a three-digit code is accepted; any other first
            // line throws.
            Regex re = new Regex(@"HTTP/1.1\s+([0-9]{3})\s+(.+)");
            var match_ok_header = re.Match(headers[0]);
            if (match_ok_header.Success) {
                _internalResponse.StatusCode = int.Parse(match_ok_header.Groups[1].Value);                
            } else {
                throw new Exception(LF2.Func_<ContinuousHttpRequest>(this, "http_match"));
            }

            _internalResponse.HttpHeader = headers.First();
            _internalResponse.Headers = headers.Length > 1 ? headers.Skip(1).ToArray() : new string[0];
            
            // Header bytes are stripped before OnHeaders, so after a 401 the buffer holds only any
            // bytes that followed them.
            RemoveHeaderFromReceiveBuffer(ref buffer);

            if (OnHeaders()) {
                return true;
            }

            _httpReadState = ReadState.Content;
            return false;            
        }

        /// <summary>
        /// Returns true only for a 401 that triggers a resend. A second 401, once Authorization is
        /// already present, or a 401 without a challenge throws, so authentication is tried once.
        /// Any status other than 200 or 401 throws after Content-Length is read.
        /// </summary>
        private bool OnHeaders()
        {
            DefaultLog.Trace(LF2.Func());

            if (401 == _internalResponse.StatusCode) { 
                if (MaybeAdditionalHeader("Authorization") == null) {
                    string auth_param;
                    if ((auth_param = MaybeResponseHeader("WWW-Authenticate")) != null) {
                        var digest = Extensions.ComputeDigestHeader(_uri, _locationConfig.User, _locationConfig.Password, auth_param, _method);
                        AddHeader("Authorization: " + digest + "\r\n");
                    }
                    else {
                        throw new Exception(LF2.Func_("Failed to authorize"));
                    }
                }
                else {
                    throw new Exception(LF2.Func_("Failed to authorize"));
                }
                Reset();
                _resend = true;
                return true;
            }

            string content_length;

            if ((content_length = MaybeResponseHeaderValue("Content-Length")) != null) {
                _contentLength = int.Parse(content_length);
                _haveContentLength = true;
            }
            
            if (200 != _internalResponse.StatusCode) { 
                throw new Exception(string.Format("Http code {0}", _internalResponse.StatusCode));
            }
            
            // The value must be exactly "chunked" in that case.
            if ("chunked" == MaybeResponseHeaderValue("Transfer-Encoding")) {
                _isChunked = true;
            }
            
            String content_type;

            if ((content_type = MaybeResponseHeaderValue("Content-Type")) != null) {
                Regex re = new Regex(@"([a-zA-Z0-9/-]+)(\s*;\s*([a-zA-Z0-9=/-]+))?", RegexOptions.IgnoreCase);
                var match_content_type = re.Match(content_type);
                if (match_content_type.Success) {
                    var groups = match_content_type.Groups;
                    // Multipart with chunked coding is rejected, which is why ProcessReceiveBuffer
                    // never sees both. Example: "boundary=frame" gives "\r\n--frame\r\n\r\n" and
                    // "--frame\r\n\r\n".
                    if ("multipart/mixed" == groups[1].Value || "multipart/x-mixed-replace" == groups[1].Value) {
                        if (_isChunked) {
                            throw new Exception("Unsupported configuration");
                        }
                        if (groups[3].Value.StartsWith("boundary=", StringComparison.InvariantCultureIgnoreCase)) {
                            _multipartBoundary = "\r\n--" + groups[3].Value.Substring("boundary=".Length) + "\r\n\r\n";
                            _multipartBoundaryWithoutCrLf = "--" + groups[3].Value.Substring("boundary=".Length) + "\r\n\r\n";
                        } else {
                            throw new Exception(LF2.Func_<ContinuousHttpRequest>(this, "Could not parse multipart boundary"));
                        }
                    }
                }
            }
            return false;
        }
    }   
}
