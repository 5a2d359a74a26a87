/*
 * Declares two classes marked Serializable, each holding just one string field for serializers to
 * capture.
 */
using System;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    [Serializable]
    public class CANRoutingTableEntryClipboard
    {
        public String Data;
    }

    [Serializable]
    class ClipboardCarrier
    {
        internal String Payload;
    }
}
