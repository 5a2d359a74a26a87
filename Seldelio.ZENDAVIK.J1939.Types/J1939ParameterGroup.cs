namespace Seldelio.ZENDAVIK.J1939.Types
{
    /// <summary>
    /// J1939 Parameter Group constants
    /// </summary>
    public enum J1939ParameterGroup
    {
        /// <summary>
        /// Group numbers with the destination byte cleared.
        /// </summary>
        RQST = 0xEA00,
        TPCM = 0xEC00,
        TPDT = 0xEB00,
        ACL = 0xEE00
    }

} // end ns
