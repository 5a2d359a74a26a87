using System.Collections.Generic;

using Seldelio.ZENDAVIK.Support.Types;


namespace Seldelio.ZENDAVIK.DriverSuite.UGAS
{
    // Constructor(s), Destructor, assignment operator.
    internal class ErrorManager
    {
        /// <summary>
        /// Left null by the constructor, so callers must assign the list before reading or adding
        /// to it.
        /// </summary>
        internal List<TargetErrorCode> TargetErrors;

        // Constructor 1.
        public ErrorManager()
        {
        }   // end, constructor 1
    }   // end, outer class
}   // end, namespace
