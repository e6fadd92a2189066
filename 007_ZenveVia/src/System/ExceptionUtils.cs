/*
 * Joins an exception's message and its inner exceptions' messages with " ---> ", leaving out stack
 * traces.
 */
using System;

namespace System
{
    public static class ExceptionUtils
    {
        public static string ToStringWithoutStack(this Exception exception)
        {
            var result = exception.Message;
            var counter = 0;

            const int MAX_INNER_DEPTH = 10;

            // The counter is tested only after an inner exception is found, so at most ten inner
            // messages are appended.
            while ((exception = exception.InnerException) != null && counter++ < MAX_INNER_DEPTH)
            {
                result += " ---> " + exception.Message;
            }

            return result;
        }
    }
}
