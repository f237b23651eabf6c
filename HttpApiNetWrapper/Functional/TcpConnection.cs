/*
 * Runs asynchronous reads and writes on the connection's stream, with one StateObject for each
 * operation. Every operation takes an id into a pending list under _sync and gives it back when it
 * completes or fails to start. Terminate shuts the socket down once but closes it only when no id
 * is pending; otherwise the handler that releases the last id closes it. Receive buffers are
 * either rented 64 KiB buffers, returned after OnReceive, or buffers the caller supplies and
 * keeps. Subclasses react to traffic through OnReceive, OnSend and OnError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace HttpApiNetWrapper.Functional
{
    public abstract class TcpConnection : NetworkStreamProvider
    {
        /// <summary>
        /// A record for one operation, passed as the async state and read back in the completion
        /// handler.
        /// </summary>
        protected struct StateObject
        {
            public uint Id;
            public TcpConnection Connection;
            public Stream Stream;
            public Bytes Buffer;
            public bool ExternalBuffer;
            /// <summary>
            /// The number of bytes the operation covers: the buffer length for reads, data.Size for
            /// sends.
            /// </summary>
            public int ActualBufferSize;
            /// <summary>
            /// The read length counted from Offset; 0 means ActualBufferSize.
            /// </summary>
            public int AmountToRead;
            public int Offset;
            /// <summary>
            /// Invoked after a send completes or fails, in both cases.
            /// </summary>
            public BufferSentFunc Callback;
        }

        public delegate void BufferSentFunc(TcpConnection sender, Bytes b);

        private readonly object _sync = new object();
        /// <summary>
        /// Ids of operations that were started and have not finished; after termination the socket
        /// is closed only when this list is empty.
        /// </summary>
        private readonly List<uint> _pendingStateObjects = new List<uint>();
        private bool _terminated;
        private uint _stateObjectId;

        /// <summary>
        /// Releases an id and returns true only when termination was requested and no other
        /// operation is pending, meaning the caller must close the socket; removing an unknown id
        /// changes nothing.
        /// </summary>
        private bool ShouldTerminateAfter(uint id)
        {
            lock (_sync)
            {
                _pendingStateObjects.Remove(id);
                return _terminated && 0 >= _pendingStateObjects.Count;
            }
        }

        /// <summary>
        /// Refuses new operations once the connection is terminated; ids count up from 0.
        /// </summary>
        private uint GetStateObjectId()
        {
            lock (_sync)
            {
                if (_terminated)
                {
                    throw new Exception($"Attempted to use terminated TcpConnection");
                }

                var id = _stateObjectId;
                _stateObjectId++;
                _pendingStateObjects.Add(id);
                return id;
            }
        }

        /// <summary>
        /// An amountToRead of 0 reads to the end of the buffer, so a 4096-byte buffer with offset
        /// 100 reads at most 3996 bytes.
        /// </summary>
        private StateObject CreateReadStateObj(Bytes b, int offset = 0, int amountToRead = 0)
        {
            var stat = new StateObject()
            {
                Id = GetStateObjectId(),
                Connection = this,
                Stream = NetworkStream,
                Buffer = b,
                Offset = offset,
                ActualBufferSize = b.Data.Length,
                AmountToRead = (0 == amountToRead) ? b.Data.Length - offset : amountToRead,
                ExternalBuffer = true
            };
            // The id is already taken at this point, so it is released, and the socket closed if
            // it was the last pending one after termination, before the call throws.
            if (0 >= stat.ActualBufferSize || stat.Offset >= stat.ActualBufferSize)
            {
                if (ShouldTerminateAfter(stat.Id))
                    ActualTermination("CreateReadStateObj");
                throw new InvalidOperationException("read of size 0 was requested");
            }
            return stat;
        }

        /// <summary>
        /// AmountToRead stays 0, so the read asks for the whole 65536 bytes.
        /// </summary>
        private StateObject CreateReadStateObj()
        {
            return new StateObject()
            {
                Id = GetStateObjectId(),
                Connection = this,
                Stream = NetworkStream,
                Buffer =
                    BufferHelpers.Rent(65536),
                Offset = 0,
                ActualBufferSize = 65536,
                ExternalBuffer = false
            };
        }

        private StateObject CreateSendStateObj(Bytes data, BufferSentFunc callback)
        {
            return new StateObject
            {
                Id = GetStateObjectId(),
                Connection = this,
                Stream = NetworkStream,
                Buffer = data,
                ActualBufferSize = data.Size,
                Callback = callback
            };
        }

        protected TcpConnection(Config config) : base(config)
        {
            QC.DeveloperCheck();
        }


        public void Connect(int timeoutMs)
        {
            base.Connect(timeoutMs);
        }


        /// <summary>
        /// The lock lets only the first caller shut the socket down, and the close waits until
        /// nothing is pending. Errors are logged and returned instead of thrown.
        /// </summary>
        protected override Exception Terminate()
        {
            Exception ex = null;
            try
            {
                int pendingCount = 0;
                bool wasTerminated = true;
                lock (_sync)
                {
                    wasTerminated = _terminated;
                    _terminated = true;
                    pendingCount = _pendingStateObjects.Count;
                }
                if (!wasTerminated)
                {
                    DefaultLog.Debug(F.Func($"{this}"));
                    _tcpClient.Client.Shutdown(SocketShutdown.Both);
                }

                if (0 == pendingCount)
                {
                    ActualTermination("Terminate");
                }
            }
            catch (Exception e)
            {
                ex = e;
                DefaultLog.Error(e);
            }

            return ex;
        }

        public override string ToString()
        {
            return
                $"socket {_tcpClient.Client.Handle} ({_localEndPoint}<->{_remoteEndPoint}) for {_uri}";
        }

        private void ActualTermination(string s)
        {
            DefaultLog.Trace(F.Func(s));
            _tcpClient.Client.Close();
        }
        /// <summary>
        /// By default any read or send failure terminates the whole connection.
        /// </summary>
        protected virtual void OnError(Exception ex)
        {
            DefaultLog.Debug(F.Func($"{this}"));
            Terminate();
        }

        protected IAsyncResult BeginReceive()
        {
            var state = CreateReadStateObj();
            try
            {
                return BeginReceiveImpl(HandleReceiveVoid, state);
            }
            catch (Exception ex)
            {
                // No completion handler will run, so the rented buffer is returned here.
                if (ShouldTerminateAfter(state.Id))
                    ActualTermination("BeginReceive");
                BufferHelpers.Return(state.Buffer);
                DefaultLog.Error(F.Func(ex.Message));
                throw;
            }
        }

        protected IAsyncResult BeginReceive(Bytes b, int offset = 0, int size = 0)
        {
            var state = CreateReadStateObj(b, offset, size);
            try
            {
                return BeginReceiveImpl(HandleReceiveVoid, state);
            }
            catch (Exception ex)
            {
                //data not disposed, user must take care of it actively. possible leak
                if (ShouldTerminateAfter(state.Id))
                    ActualTermination("BeginReceive");
                DefaultLog.Error(F.Func(ex.Message));
                throw;
            }
        }

        protected IAsyncResult BeginSend(Bytes data, BufferSentFunc callback = null)
        {
            var state = default(StateObject);
            try
            {
                state = CreateSendStateObj(data, callback);
                return BeginSendImpl(HandleSendVoid, state);
            }
            catch (Exception ex)
            {
                // An id is held only once the state object was made.
                if (state.Connection != null && ShouldTerminateAfter(state.Id))
                    ActualTermination("BeginSend");
                // The callback still runs so owners such as BeginSendText can return their buffer,
                // and then the error is rethrown.
                callback?.Invoke(this, data);

                DefaultLog.Error(F.Func(ex.Message));
                throw;
            }
        }

        private void HandleReceiveVoid(IAsyncResult ar)
        {
            HandleReceiveInt(ar);
        }

        int HandleReceiveInt(IAsyncResult ar)
        {
            int read = 0;
            var state = (StateObject)ar.AsyncState;
            try
            {
                read = state.Stream.EndRead(ar);
                // Size counts from the start of the buffer, so bytes held before Offset stay
                // included: offset 100 plus 50 bytes read gives a Size of 150. A read of 0 bytes
                // at the end of the stream still reaches OnReceive, with Size equal to Offset.
                state.Buffer.Size = state.Offset + read;
                try
                {
                    OnReceive(state);
                }
                finally
                {
                    // Closes the socket when termination was requested while this read was in
                    // flight and no other operation is pending.
                    if (ShouldTerminateAfter(state.Id))
                    {
                        ActualTermination("HandleReceiveInt");
                    }
                }
            }
            catch (Exception ex)
            {
                DefaultLog.Error(F.Func(ex.ToString()));
                // A failed read or send no longer counts as pending, so the termination below can
                // close the socket.
                ShouldTerminateAfter(state.Id);
                OnError(ex);
            }
            finally
            {
                // Rented buffers go back after OnReceive returns, so OnReceive must not keep them;
                // caller-supplied buffers are left alone.
                if (!state.ExternalBuffer)
                {
                    BufferHelpers.Return(state.Buffer);
                }
            }
            return read;
        }
        
        protected virtual void OnReceive(StateObject b)
        {
        }

        void HandleSendVoid(IAsyncResult ar)
        {
            var read = 0;
            var state = (StateObject)ar.AsyncState;
            try
            {
                state.Stream.EndWrite(ar);
                // An EndWrite that returns without error is taken to mean all ActualBufferSize
                // bytes were written.
                read = state.ActualBufferSize;
                try
                {
                    OnSend(new Bytes(state.Buffer.Data, read));
                }
                finally
                {
                    if (ShouldTerminateAfter(state.Id))
                    {
                        ActualTermination("HandleSendVoid");
                    }
                }
            }
            catch (Exception ex)
            {
                DefaultLog.Error(F.Func(ex.ToString()));
                // A failed read or send no longer counts as pending, so the termination below can
                // close the socket.
                ShouldTerminateAfter(state.Id);
                OnError(ex);
            }
            finally
            {
                // Runs on success and on failure alike, so the caller's cleanup happens once for
                // each completed send.
                state.Callback?.Invoke(this, state.Buffer);
            }
        }

        protected virtual void OnSend(Bytes b)
        {

        }

        /// <summary>
        /// Rents room for the worst-case UTF-8 length and sets Size to the bytes actually encoded,
        /// so "abc" rents 12 bytes and sends 3. The wrapping callback returns the rented buffer
        /// after the caller's callback has run.
        /// </summary>
        public IAsyncResult BeginSendText(string text, BufferSentFunc callback = null)
        {
            var pointer = BufferHelpers.Rent(System.Text.Encoding.UTF8.GetMaxByteCount(text.Length));
            int size = System.Text.Encoding.UTF8.GetBytes(text, 0, text.Length, pointer.Data, 0);
            pointer.SetSize(size);

            return BeginSend(pointer, (s, e) =>
            {
                callback?.Invoke(s, e);
                BufferHelpers.Return(e);
            });
        }

        /// <summary>
        /// A zero AmountToRead becomes the full buffer size, and reads start at Offset.
        /// </summary>
        private static IAsyncResult BeginReceiveImpl(AsyncCallback cb, object state)
        {
            var s = (StateObject)state;
            return s.Stream.BeginRead(s.Buffer.Data, s.Offset, 0 == s.AmountToRead ? s.ActualBufferSize : s.AmountToRead,
                cb, state);
        }

        /// <summary>
        /// Writes ActualBufferSize bytes from index 0 of the buffer.
        /// </summary>
        private static IAsyncResult BeginSendImpl(AsyncCallback cb, object state)
        {
            var stat = (StateObject)state;
            return stat.Stream.BeginWrite(stat.Buffer.Data, 0, stat.ActualBufferSize, cb, state);
        }
    }
}
