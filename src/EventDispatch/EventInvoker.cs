/*
 * Raises events safely for the engines. Each typed overload, with none to four arguments, funnels
 * into Invoke, which packs the arguments into an object array and calls every subscriber of the
 * handler in turn through DynamicInvoke. A subscriber that throws is logged with the event name as
 * context and the loop moves on, so later subscribers still run. The RaiseAsync overloads do the
 * same work on a thread-pool thread and return at once, so their handlers run after the caller has
 * moved on. Nothing is returned from, or thrown by, a raise.
 */
namespace EventDispatch
{
    using Logging;
    using System;
    using System.Threading;

    /// <summary>
    /// Raises events: calls each delegate of a handler in order, logging one that throws under the
    /// event name so that the rest still run.
    /// </summary>
    internal static class EventInvoker
    {
        /// <summary>
        /// Runs on the caller's thread; the call returns only after every subscriber has finished.
        /// </summary>
        public static void InvokeHandlers(ILogger logger, string eventName, Delegate handler)
        {
            Invoke(logger, eventName, handler);
        }

        public static void InvokeHandlers<T1>(ILogger logger, string eventName, Delegate handler, T1 arg1)
        {
            Invoke(logger, eventName, handler, arg1);
        }

        public static void InvokeHandlers<T1, T2>(ILogger logger, string eventName, Delegate handler, T1 arg1, T2 arg2)
        {
            Invoke(logger, eventName, handler, arg1, arg2);
        }

        public static void InvokeHandlers<T1, T2, T3>(ILogger logger, string eventName, Delegate handler, T1 arg1, T2 arg2, T3 arg3)
        {
            Invoke(logger, eventName, handler, arg1, arg2, arg3);
        }

        public static void InvokeHandlers<T1, T2, T3, T4>(ILogger logger, string eventName, Delegate handler, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            Invoke(logger, eventName, handler, arg1, arg2, arg3, arg4);
        }

        /// <summary>
        /// As InvokeHandlers, on a thread-pool thread.
        /// </summary>
        public static void RaiseAsync(ILogger logger, string eventName, Delegate handler)
        {
            // The arguments are captured by the closure and passed to Invoke when the pool thread
            // runs.
            ThreadPool.QueueUserWorkItem(delegate { Invoke(logger, eventName, handler); });
        }

        public static void RaiseAsync<T1>(ILogger logger, string eventName, Delegate handler, T1 arg1)
        {
            ThreadPool.QueueUserWorkItem(delegate { Invoke(logger, eventName, handler, arg1); });
        }

        public static void RaiseAsync<T1, T2>(ILogger logger, string eventName, Delegate handler, T1 arg1, T2 arg2)
        {
            ThreadPool.QueueUserWorkItem(delegate { Invoke(logger, eventName, handler, arg1, arg2); });
        }

        public static void RaiseAsync<T1, T2, T3>(ILogger logger, string eventName, Delegate handler, T1 arg1, T2 arg2, T3 arg3)
        {
            ThreadPool.QueueUserWorkItem(delegate { Invoke(logger, eventName, handler, arg1, arg2, arg3); });
        }

        public static void RaiseAsync<T1, T2, T3, T4>(ILogger logger, string eventName, Delegate handler, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            ThreadPool.QueueUserWorkItem(delegate { Invoke(logger, eventName, handler, arg1, arg2, arg3, arg4); });
        }

        /// <summary>
        /// A null handler means no subscribers, so nothing happens and nothing is logged.
        /// </summary>
        private static void Invoke(ILogger logger, string eventName, Delegate handler, params object[] args)
        {
            if (handler == null)
                return;

            // Splitting the multicast delegate gives each subscriber its own try block; invoking
            // the delegate whole would stop at the first exception.
            foreach (Delegate target in handler.GetInvocationList())
            {
                try
                {
                    target.DynamicInvoke(args);
                }
                catch (Exception ex)
                {
                    // DynamicInvoke wraps a subscriber's exception in a TargetInvocationException,
                    // so the inner one is logged. An exception with no inner, such as an argument
                    // mismatch, is logged as it stands.
                    logger.Log(ex.InnerException ?? ex, eventName, Diagnostics.LogCategory.Error);
                }
            }
        }
    }
}
