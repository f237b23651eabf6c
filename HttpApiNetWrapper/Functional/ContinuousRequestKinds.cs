/*
 * Splits the bytes of long-running HTTP responses into messages. Each reader gets the accumulated
 * buffer, cuts out every complete part at its front and, unless only a boundary is left, moves the
 * remainder down to index 0 for the next read. Its ReadControl result passes how many bytes are
 * left unconsumed and, for chunks, how many are still missing. The two multipart readers copy each
 * part into a rented unmanaged buffer, enqueue it under _multipartMessageSync and then set
 * _multipartMessagesReceivedEvent, while the chunked reader raises ChunkReceived once per chunk.
 * Extensions supplies the Horspool byte search used to find boundaries and delimiters, plus Digest
 * authentication and file helpers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using HttpApiNetWrapper.HttpApiObjects;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace HttpApiNetWrapper.Functional
{
    /// <summary>
    /// Reads multipart parts that start with a Header1 and a Header2 right after the boundary and
    /// are sized by Header1.TotalSize, queuing them as RawSample objects.
    /// </summary>
    class ContinuousVideoRequest :
        ContinuousHttpRequest2WithMessageQ<RawSample>
    {
        public ContinuousVideoRequest(Config cf) : base(cf)
        {
        }

        protected override ReadControl ProcessMultipart(Bytes buffer, int d)
        {
            return ProcessMultipartVideo(buffer, d);
        }

        /// <summary>
        /// Chunked bodies are not handled by this reader, so any call throws.
        /// </summary>
        protected override ReadControl ProcessChunked(Bytes buffer, int d)
        {
            throw new NotImplementedException("ContinuousVideoRequest");
        }

        /// <summary>
        /// Loops until the buffer holds no complete part; d grows by one for each part shifted out,
        /// so DebugField on the returned ReadControl carries the starting d plus that count.
        /// </summary>
        ReadControl ProcessMultipartVideo(Bytes buffer, int d)
        {
            for (;;)
            {
                //check that we have atleast one header (messages out of q are not considered now, not deleted etc )
                if (buffer.Size < _multipartBoundary.Length + RawSample.Header1Size + RawSample.Header2Size)
                {
                    // With fewer bytes than a boundary plus both headers nothing can be parsed, so
                    // the whole buffer is kept.
                    return new ReadControl(true, buffer.Size, 0){DebugField = d };
                }
                
                var bytes = Encoding.ASCII.GetBytes(_multipartBoundary);
                // The boundary must open the buffer; no match (-1) or a later match, as when stray
                // bytes precede it, both throw.
                var boundaryPos = (int)buffer.Data.IndexOf(buffer.Size, bytes, bytes.Length);
                if (boundaryPos != 0)
                {
                    throw new Exception($"multipart processing failed".WithDLH());
                }
                int totalSize = 0;
                Header1 h1;
                Header2 h2;

                // Header1 starts right after the boundary and Header2 right after Header1; both
                // are read straight from the buffer's memory.
                using (var bp = new BufferContext(buffer))
                {
                    var pos = boundaryPos + _multipartBoundary.Length;
                    h1 = (Header1)Marshal.PtrToStructure(bp.Pointer + pos, typeof(Header1));
                    totalSize = (int)h1.TotalSize;
                    h2 = (Header2) Marshal.PtrToStructure(bp.Pointer + pos + RawSample.Header1Size, typeof (Header2));
                }

                // TotalSize counts both headers and the payload, so anything smaller is a corrupt
                // length; the upper bound keeps totalSize plus the boundary length from
                // overflowing int.
                if (totalSize < RawSample.Header1Size + RawSample.Header2Size ||
                    totalSize > int.MaxValue - _multipartBoundary.Length)
                {
                    throw new Exception($"multipart processing failed".WithDLH());
                }
                

                // For a 40-byte boundary and a TotalSize of 1000, the part needs 1040 buffered
                // bytes, and its 1000 bytes, headers included, are copied from offset 40.
                var expectedSize = totalSize + _multipartBoundary.Length;
                var offset = _multipartBoundary.Length;


                // Only part of this message has arrived, so all bytes are kept until more come.
                if (buffer.Size < expectedSize)
                {
                    return new ReadControl(true, buffer.Size, 0){DebugField = d};
                }


                if (buffer.Size == expectedSize)
                {
                    ProcessMultipartSampleMessage(h1, h2, buffer, offset, totalSize);
                    return new ReadControl(true, 0, 0){DebugField = d};
                }

                
                ProcessMultipartSampleMessage(h1, h2, buffer, offset, totalSize);


                var nextMessage = expectedSize;
                var diff = buffer.Size - nextMessage;
                // After the part only a boundary is left, so it stays in place as the unconsumed
                // tail and no shift is made.
                if (diff == _multipartBoundary.Length)
                {
                    return new ReadControl(true, _multipartBoundary.Length, 0) { DebugField = d };
                }
                // The next boundary starts at expectedSize; moving it to index 0 lets the next
                // pass find it at 0, as the check above requires.
                Array.Copy(buffer.Data, nextMessage, buffer.Data, 0, buffer.Size - nextMessage);
                buffer.Size -= nextMessage;
                d++;
            }
            
        }

        /// <summary>
        /// Copies one whole part, headers included, into a rented unmanaged buffer and hands that
        /// buffer to a RawSample, which is disposed if the sample is later dropped.
        /// </summary>
        private void ProcessMultipartSampleMessage(Header1 h1, Header2 h2, Bytes buffer, int offset = 0, int len = 0)
        {
            if (_multipartBoundary == null)
            {
                throw new InvalidOperationException("ContinuousVideoRequest - _multipartBoundary was null");
            }

            var pntr = BufferHelpersU.Rent(len);
            //one less memory copy from Bytes to bufferPointer
            Marshal.Copy(buffer.Data, offset, pntr.Pointer, len);

            var message = new RawSample(pntr, h1, h2);
            
            lock (_multipartMessageSync)
            {
                // A keyframe that arrives while more than five queued samples have Header1.Type
                // Video first purges video: with six such samples and two others queued, the
                // samples flagged IsVideoSample are disposed, the others kept, and the keyframe
                // enqueued.
                if (message.IsVideoSample && message.IsKeyFrame)
                {
                    if (_multipartMessages.Count(x => SampleType.Video == x.Header1.Type) > 5)
                    {
                        // The purge takes the same lock again, which this thread already holds, so
                        // no other thread can enqueue between the count and the purge.
                        RemoveAllMultipartVideoMessages();
                    }
                }
                _multipartMessages.Enqueue(message);

            }


            _multipartMessagesReceivedEvent.Set();
        }

        /// <summary>
        /// Rebuilds the queue without video samples, keeping the rest in their original order, and
        /// disposes the removed samples only after the lock is released.
        /// </summary>
        private void RemoveAllMultipartVideoMessages()
        {
            var deleted = new List<RawSample>();
            lock (_multipartMessageSync)
            {
                var keep = new Queue<RawSample>();

                while (_multipartMessages.Count > 0)
                {
                    var d = _multipartMessages.Dequeue();
                    if (d.IsVideoSample)
                    {
                        deleted.Add(d);
                    }
                    else
                    {
                        keep.Enqueue(d);
                    }
                }
                _multipartMessages = keep;
            }

            if (deleted.Count > 0)
            {
                DefaultLog.Trace(F.Func($"Dropped {deleted.Count} messages"));
                foreach (var d in deleted)
                {
                    d.Dispose();
                }
            }

        }
    }

    /// <summary>
    /// Splits a multipart stream by boundary alone, with no length header, and queues the raw bytes
    /// between consecutive boundaries as RawMessage objects.
    /// </summary>
    class ContinuousMultipartRequest :
        ContinuousHttpRequest2WithMessageQ<RawMessage>
    {
        public ContinuousMultipartRequest(Config cf)
            : base(cf)
        {
        }

        protected override ReadControl ProcessMultipart(Bytes buffer, int d)
        {
            return ProcessMultipartMemcmp(buffer);
        }

        protected override ReadControl ProcessChunked(Bytes buffer, int d)
        {
            throw new NotImplementedException("ContinuousMultipartRequest");
        }

        /// <summary>
        /// Searches for the boundary text without its line break, so a part runs from just after
        /// one boundary up to the start of the next, including the CR LF bytes next to them.
        /// </summary>
        ReadControl ProcessMultipartMemcmp(Bytes buffer, int d = 0)
        {
            for (;;)
            {
                // A buffer no longer than the boundary cannot hold a boundary plus content, so it
                // is kept whole.
                if (buffer.Size <= _multipartBoundaryWithoutCrLf.Length)
                {
                    return new ReadControl(true, buffer.Size, 0);
                }

                var bytes = Encoding.ASCII.GetBytes(_multipartBoundaryWithoutCrLf);
                
                //  try max of 2 indexes, 0 - for boundary, and maybe 1:st boundary is too big, so try to get 2nd boundary position

                var indexes = buffer.Data.IndexesOf(buffer.Size, bytes, bytes.Length, 2);


                // No match, or a first match that is not at index 0, means the buffer does not
                // open with a boundary, and the call throws.
                if (1 > indexes.Length || indexes[0] != 0)
                {
                    throw new Exception($"multipart processing failed".WithDLH());
                }


                //"boundary, content, boundary"
                if(2 > indexes.Length)
                {
                    //wait for more data
                    return new ReadControl(true, buffer.Size, 0);
                }

                // With a 20-byte boundary and a second match at 120, the part is bytes 20 to 119,
                // 100 bytes long, and the next pass starts at the second boundary.
                var messageLen = (int)indexes[1] - _multipartBoundaryWithoutCrLf.Length;

                ProcessMultipartMessage(buffer, _multipartBoundaryWithoutCrLf.Length, messageLen);

                var posOfFullMessageEnd = (int)indexes[1];

                if (buffer.Size == posOfFullMessageEnd)
                {
                    return new ReadControl(true, 0, 0);
                }

                // Only the closing boundary remains, so it is left as the unconsumed tail without
                // a shift.
                if (buffer.Size == posOfFullMessageEnd + _multipartBoundaryWithoutCrLf.Length)
                {
                    return new ReadControl(true, _multipartBoundaryWithoutCrLf.Length, 0);
                }

                //remove processed
                Array.Copy(buffer.Data, posOfFullMessageEnd, buffer.Data, 0, buffer.Size - posOfFullMessageEnd);
                // Only the message is removed here; the boundary that follows it is kept at index
                // 0, where the next pass expects it.
                buffer.Size -= posOfFullMessageEnd;
                d++;
            }
        }

        /// <summary>
        /// Copies the part's bytes into a rented unmanaged buffer, wraps them in a RawMessage and
        /// queues it under the lock before setting the received event.
        /// </summary>
        private void ProcessMultipartMessage(Bytes buffer, int offset = 0, int len = 0)
        {
            if (_multipartBoundary == null)
            {
                throw new InvalidOperationException("ContinuousMultipartRequest");
            }

            var pntr = BufferHelpersU.Rent(len);
            //one less memory copy from Bytes to bufferPointer
            Marshal.Copy(buffer.Data, offset, pntr.Pointer, len);

            lock (_multipartMessageSync)
            {
                _multipartMessages.Enqueue(new RawMessage(pntr));
            }

            _multipartMessagesReceivedEvent.Set();
        }
    }

    /// <summary>
    /// Carries the payload of one chunk, decoded as UTF-8 text.
    /// </summary>
    public class ChunkReceivedArg : EventArgs
    {
        public readonly string Message;
        public ChunkReceivedArg(string s)
        {
            Message = s;
        }
    }

    /// <summary>
    /// Decodes an HTTP chunked body and hands each chunk to the ChunkReceived handlers as text
    /// rather than queuing it.
    /// </summary>
    class ContinuousChunkedRequest :
        ContinuousHttpRequest
    {
        public event AsyncEventHandler<ChunkReceivedArg> ChunkReceived;

        public ContinuousChunkedRequest(Config cf)
            : base(cf)
        {
        }

        protected override ReadControl ProcessMultipart(Bytes buffer, int d)
        {
            throw new NotImplementedException();
        }

        protected override ReadControl ProcessChunked(Bytes buffer, int d)
        {
            return ProcessChunkedImpl(buffer, d);
        }

        /// <summary>
        /// Each chunk is a hexadecimal length line ending in CR LF, that many bytes, and another CR
        /// LF; the loop handles every complete chunk at the front of the buffer.
        /// </summary>
        ReadControl ProcessChunkedImpl(Bytes buffer, int d)
        {
            for (;;)
            {
                // The search covers the whole array, so a match past buffer.Size is stale and
                // counts as none.
                var END_DELIMITER = new byte[] { 0x0d, 0x0a };
                var pos = (int)buffer.Data.IndexOf(END_DELIMITER);
                if (pos < 0 || pos + END_DELIMITER.Length > buffer.Size)
                {
                    return new ReadControl(true, buffer.Size, 0);
                }

                // An empty length line has no size to parse, so the call throws.
                if (0 == pos)
                {
                    throw new Exception(F.Func("chunk processing failed"));
                }
                
                // The length is read as hexadecimal without a prefix, so "1A" gives 26; any other
                // text in the line makes the parse throw.
                var len = int.Parse(Encoding.ASCII.GetString(buffer.Data, 0, pos),
                    NumberStyles.AllowHexSpecifier);
                // AllowHexSpecifier reads "FFFFFFFF" as -1, which the first test rejects; the
                // second test keeps len plus offset plus both delimiters from overflowing int.
                if (len < 0 || len > int.MaxValue - pos - 2 * END_DELIMITER.Length)
                {
                    throw new Exception(F.Func("chunk processing failed"));
                }
                len += END_DELIMITER.Length; // plus delimiter

                int offset = pos + END_DELIMITER.Length;
                // For "1A", CR LF, 26 bytes and CR LF: pos is 2, len 28, offset 4 and
                // sizeOfMessage 32, and the 26 payload bytes start at offset 4.
                int sizeOfMessage = len + offset;
                if (buffer.Size == sizeOfMessage)
                {
                    DefaultLog.Trace(F.Func($"{d} (buffer.Size({buffer.Size}) == sizeOfMessage({sizeOfMessage})"));
                    ProcessChunkedMessage(buffer, offset, len - END_DELIMITER.Length);
                    return new ReadControl(true, 0, 0);
                }
                if (buffer.Size < sizeOfMessage)
                {
                    DefaultLog.Trace(F.Func($"{d} (buffer.Size({buffer.Size}) < sizeOfMessage({sizeOfMessage})"));
                    // The third value is the count of bytes still missing, which is 32 minus
                    // buffer.Size in the example above.
                    return new ReadControl(true, buffer.Size, sizeOfMessage - buffer.Size);
                }
                //buffer.Size > sizeOfMessage is true of false, doesnt really matter
                //should be at least END_DELIMITER.Length bytes left which should be zero length message

                DefaultLog.Trace(F.Func($"{d} (buffer.Size({buffer.Size}) >= sizeOfMessage({sizeOfMessage})"));

                ProcessChunkedMessage(buffer, offset, len - END_DELIMITER.Length);

                // Moves everything after the trailing CR LF to index 0, so the next pass finds the
                // next length line at the start.
                var newPos = len + offset;
                Array.Copy(buffer.Data, newPos, buffer.Data, 0, buffer.Size - newPos);
                buffer.Size -= (newPos);
                d++;
            }
        }


        /// <summary>
        /// Decodes the payload span as UTF-8 and passes it to the ChunkReceived handlers through
        /// OtherHelpers.WaitHandlerEx; the closing zero-length chunk gives an empty string.
        /// </summary>
        private void ProcessChunkedMessage(Bytes buffer, int offset = 0, int len = 0)
        {
            DefaultLog.Trace(F.Func($"chunked: size {buffer.Size - 2}"));
            OtherHelpers.WaitHandlerEx(this, ChunkReceived, new ChunkReceivedArg(Encoding.UTF8.GetString(buffer.Data, offset, len)));
        }

        /// <summary>
        /// Chunks go straight to handlers and this class keeps no message queue, so there is
        /// nothing to clear.
        /// </summary>
        protected override void ClearMultipartMessages()
        {
        }

        
    }


    public static class Extensions
    {
        /// <summary>
        /// Searches the whole array, including any bytes past a logical size the caller tracks.
        /// </summary>
        public static long IndexOf(this byte[] src, byte[] pattern)
        {
            return src.IndexOf((long)src.Length, pattern, (long)pattern.Length);
        }

        /// <summary>
        /// A Horspool search that returns the first position where pattern's first pattern_len
        /// bytes occur within src's first src_len bytes, or -1 when there is none or either length
        /// is zero.
        /// </summary>
        public static long IndexOf(this byte[] src, long src_len, byte[] pattern, long pattern_len)
        {
            if (src_len == 0L || pattern_len == 0L)
                return -1;
            if (pattern_len > src_len)
                return -1;
            // Each byte maps to how far the window may slide when that byte sits under the
            // pattern's last position; for "abcab", a gives 1, b gives 3, c gives 2 and every
            // other byte gives 5.
            long[] skipTable = new long[256L];
            for (long i = 0L; i < 256L; ++i)
                skipTable[i] = pattern_len;
            long lastIndex = pattern_len - 1L;
            for (long i = 0L; i < lastIndex; ++i)
                skipTable[pattern[i]] = lastIndex - i;
            for (long position = 0L; position <= src_len - pattern_len; position += skipTable[src[position + lastIndex]])
            {
                // Compares from the pattern's last byte backwards and stops at the first mismatch;
                // a full match returns at i 0, so no index below 0 is read.
                for (long i = lastIndex; src[position + i] == pattern[i]; --i)
                {
                    if (i == 0L)
                    {
                        return position;
                    }
                }
            }
            return -1;
        }

        public static long[] IndexesOf(this byte[] src, byte[] pattern, int max = 0)
        {
            return src.IndexesOf((long)src.Length, pattern, (long)pattern.Length, max);
        }

        /// <summary>
        /// The same search, but it collects match positions in ascending order; a max of 0 means no
        /// limit, otherwise the search ends once max positions are found.
        /// </summary>
        public static long[] IndexesOf(this byte[] src, long src_len, byte[] pattern, long pattern_len, int max = 0)
        {
            if (src_len == 0L || pattern_len == 0L || pattern_len > src_len)
                return new long[0];
            long[] skipTable = new long[256L];
            for (long i = 0L; i < 256L; ++i)
                skipTable[i] = pattern_len;
            long lastIndex = pattern_len - 1L;
            for (long i = 0L; i < lastIndex; ++i)
                skipTable[pattern[i]] = lastIndex - i;
            long position = 0L;
            List<long> found = new List<long>();
            while (position <= src_len - pattern_len)
            {
                for (long i = lastIndex; src[position + i] == pattern[i]; --i)
                {
                    if (i == 0L)
                    {
                        found.Add(position);
                        break;
                    }
                }
                if (max != 0 && found.Count >= max)
                    break;
                // After a match the slide still comes from the table, so a match that overlaps the
                // previous one is found when the pattern's last byte also occurs earlier in it.
                position += skipTable[src[position + lastIndex]];
            }
            return found.ToArray();
        }

        /// <summary>
        /// Builds an HTTP Digest Authorization value from a WWW-Authenticate challenge: ha1 hashes
        /// user, realm and password, ha2 hashes method and uri.PathAndQuery, and response hashes
        /// ha1 together with nonce, nc, cnonce, qop and ha2.
        /// </summary>
        public static string ComputeDigestHeader(Uri uri, string user, string pass, string www_auth_header, string method)
        {
            // Each of realm, nonce, qop and opaque must appear quoted in the challenge, otherwise
            // GetDigestHeaderAttribute throws.
            var realm = GetDigestHeaderAttribute("realm", www_auth_header);
            var nonce = GetDigestHeaderAttribute("nonce", www_auth_header);
            var qop = GetDigestHeaderAttribute("qop", www_auth_header);
            var opaque = GetDigestHeaderAttribute("opaque", www_auth_header);

            // nc is 1 on every call, so each header counts as the first use of its nonce.
            var nc = 1;

            var cnonce = NextSecureInt(123400, 9999999).ToString();

            var ha1 = ComputeMd5Hash(Helpers.W("{0}:{1}:{2}", user, realm, pass));

            var ha2 = ComputeMd5Hash(Helpers.W("{0}:{1}", method, uri.PathAndQuery));
            var response = ComputeMd5Hash(Helpers.W("{0}:{1}:{2:00000000}:{3}:{4}:{5}", ha1, nonce, nc, cnonce, qop, ha2));

            var digestResponse = Helpers.W("Digest username=\"{0}\",realm=\"{1}\",nonce=\"{2}\",uri=\"{3}\",cnonce=\"{7}\",nc={6:00000000},qop={5},response=\"{4}\",opaque=\"{8}\"", user, realm, nonce, uri.PathAndQuery, response, qop, nc, cnonce, opaque);

            return digestResponse;
        }

        private static int NextSecureInt(int minValue, int maxValue)
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            var range = (uint)(maxValue - minValue);
            // Treats four random bytes as an unsigned value and takes it modulo the range, so min
            // can occur and max cannot; with 123400 and 9999999 the range is 9876599 and results
            // run from 123400 to 9999998.
            return minValue + (int)(BitConverter.ToUInt32(bytes, 0) % range);
        }

        /// <summary>
        /// Looks for the attribute name followed by a quoted value and returns the text between the
        /// quotes; an unquoted form such as qop=auth does not match and throws
        /// ApplicationException.
        /// </summary>
        public static string GetDigestHeaderAttribute(string attributeName, string digestAuthHeader)
        {
            var regHeader = new System.Text.RegularExpressions.Regex(Helpers.W("{0}=\"([^\"]*)\"", attributeName));
            var matchHeader = regHeader.Match(digestAuthHeader);

            if (matchHeader.Success)
            {
                return matchHeader.Groups[1].Value;
            }
            throw new ApplicationException(Helpers.W("Header {0} not found", attributeName));
        }

        /// <summary>
        /// Returns the MD5 of the input's ASCII bytes as 32 lowercase hex digits, the form in which
        /// the Digest hashes above are chained.
        /// </summary>
        public static string ComputeMd5Hash(string input)
        {
            // Step 1, calculate MD5 hash from input

            var inputBytes = Encoding.ASCII.GetBytes(input);
            var hash = MD5.Create().ComputeHash(inputBytes);

            var sb = new StringBuilder();
            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another process holds it open for
        /// writing.
        /// </summary>
        public static string ReadAllText(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                return sr.ReadToEnd(); 
            }
            
        }
    };
}
