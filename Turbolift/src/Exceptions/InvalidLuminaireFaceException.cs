/*
 * Exception type for an invalid luminaire face, with the usual empty, message, and
 * message-plus-inner-exception constructors.
 */
namespace Turbolift.Exceptions
{
    public class InvalidLuminaireFaceException : Exception
    {
        public InvalidLuminaireFaceException() : base() { }
        public InvalidLuminaireFaceException(string message) : base(message) { }
        public InvalidLuminaireFaceException(string message, Exception inner) : base(message, inner) { }
    }
}
