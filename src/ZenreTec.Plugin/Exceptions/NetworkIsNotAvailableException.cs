/*
 * Signals that the network is unavailable. It offers a default message, the usual message and
 * inner-exception constructors, and the serialization constructor that [Serializable] exceptions
 * need.
 */
using System;
using System.Runtime.Serialization;

namespace ZenreTec.Plugin.Exceptions
{
    [Serializable]
    public class NetworkIsNotAvailableException : Exception
    {
        public NetworkIsNotAvailableException()
            : base("Network is not available")
        {
        }

        public NetworkIsNotAvailableException(string message)
            : base(message)
        {
        }

        public NetworkIsNotAvailableException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// A serialization formatter calls this when it rebuilds the exception from
        /// SerializationInfo.
        /// </summary>
        protected NetworkIsNotAvailableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
