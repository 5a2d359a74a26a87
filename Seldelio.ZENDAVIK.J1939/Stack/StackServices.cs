using Seldelio.ZENDAVIK.CAN.Types;

namespace Seldelio.ZENDAVIK.J1939.Stack
{
    /// <summary>
    /// This class provides a means to inject static functions into the class
    /// from an external module.
    /// </summary>
    internal static class StackServices
    {
        /// <summary>
        /// Set by every J1939Stack constructor; the last one constructed wins.
        /// </summary>
        internal static CANFrameFunctions.SendCANFramesDelegate SendCANFrames;
    }
}
