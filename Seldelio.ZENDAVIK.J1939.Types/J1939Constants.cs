namespace Seldelio.ZENDAVIK.J1939.Types
{
    /// <summary>
    /// J1939 constants that are not parameter group numbers or addresses.
    /// </summary>
    public enum J1939Constants
    {
        /// <summary>
        /// The priority an address claim is sent with (J1939-81).
        /// </summary>
        DefaultAddressClaimPriority = 6
    }
}
