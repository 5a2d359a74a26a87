/*
 * Keeps one shared Stopwatch, which the static constructor starts when the type is first used.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Seldelio.ZENDAVIK.J1939.Stack
{
    static class Diagnostics
    {
        static internal Stopwatch DiagTime;

        static Diagnostics()
        {
            DiagTime = new Stopwatch();
            DiagTime.Start();
        }
    }
}
