/*
 * Serializable exception with the three usual constructors, so callers can catch it separately
 * from other exception types.
 */
using System;

namespace Jalmetec.Service.ClientCommunication
{
    [Serializable]
    public class ServerApiException : Exception
    {
        public ServerApiException()
        {
        }

        public ServerApiException(string message) : base(message)
        {
        }

        public ServerApiException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
