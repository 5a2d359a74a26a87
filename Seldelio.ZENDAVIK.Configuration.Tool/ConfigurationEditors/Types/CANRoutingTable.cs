using System;
using System.Collections.Generic;
using System.Linq;
using Seldelio.ZENDAVIK.Support.Delegates;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class CANRoutingTable
    {
        public static event GenericProxyFunctionDelegate KeyDataChanged;

        public List<CANRoutingTableEntry> RoutingTableEntries { get; set; }

        public enum CANRoutingTableType
        {
            x29Bit,
            x11Bit
        }

        public CANRoutingTableType Type { get; set; }

        public CANRoutingTable()
        {
            RoutingTableEntries = new List<CANRoutingTableEntry>();

            // Entry events are static, so every table built subscribes and relays every entry's
            // changes; a second table relays the same notice twice.
            CANRoutingTableEntry.KeyDataChanged += HandleKeyDataChanged;
            CANRoutingTableEntry.DestinationRoute.KeyDataChanged += HandleKeyDataChanged;
        }

        private void HandleKeyDataChanged()
        {
            // Relays only when a listener is attached; with none the notice is dropped.
            if (KeyDataChanged != null) KeyDataChanged();
        }

        public Boolean CheckForDuplicate(CANRoutingTableEntry e, CANRoutingTableEntry copy = null)
        {
            //if this is a copy we need to make sure it didn't change the ID it's on, we don't need to check the
            //database if it didn't
            if (copy != null && e.MessageId == copy.MessageId && e.SourceBus == copy.SourceBus)
            {
                //id message didn't change and source bus didn't change, this object cannot have produced a duplicate
                //so we can return now and save a lot of time
                return false;
            }

            // True if any stored entry shares source bus and message id, including e itself if it
            // is already in the list.
            return RoutingTableEntries.Count(x => x.SourceBus == e.SourceBus && x.MessageId == e.MessageId) > 0;
        }

        /// <summary>
        /// Empties entries only; Type and event subscriptions stay as they are.
        /// </summary>
        public void ClearLog()
        {
            RoutingTableEntries.Clear();
        }
    }
}
