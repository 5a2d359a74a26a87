namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Writes one product identity field as text, with its secret; returns the send result.
    /// </summary>
    public delegate int WriteProductIdDataDelegate(byte id, string secret, string data);
}
