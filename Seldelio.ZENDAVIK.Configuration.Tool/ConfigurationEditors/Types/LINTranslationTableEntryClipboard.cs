/*
 * Holds a single public string field in a class marked serializable.
 */
using Seldelio.ZENDAVIK.Support.Delegates;
using System;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    [Serializable]
    public class LINTranslationTableEntryClipboard
    {
        public string Data;
    }
}
