using System.Collections.Generic;

using Seldelio.ZENDAVIK.Support.Types;


namespace Seldelio.ZENDAVIK.DriverSuite.UGAS
{
    // Constructor(s), Destructor, assignment operator.
    internal class ErrorManager
    {
        /// <summary>
        /// The target's active errors, as last pushed by the target.
        /// </summary>
        internal List<TargetErrorCode> TargetErrors = new List<TargetErrorCode>();

        // Constructor 1.
        public ErrorManager()
        {
        }   // end, constructor 1
    }   // end, outer class
}   // end, namespace
