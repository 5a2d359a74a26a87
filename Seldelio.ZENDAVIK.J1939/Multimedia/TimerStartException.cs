/*
 * Declares an exception type, derived from ApplicationException, whose only constructor passes a
 * caller-supplied message to the base class.
 */
namespace Multimedia
{
    using System;
    using System.Security.Permissions;
    using System.Runtime.ConstrainedExecution;

    public class TimerStartException : ApplicationException
    {
        public TimerStartException(string message) : base(message) { }
    }
}
