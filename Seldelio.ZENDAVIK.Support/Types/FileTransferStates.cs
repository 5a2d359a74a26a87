namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// The outcome of a file transfer to the target, as reported by the file transfer handler.
    /// </summary>
    public enum FileTransferStates
    {
        /// <summary>
        /// The target received the whole file and its MD5 hash matched.
        /// </summary>
        TransferComplete,

        /// <summary>
        /// The target refused the file, could not write it, or its hash did not match.
        /// </summary>
        FileError,

        /// <summary>
        /// The transfer stopped: the target did not answer in time or a send failed.
        /// </summary>
        TransferError
    }
}
