/*
 * Defines a service-specific exception type. Its three constructors pass the message and inner
 * exception straight to Exception.
 */
using System;

namespace Jalmetec.Service.LegacyCode
{
    public class JalmetecException : Exception
    {
        public JalmetecException() { }
        public JalmetecException(string message) : base(message) { }
        public JalmetecException(string message, Exception exception) : base(message, exception) { }
    }
}
