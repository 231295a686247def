/*
 * Exception type for invalid intensity values, with the usual empty, message, and
 * message-plus-inner-exception constructors.
 */
namespace Turbolift.Exceptions
{
    public class InvalidIntensityValuesException : Exception
    {
        public InvalidIntensityValuesException() : base() { }
        public InvalidIntensityValuesException(string message) : base(message) { }
        public InvalidIntensityValuesException(string message, Exception inner) : base(message, inner) { }
    }
}
