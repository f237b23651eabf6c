/*
 * Runs async event handlers on behalf of an object that has a log, and keeps handler exceptions
 * from reaching the caller. InvokeHandlerEx awaits the handler once. InvokeHandlerExForEach awaits
 * it once per argument, in order, catching per item so one failure doesn't stop the rest. A caught
 * exception goes to the instance's HandleErrorInHandler when it is a
 * HasTypicalAsyncEventErrorHandler, otherwise to a debug log line. The Wait variants block on
 * those same tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HttpApiNetWrapper
{
    public static class OtherHelpers
    {
        /// <summary>
        /// Fallback for instances without their own error handler: one debug line naming the
        /// instance, the argument type and the exception message.
        /// </summary>
        private static void HandleErrorInAsyncEventHandler<T>(this ISomethingWithGenericLog instance, AsyncEventHandler<T> handler, T args, Exception ex, string handlerArgumentTypeName)
        {
            instance.DefaultLog.Debug(LF2.Func_(instance, String.Format("{0} - Exception in '{1}' handler: {2}", instance, handlerArgumentTypeName, ex.Message))); 
        }

        private static void InvokeInstanceOrExtension<T>(ISomethingWithGenericLog instance, AsyncEventHandler<T> handler, T args, Exception ex)
        {
            var completeArgumentsTypeName = typeof(T).FullName;
            var instanceWithHandleErrorMethod = instance as HasTypicalAsyncEventErrorHandler;
            if (instanceWithHandleErrorMethod != null)
                instanceWithHandleErrorMethod.HandleErrorInHandler(handler, args, ex, completeArgumentsTypeName);
            else instance.HandleErrorInAsyncEventHandler(handler, args, ex, completeArgumentsTypeName);
        }

        /// <summary>
        /// Both parameters are optional, and a null handler completes without doing anything; the
        /// awaited WhenAll rethrows the first handler exception into the catch.
        /// </summary>
        public static async Task InvokeHandlerEx<T>(this ISomethingWithGenericLog instance, AsyncEventHandler<T> handler = null, T args = default(T))
        {
            try
            {
                var handlerImpl = handler;
                
                if (handlerImpl != null)
                    await handlerImpl.InvokeAsync(instance, args);
            }
            catch (Exception ex)
            {
                InvokeInstanceOrExtension(instance, handler, args, ex);
            }
        }
        public static async Task InvokeHandlerExForEach<T>(ISomethingWithGenericLog instance, AsyncEventHandler<T> handler, IEnumerable<T> args)
        {
            var handlerImpl = handler;
            if (handlerImpl != null)
            {
                // Items are handled one at a time, each waiting for every handler of the previous
                // one; a null args sequence throws outside the try and is not caught.
                foreach (var arg in args)
                {
                    try
                    {
                        await handlerImpl.InvokeAsync(instance, arg);
                    }
                    catch (Exception ex)
                    {
                        InvokeInstanceOrExtension(instance, handler, arg, ex);
                    }
                }
            }
        }
        /// <summary>
        /// Blocks the calling thread until all handlers finish; exceptions caught inside never
        /// reach Wait.
        /// </summary>
        public static void WaitHandlerEx<T>(ISomethingWithGenericLog instance, AsyncEventHandler<T> handler, T args)
        {
            InvokeHandlerEx(instance, handler, args).Wait();
        }
        public static void WaitHandlerExForEach<T>(ISomethingWithGenericLog instance, AsyncEventHandler<T> handler, IEnumerable<T> args)
        {
            InvokeHandlerExForEach(instance, handler, args).Wait();
        }
    }
}
