/*
 * Keeps the list of LIN translation table entries and relays the entries' static key-data-changed
 * event through its own static event. It also checks whether an entry clashes with another entry
 * already in the list.
 */
using Seldelio.ZENDAVIK.Support.Delegates;
using System.Collections.Generic;
using System.Linq;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class LINTranslationTable
    {
        public List<LINTranslationTableEntry> TranslationTableEntries { get; set; } = new List<LINTranslationTableEntry>();
        public static event GenericProxyFunctionDelegate KeyDataChanged;
        public LINTranslationTable()
        {
            // The handler is attached to the static entry event once for each table constructed.
            LINTranslationTableEntry.KeyDataChanged += HandleKeyDataChanged;
        }
        private void HandleKeyDataChanged()
        {
            if (KeyDataChanged != null)
                KeyDataChanged();
        }

        public bool CheckForDuplicate(LINTranslationTableEntry e, LINTranslationTableEntry copy = null)
        {
            // Matches share bus, PGN and CA bus id but have a different Uid, so the entry being
            // checked is never counted against itself.
            var d = TranslationTableEntries.Where(x => x.LINBus == e.LINBus && x.J1939Pgn == e.J1939Pgn && x.J1939CaBusId == e.J1939CaBusId && x.Uid != e.Uid).ToList();
            // Any match already using PGN filter mode, or a candidate in PGN mode, clashes on
            // bus, PGN and CA bus alone; otherwise the source address must match too.
            if (d.Any())
                if (d.Any(x => x.SelectedFilterMode == LINConfiguration.FilterMode.J1939Pgn) || e.SelectedFilterMode == LINConfiguration.FilterMode.J1939Pgn)
                {
                    return true;   
                }
                else
                {
                    // Neither side uses PGN filter mode here, so a clash also needs an equal
                    // source address.
                    return d.Any(x=>x.J1939SourceAddress == e.J1939SourceAddress);
                }
            return false;


        }



        public void ClearLog()
        {
            TranslationTableEntries.Clear();
        }
    }
}
