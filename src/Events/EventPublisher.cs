/*
 * Qualifies event names with a publisher type name and forwards handler invocation to
 * EventInvoker, with one Raise/RaiseAsync pair for each arity from zero to four arguments. Every
 * method builds the full name the same way, by formatting publisherTypeName and eventName through
 * one decoded format string. It then passes the stored logger, that name, the delegate and the
 * arguments on. Raise goes to EventInvoker.InvokeHandlers and RaiseAsync to
 * EventInvoker.RaiseAsync, and what each does with the handler is decided there.
 */
namespace Events
{
    using Logging;
    using EventDispatch;
    using System;
    
    internal class EventPublisher
    {
        /// <summary>
        /// Keeps the field defaults, a NullLogger and an empty type name, until the setters are
        /// used.
        /// </summary>
        public EventPublisher() { }

        public EventPublisher(ILogger logger, string publisherTypeFullName)
        {
            this.logger = logger;
            this.publisherTypeName = publisherTypeFullName;
        }

        /// <summary>
        /// Replaces the logger passed to EventInvoker on every later raise; calls already made keep
        /// the logger they were given.
        /// </summary>
        public void SetLogger(ILogger logger)
        {
            this.logger = logger;
        }

        public string GetPublisherTypeName()
        {
            return this.publisherTypeName;
        }

        /// <summary>
        /// Changes the prefix for names built afterwards; no previously built name is cached.
        /// </summary>
        public void SetPublisherTypeName(string typeName)
        {
            this.publisherTypeName = typeName;
        }

        /// <summary>
        /// The handler is passed as a plain Delegate, so its signature is not checked here against
        /// the overload's argument count.
        /// </summary>
        public void RaiseAsync(string eventName, Delegate handler)
        {
            string fullName = string.Format(TextHelper.DecodeBase64Text("ewAwAH0ALgB7ADEAfQA="), this.publisherTypeName, eventName);
            EventInvoker.RaiseAsync(this.logger, fullName, handler);
        }

        /// <summary>
        /// Builds the name the same way as RaiseAsync but dispatches through InvokeHandlers
        /// instead.
        /// </summary>
        public void Raise(string eventName, Delegate handler)
        {
            string fullName = string.Format(TextHelper.DecodeBase64Text("ewAwAH0ALgB7ADEAfQA="), this.publisherTypeName, eventName);
            EventInvoker.InvokeHandlers(this.logger, fullName, handler);
        }

        public void RaiseAsync<T1>(string eventName, Delegate handler, T1 arg1)
        {
            string fullName = string.Format(TextHelper.DecodeBase64Text("ewAwAH0ALgB7ADEAfQA="), this.publisherTypeName, eventName);
            EventInvoker.RaiseAsync<T1>(this.logger, fullName, handler, arg1);
        }

        public void Raise<T1>(string eventName, Delegate handler, T1 arg1)
        {
            string fullName = string.Format(TextHelper.DecodeBase64Text("ewAwAH0ALgB7ADEAfQA="), this.publisherTypeName, eventName);
            EventInvoker.InvokeHandlers<T1>(this.logger, fullName, handler, arg1);
        }

        public void RaiseAsync<T1, T2>(string eventName, Delegate handler, T1 arg1, T2 arg2)
        {
            string fullName = string.Format(TextHelper.DecodeBase64Text("ewAwAH0ALgB7ADEAfQA="), this.publisherTypeName, eventName);
            EventInvoker.RaiseAsync<T1, T2>(this.logger, fullName, handler, arg1, arg2);
        }

        public void Raise<T1, T2>(string eventName, Delegate handler, T1 arg1, T2 arg2)
        {
            string fullName = string.Format(TextHelper.DecodeBase64Text("ewAwAH0ALgB7ADEAfQA="), this.publisherTypeName, eventName);
            EventInvoker.InvokeHandlers<T1, T2>(this.logger, fullName, handler, arg1, arg2);
        }

        public void RaiseAsync<T1, T2, T3>(string eventName, Delegate handler, T1 arg1, T2 arg2, T3 arg3)
        {
            string fullName = string.Format(TextHelper.DecodeBase64Text("ewAwAH0ALgB7ADEAfQA="), this.publisherTypeName, eventName);
            EventInvoker.RaiseAsync<T1, T2, T3>(this.logger, fullName, handler, arg1, arg2, arg3);
        }

        public void Raise<T1, T2, T3>(string eventName, Delegate handler, T1 arg1, T2 arg2, T3 arg3)
        {
            string fullName = string.Format(TextHelper.DecodeBase64Text("ewAwAH0ALgB7ADEAfQA="), this.publisherTypeName, eventName);
            EventInvoker.InvokeHandlers<T1, T2, T3>(this.logger, fullName, handler, arg1, arg2, arg3);
        }

        public void RaiseAsync<T1, T2, T3, T4>(string eventName, Delegate handler, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            string fullName = string.Format(TextHelper.DecodeBase64Text("ewAwAH0ALgB7ADEAfQA="), this.publisherTypeName, eventName);
            EventInvoker.RaiseAsync<T1, T2, T3, T4>(this.logger, fullName, handler, arg1, arg2, arg3, arg4);
        }

        public void Raise<T1, T2, T3, T4>(string eventName, Delegate handler, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            string fullName = string.Format(TextHelper.DecodeBase64Text("ewAwAH0ALgB7ADEAfQA="), this.publisherTypeName, eventName);
            EventInvoker.InvokeHandlers<T1, T2, T3, T4>(this.logger, fullName, handler, arg1, arg2, arg3, arg4);
        }

        /// <summary>
        /// This default means EventInvoker receives a non-null logger unless SetLogger or the
        /// constructor passes null.
        /// </summary>
        private ILogger logger = new NullLogger();

        private string publisherTypeName = "";
    }
}
