/*
 * Two exception types that carry only a message. The first derives from ArgumentException, so
 * handlers for ArgumentException also catch it.
 */
using System;

namespace AutomationMachine.Data.BusinessObjects.Exceptions
{
    public class InvalidArgumentException : ArgumentException
    {
        public InvalidArgumentException(string message) : base(message)
        {
        }
    }
}

namespace AutomationMachine.Data.BusinessObjects.Exceptions
{
    public class ObjectNotFoundDataPortalException : Exception
    {
        public ObjectNotFoundDataPortalException(string message) : base(message)
        {
        }
    }
}
