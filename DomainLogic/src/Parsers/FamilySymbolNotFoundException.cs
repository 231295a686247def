/*
 * Defines an exception type with the three usual constructors: no arguments, a message, or a
 * message with an inner exception.
 */
namespace DomainLogic.Parsers
{
    public class FamilySymbolNotFoundException : Exception
    {
        public FamilySymbolNotFoundException()
        {
        }

        public FamilySymbolNotFoundException(string message)
            : base(message)
        {
        }

        public FamilySymbolNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
