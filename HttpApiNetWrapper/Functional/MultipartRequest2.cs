/*
 * Reads a streamed multipart HTTP response and splits it into messages. Send issues the request,
 * keeps the response and, on status 200, takes the boundary from Content-Type and opens the body
 * stream. GetAtLeastOneMessageAsync then fills one fixed reusable buffer from that stream, finds
 * each delimiter with memcmp and copies every message before it into memory from the caller's
 * allocator. The reusable buffer and the delimiter bytes are each wrapped once in a BufferContext
 * whose Pointer feeds memcmp and memcpy, and all contexts stay in _buffers until Terminate
 * disposes them with the response. Send must run before the read loop.
 */
using HttpApiNetWrapper.HttpApiObjects;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace HttpApiNetWrapper.Functional
{
    public class MultipartRequest2
    {
        /// <summary>
        /// Returns memory for a message of the given size; the read loop copies each message into
        /// it through its Pointer.
        /// </summary>
        public delegate BufferPointer AllocatorFn(int size);
        
        private BufferPointer Allocate(int size)
        {
            if (_allocator == null) {
                throw new Exception("Allocator required");
            }
            return _allocator(size);
        }

        private Uri _uri;
        private readonly object _sync = new object();
        private bool _terminated = false;
        private readonly System.Net.Http.HttpClient _client;        
        private System.Net.Http.HttpResponseMessage _httpResponse = null;
        /// <summary>
        /// Replaced in SetBoundary by the full delimiter text; its Length serves as the delimiter
        /// length in bytes in every search, which holds because the delimiter is encoded as ASCII.
        /// </summary>
        private string _boundary = System.Guid.NewGuid().ToString();
        private Bytes _reusableBuffer;
        /// <summary>
        /// Count of bytes in _reusableBuffer not yet consumed, which is also the offset where the
        /// next read writes.
        /// </summary>
        private int _reusableBufferPos;
        private readonly System.Collections.Generic.List<BufferContext> _buffers = new List<BufferContext>();
        private const int DefaultReceiveBufferSize = 50331648;
        private bool _compliantMultipart = false;
        private byte[] _boundaryBytes;
        private readonly IntPtr _reusableBufferPtr;
        private IntPtr _boundaryBufferPtr;
        private AllocatorFn _allocator;
        private System.IO.Stream _stream;

        public MultipartRequest2(HttpClient client, bool compliantMultipart = true, MultipartRequest2.AllocatorFn allocator = null)
        {
            QC.DeveloperCheck();

            _allocator = allocator;
            _reusableBuffer = new byte[DefaultReceiveBufferSize];
            _client = client;
            _compliantMultipart = compliantMultipart;
            
            // pin once
            CreateBufferHandle(_reusableBuffer.Data, out _reusableBufferPtr);
        }

        /// <summary>
        /// Wraps the bytes in a BufferContext and returns its Pointer. Before Terminate the context
        /// is kept in _buffers for Terminate to dispose; after Terminate it is disposed at once
        /// instead of being kept.
        /// </summary>
        private void CreateBufferHandle(byte[] bytes, out IntPtr p)
        {
            var ctx = new BufferContext(bytes);
            p = ctx.Pointer;

            lock (_sync) {
                if (!_terminated) {
                    _buffers.Add(ctx);
                    return;
                }
            }

            ctx.Dispose();
        }

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int memcmp( IntPtr b1, IntPtr b2, UIntPtr count );

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr memcpy( IntPtr dest, IntPtr src, UIntPtr count );

        private void SetBoundary(string boundary)
        {
            // With boundary "b" the delimiter is CR LF, "--b", CR LF, CR LF, so the search also
            // swallows the line breaks around it; a null boundary concatenates as empty text.
            _boundary = "\r\n--" + boundary + "\r\n\r\n"; 

            if (!_compliantMultipart) {
                // currently used VMS/apache doesnt take this dashes
                _boundary = _boundary.Substring(2);
                // The first two characters, the leading CR LF, are dropped; setting the flag makes
                // this trim happen on the first call only.
                _compliantMultipart = true;
            }

            _boundaryBytes = System.Text.Encoding.ASCII.GetBytes(_boundary);

            // pin once
            CreateBufferHandle(_boundaryBytes, out _boundaryBufferPtr);
        }

        public HttpResponseHeaders ResponseHeaders { get; private set; }
        public HttpResponseMessage ResponseMessage { get; private set; }

        /// <summary>
        /// Marks the object terminated, then disposes the response and every BufferContext outside
        /// the lock, ignoring their exceptions so one failure doesn't stop the rest;
        /// _reusableBuffer is dropped even if something throws.
        /// </summary>
        public void Terminate()
        {
            try {
                List<BufferContext> buffers = new List<BufferContext>();

                HttpResponseMessage responseMessage;

                // Taking the list under _sync pairs with CreateBufferHandle: a context made at the
                // same time either lands in this list or is disposed by its creator.
                lock (_sync) {
                    _terminated = true;
                    responseMessage = _httpResponse;
                    buffers.AddRange(_buffers);
                    _buffers.Clear();
                }

                try {
                    responseMessage?.Dispose();
                }
                catch(Exception ex) {
                }

                foreach (var b in buffers) {
                    try {
                        b.Dispose();
                    }
                    catch(Exception ex) {
                    }
                }

            }
            finally {
                _reusableBuffer = null;
            }
        }

        /// <summary>
        /// Returns the status code; only 200 goes on to read the boundary and open _stream, so for
        /// any other status the read loop has no stream to read.
        /// </summary>
        public async Task<HttpStatusCode> Send(Uri uri, CancellationToken cancel, Dictionary<string, string> headers)
        {
            if (_client == null) {
                throw new InvalidOperationException("MultipartRequest2");
            }
            
            _uri = uri;

            HttpRequestMessage r = new HttpRequestMessage() {
                RequestUri = uri,
                Headers = {
                    { "Accept", "application/json" }
                 }
            };

            foreach( var h in headers) {
                r.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }

            var httpResponse = await _client.SendAsync(r,
                // headers not buffered, will return as soon all headers are received
                HttpCompletionOption.ResponseHeadersRead,
                cancel);

            // Stored under _sync so a concurrent Terminate sees it and disposes it.
            lock (_sync) {
                _httpResponse = httpResponse;
            }

            ResponseHeaders = httpResponse.Headers;
            ResponseMessage = httpResponse;

            if (httpResponse.StatusCode != HttpStatusCode.OK) {
                return httpResponse.StatusCode;
            }

            // The boundary parameter of Content-Type; when it is absent this is null and the
            // delimiter is built without it.
            var boundary = httpResponse.Content.Headers.ContentType.Parameters
                .FirstOrDefault( a => a.Name == "boundary")?.Value;

            SetBoundary(boundary);

            var type = httpResponse.Content.Headers.ContentType.MediaType;

            _stream = await httpResponse.Content.ReadAsStreamAsync();
            return httpResponse.StatusCode;
        }
        
        /// <summary>
        /// Tries every start position from offset to _reusableBufferPos minus the delimiter length
        /// and returns the first where the delimiter matches, or -1. With 10 bytes buffered and a
        /// 6-byte delimiter, positions offset through 4 are tried.
        /// </summary>
        int CheckBuffer(int offset = 0)
        {
            for (int i = _reusableBufferPos - _boundary.Length, j = offset; j <= i; ++j) {
                int cmp = memcmp(_reusableBufferPtr + j, _boundaryBufferPtr, (UIntPtr)_boundary.Length);
                if (cmp == 0) {
                    return j;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the next delimiter without scanning: either it sits at offset 0, or the buffer
        /// starts with a Header1 whose TotalSize is the message length and the delimiter must sit
        /// exactly that far in. With 120 bytes buffered, an 8-byte delimiter and TotalSize 100,
        /// available is 112 and the delimiter is checked at 100 only; a mismatch there returns -1.
        /// </summary>
        int CheckBufferOptimized()
        {
            int available = _reusableBufferPos - _boundary.Length;
            if (available >= 0) {
                int cmp = memcmp(_reusableBufferPtr, _boundaryBufferPtr, (UIntPtr)_boundary.Length);
                if (cmp == 0) {
                    return 0;
                }
            }
            
            if (available >= RawSample.Header1Size) {
                var header = (Header1)Marshal.PtrToStructure(_reusableBufferPtr, typeof(Header1));
                long totalSize = (long)header.TotalSize;

                if (totalSize < 0) {
                    throw new Exception("invalid sample size");
                }

                // A message not yet fully buffered returns -1, so the caller reads more.
                if (available >= totalSize) {
                    int cmp = memcmp(_reusableBufferPtr + (int)totalSize, _boundaryBufferPtr, (UIntPtr)_boundary.Length);
                    if (cmp == 0) {
                        return (int)totalSize;
                    }
                }
                else {
                    return -1;
                }
            }
            return -1;
        }
        
        [Obsolete]
        public async Task<GetMessagesResult> GetAtLeastOneMessageAsync(CancellationToken cancel)
        {
            var items = new List<BufferPointer>();

            int zeroReads = 0;

           for (; ; ) {
                int bytesToRead = _reusableBuffer.Size - _reusableBufferPos;
                
                // Throws when the free tail of the buffer falls under a fixed minimum; space is
                // only freed by the shifts below.
                if (bytesToRead < 262144) {
                    throw new Exception("no bytes left");
                }

                if (_stream != null) {
                    if (cancel.IsCancellationRequested) {
                        throw new TaskCanceledException("task was cancelled");
                    }

                    // Closing the stream on cancellation makes a pending ReadAsync end even if the
                    // stream ignores the token; the registration is removed when the block ends.
                    using (cancel.Register( () => { _stream.Close(); })) {

                        int read = await _stream.ReadAsync(_reusableBuffer.Data, _reusableBufferPos, bytesToRead, cancel);

                        // Zero-byte reads are counted over the whole call and never reset; the
                        // fourth one throws.
                        if (read < 1) {
                            if (++zeroReads > 3) {
                                throw new Exception("0 read");
                            }
                        }

                        _reusableBufferPos += read;

                        if (_reusableBufferPos < _boundary.Length) {
                            continue;
                        }

                        int termIndex = 0;

                        while ((termIndex = CheckBufferOptimized()) >= 0) {
                            if (cancel.IsCancellationRequested) {
                                break;
                            }

                            int offset = termIndex + _boundary.Length ;
                            int remaining = _reusableBufferPos - offset;

                            // With 120 bytes buffered, an 8-byte delimiter and a 100-byte message,
                            // offset is 108 and remaining 12: 100 bytes go to the new message, the
                            // 12 after the delimiter move to the front and _reusableBufferPos
                            // becomes 12.
                            if (termIndex > 0) {
                                var message = this.Allocate(termIndex);

                                memcpy(message.Pointer, _reusableBufferPtr, (UIntPtr)termIndex);
                                items.Add(message);

                                if (0 < remaining) {
                                    Array.Copy(_reusableBuffer.Data, offset, _reusableBuffer.Data, 0, remaining);
                                }

                                _reusableBufferPos = remaining;
                            }
                            else {
                                // A delimiter at offset 0 carries no message: it is dropped by
                                // moving what follows to the front, or by emptying the buffer when
                                // nothing follows.
                                if (_reusableBufferPos > _boundary.Length) {
                                    Array.Copy(_reusableBuffer.Data, offset, _reusableBuffer.Data, 0, remaining);
                                    _reusableBufferPos = remaining;
                                }
                                else {
                                    _reusableBufferPos = 0;
                                }
                            }
                        }
                    }
                    // A message cut by the end of a read is read to its end first, so that no part
                    // of the response is left behind when the caller ends the request.
                    if ((items.Count >= 1 && _reusableBufferPos == 0) || cancel.IsCancellationRequested) {
                        break;
                    }
                }
                else {
                    throw new InvalidOperationException("MultipartRequest2 has no response to read");
                }
                
            }
           
            // _httpResponse is the response kept by Send.
            return new GetMessagesResult() { Messages = items, ResponseHeaders = _httpResponse.Content.Headers };
        }

        /// <summary>
        /// Bytes still buffered that no returned message has taken.
        /// </summary>
        public int GetBufferSize()
        {
            return _reusableBufferPos;
        }
    }
}
