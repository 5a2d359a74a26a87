using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// A list that DataContractSerializer writes and reads as a collection of its items.
    /// </summary>
    [CollectionDataContract]
    public class SerialisableList<T> : List<T>
    {
        public SerialisableList()
        {
        }

        public SerialisableList(int capacity) : base(capacity)
        {
        }

        public SerialisableList(IEnumerable<T> items) : base(items)
        {
        }
    }
}
