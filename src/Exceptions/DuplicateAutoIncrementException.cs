/*
 * Raised when an entity marks more than one property as auto-increment.
 */
using System;

namespace Mark.Sqlite.Exceptions
{
    public class DuplicateAutoIncrementException : Exception
    {
        public DuplicateAutoIncrementException(string message) : base(message)
        {
        }
    }
}
