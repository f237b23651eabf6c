/*
 * Raises events across a handler's whole invocation list and waits for all of it, or hands the
 * call to a captured SynchronizationContext instead. CallbackDispatcher wraps an optional context:
 * without one, Dispatch runs the callback inline; with one, it posts it. The InvokeAsyncOrDispatch
 * overloads choose the path. With no dispatcher or no context they await every handler. Otherwise
 * they post one call of the combined delegate and return without waiting for it to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace HttpApiNetWrapper
{
    public class CallbackDispatcher
    {
        private object _dispatcherObject;
        private Action<SendOrPostCallback, object> _dispatchFunc;
        public bool HaveDispatchFunc { get; private set; }
        public void Dispatch(SendOrPostCallback cb, object state)
        {
            if (_dispatchFunc == null)
            {
                cb(state);
                return;
            }

            _dispatchFunc(cb, state);
        }

        /// <summary>
        /// Lets a SynchronizationContext, or null, be passed wherever a dispatcher is expected;
        /// null gives a dispatcher with HaveDispatchFunc false.
        /// </summary>
        public static implicit operator CallbackDispatcher(SynchronizationContext sc)
        {
            return new CallbackDispatcher
            {
                HaveDispatchFunc = sc != null, 
                _dispatcherObject = sc,
                _dispatchFunc = sc == null ? (Action<SendOrPostCallback, object>) null : sc.Post
            };
        }
    }


    public static class EventHandlerHelpers
    {
        public delegate void ErrorHandler(Exception ex);

        /// <summary>
        /// Calls each subscriber in invocation-list order, collects the returned tasks and awaits
        /// them together, so a slow handler doesn't delay the start of the next; a faulted task
        /// rethrows from the awaited WhenAll.
        /// </summary>
        public static async Task InvokeAsync<T>(this AsyncEventHandler<T> handler, object that, T data)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));

            var tasks = new List<Task>();
            foreach (var itr in handler.GetInvocationList().Cast<AsyncEventHandler<T>>()) tasks.Add(itr(that, data));

            await Task.WhenAll(tasks.ToArray());
        }
        public static async Task InvokeAsyncOrDispatch<T>(this AsyncEventHandler<T> arg, CallbackDispatcher d, object sender, T data)
        {
            var connectedHandler = arg;
            if (connectedHandler == null) return;

            // A null dispatcher, or one made from a null context, falls back to awaiting the
            // handlers here.
            if (d == null || !d.HaveDispatchFunc) await InvokeAsync(connectedHandler, sender, data);
            else d.Dispatch(sndr => connectedHandler(sndr, data), sender);
        }

        public static async Task InvokeAsync<T>(this EventHandler<T> handler, object that, T data) 
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));

            var tasks = new List<Task>();
            // Each synchronous handler is queued as its own task, with the delegate passed as
            // state, so handlers can overlap before WhenAll waits for all of them.
            foreach (var itr in handler.GetInvocationList().Cast<EventHandler<T>>())
                tasks.Add(Task.Factory.StartNew(d => ((EventHandler<T>) d)(that, data), itr));

            await Task.WhenAll(tasks.ToArray());
        }
        public static async Task InvokeAsyncOrDispatch<T>(this EventHandler<T> arg, CallbackDispatcher d, object sender, T data)
        {
            var connectedHandler = arg;
            if (connectedHandler == null) return;
                

            if (d == null || !d.HaveDispatchFunc) await InvokeAsync(connectedHandler, sender, data);
            else d.Dispatch(sndr => connectedHandler(sndr, data), sender);
        }
    }
}
