/*
 * Exception type carrying a message and an optional inner exception, with no extra members.
 */
using System;

namespace OscNode
{
    public class OscHostException : Exception
    {
        public OscHostException(string message) : base(message)
        { }

        public OscHostException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
