/*
 * Defines two exception types that carry only a message: one for an object that is not found and
 * one for a locked file.
 */
using System;

namespace AutomationMachine.Data.Exceptions
{
    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace AutomationMachine.Data.Exceptions
{
    public class FileLockedException : System.Exception
    {
        public FileLockedException(string message) : base(message)
        {
        }
    }
}
