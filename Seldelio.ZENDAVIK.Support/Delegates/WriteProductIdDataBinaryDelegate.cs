namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Writes one product identity field as bytes, with its secret; returns the send result.
    /// </summary>
    public delegate int WriteProductIdDataBinaryDelegate(byte id, string secret, byte[] data);
}
