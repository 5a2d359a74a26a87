namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// State of the target's product licence as the target reports it (state byte 0 to 3).
    /// </summary>
    public enum ProductLicenceState
    {
        AbsentOrInvalid = 0,
        Valid = 1,
        Expired = 2,
        NotYetValid = 3
    }
}
