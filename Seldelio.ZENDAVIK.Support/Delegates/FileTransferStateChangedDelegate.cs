using System;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// A file transfer to the target, named by the id its start gave out, reached a final state.
    /// </summary>
    public delegate void FileTransferStateChangedDelegate(Guid id, bool success, FileTransferStates state);
}
