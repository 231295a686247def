/*
 * Declares four exception types that derive directly from Exception and add no fields, so callers
 * can tell these failures apart only by catching the specific type or reading its message.
 */
using System;

namespace CYRINO.Photom
{
    public class XMLWriteException : Exception
    {
        public XMLWriteException() { }
        public XMLWriteException(string message) : base(message) { }
        /// <summary>
        /// Keeps the causing exception as InnerException, so its stack trace survives being
        /// wrapped.
        /// </summary>
        public XMLWriteException(string message, Exception inner) : base(message, inner) { }
    }

    public class XMLMissingDataException : Exception
    {
        public XMLMissingDataException() { }
        public XMLMissingDataException(string message) : base(message) { }
        public XMLMissingDataException(string message, Exception inner) : base(message, inner) { }
    }

    public class XMLInvalidDataException : Exception
    {
        public XMLInvalidDataException() { }
        public XMLInvalidDataException(string message) : base(message) { }
        public XMLInvalidDataException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Shares no base type with the other three apart from Exception, so a catch for any of them
    /// won't catch this one.
    /// </summary>
    public class InvalidPhotometryDataException : Exception
    {
        public InvalidPhotometryDataException() { }
        public InvalidPhotometryDataException(string message) : base(message) { }
        public InvalidPhotometryDataException(string message, Exception inner) : base(message, inner) { }
    }
}
