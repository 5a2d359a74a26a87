/*
 * Imports 29-bit CAN routing filters from an Excel worksheet into the shared data store, as part
 * of the routing table editor view model. AddFiltersFrom29BitTable first matches the header row
 * against the expected column names. It then parses every later row into a CANRoutingTableEntry,
 * checking the source bus, the Yes destination columns and the identifier fields that the current
 * routing mode needs. Problems are gathered into per-kind lists and shown as warning boxes once
 * all rows are read. The import is all-or-nothing: entries reach DataManager.DataStore only when
 * the header is complete and no row failed, and then the store and the bound properties are
 * refreshed.
 */
using Microsoft.Office.Interop.Excel;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.CANRoutingOptions;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public partial class CANRoutingTableEditorViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns true only when every required header is found and every data row passes, and a
        /// false return means nothing was added. Only the UsedRange taken here is released before
        /// returning; the worksheet itself is left to the caller. With a header row and no data
        /// rows, the result is true and the refresh steps still run with nothing added.
        /// </summary>
        private bool AddFiltersFrom29BitTable(Worksheet worksheet, ImportTabIndex tabIndex)
        {
            bool result = false;

            // UsedRange bounds the whole scan: its row count is the last row read, and its column
            // count is the width of the header search.
            Range range = worksheet.UsedRange;
            int numRows = range.Rows.Count;
            int numColumns = range.Columns.Count;

            // Stays 1 when no cell in row 1 within the used column count has a value.
            int firstColumn = 1;

            string[] importColumnNames = ImportColumnNames(tabIndex);

            Dictionary<string, int> columnIndices = new Dictionary<string, int>();

            List<CANRoutingTableEntry> goodFilters = new List<CANRoutingTableEntry>();
            List<Cell> badDataCells = new List<Cell>();
            List<int> badDestinationRows = new List<int>();
            List<int> badSourceRows = new List<int>();
            List<Cell> missingDataCells = new List<Cell>();

            // One list per expected column name. It is handed to each range check along with the
            // cell position, and read back after all rows to build one out-of-range report per
            // column.
            var rangeExceptionCells = new Dictionary<string, List<Cell>>();
            foreach (string importColumnName in importColumnNames)
            {
                rangeExceptionCells.Add(importColumnName, new List<Cell>());
            }

            // Find active columns
            for (int columnIndex = 1; columnIndex <= numColumns; columnIndex++)
            {
                // The first non-empty header cell marks where the table starts, so a sheet with
                // blank leading columns still maps.
                if (worksheet.Cells[1, columnIndex].Value != null)
                {
                    firstColumn = columnIndex;
                    break;
                }
            }

            //Map column names to columnIndices
            int valuecount = 0;
            for (int j = 0; j < importColumnNames.Length; j++)
            {
                // Scans numColumns cells starting at firstColumn and keeps only the first match
                // for each expected name. Headers are compared after trimming and ignoring case,
                // so a header of " abc " matches the name "ABC". Extra columns are ignored.
                for (int i = firstColumn; i < numColumns + firstColumn; i++)
                {
                    if (worksheet.Cells[1, i].Value != null && importColumnNames[j].ToUpper().Equals(Convert.ToString(worksheet.Cells[1, i].Value).Trim().ToUpper()))
                    {
                        columnIndices.Add(importColumnNames[j], i);
                        ++valuecount;
                        break;
                    }
                }
            }

            //Is this a valid table?
            if (valuecount == importColumnNames.Length)
            {
                // Set true once all headers match, then cleared by any row error. One bad row
                // blocks the whole import, while the remaining rows are still checked so every
                // problem is reported.
                result = true;

                // Row 1 is the header, so data starts at row 2. A failing row is left out of
                // goodFilters and also clears result.
                for (int currentRow = 2; currentRow <= numRows; currentRow++)
                {
                    // destBusColindex is set to the column of each field just before that field is
                    // parsed, so the catch block records that column together with the row.
                    int destBusColindex = 0;
                    bool processRow = true;
                    bool atLeastOne = false;
                    int filterIndex = 0;
                    int priorityIndex = 0;
                    int saIndex = 254;
                    int enableFilter = 0;
                    // One flag per destination column checked below; the route flags of the entry
                    // are set from these flags only if the row is accepted.
                    bool[] proceed = new bool[5] { false, false, false, false, false };
                    CANRoutingTableEntry filter = new CANRoutingTableEntry(5) { FilterType = CANRoutingTable.CANRoutingTableType.x29Bit };

                    try
                    {
                        destBusColindex = columnIndices[ImportColumnNames29Bit[4]];
                        // ParseNumberOrString receives the cell text, and any exception it throws
                        // is sorted by the catch block below.
                        enableFilter = ParseNumberOrString(Convert.ToString(worksheet.Cells[currentRow, destBusColindex].Value));
                        // A failed range check does not end the row: the destination columns are
                        // still read, so the row can also be listed for destination errors.
                        if (IsValueInRange(ImportColumnNames29Bit[4], enableFilter, ranges29BitFilters[ImportColumnNames29Bit[4]][0], ranges29BitFilters[ImportColumnNames29Bit[4]][1], rangeExceptionCells, currentRow, destBusColindex))
                        {
                            // The sheet value is 1-based and SourceBus is 0-based, so a cell value
                            // of 3 becomes SourceBus 2.
                            filter.SourceBus = enableFilter - 1;
                        }
                        else
                        {
                            processRow = false;
                            result = false;
                        }

                        for (int i = 0; i < 5; i++)
                        {
                            // Destination columns are the names at ImportColumnNames11Bit[2] to
                            // [6]. Only a case-insensitive "Yes" enables a route, so a blank cell
                            // or any other text counts as no.
                            proceed[i] = ((string.Compare(Convert.ToString(worksheet.Cells[currentRow, columnIndices[ImportColumnNames11Bit[i + 2]]].Value), "Yes", true) == 0) ? true : false);
                            if (proceed[i])
                            {
                                atLeastOne = true;
                                // Destination index i is 0-based, so it clashes with the source
                                // when i equals enableFilter - 1. With source 2, a Yes in the
                                // second destination column (i = 1) rejects the row.
                                if (i == (enableFilter - 1))
                                {
                                    processRow = false;
                                    badDestinationRows.Add(currentRow);
                                    result = false;
                                }
                            }
                        }

                        // A row with no Yes at all has no route and is rejected.
                        if (!atLeastOne)
                        {
                            badSourceRows.Add(currentRow);
                            processRow = false;
                            result = false;
                        }

                        filter.Comment = Convert.ToString(worksheet.Cells[currentRow, columnIndices[ImportColumnNames11Bit[7]]].Value);

                        // The routing mode in the shared options decides which identifier columns
                        // are read, and the other identifier columns in the row are ignored.
                        // Within each mode, the next field is read only after the previous one
                        // passed its range check, so this switch records at most one range error
                        // per row.
                        switch (DataManager.DataStore.CANRouterOptions.RouteMode)
                        {
                            case RoutingMode.MessageId:
                                destBusColindex = columnIndices[ImportColumnNames29Bit[0]];
                                filterIndex = ParseNumberOrString(Convert.ToString(worksheet.Cells[currentRow, destBusColindex].Value));
                                if (IsValueInRange(ImportColumnNames29Bit[0], filterIndex, ranges29BitFilters[ImportColumnNames29Bit[0]][0], ranges29BitFilters[ImportColumnNames29Bit[0]][1], rangeExceptionCells, currentRow, destBusColindex))
                                {
                                    // The cast happens only after the range check passes, so a
                                    // value outside the configured bounds never reaches MessageId.
                                    filter.MessageId = (uint)filterIndex;
                                }
                                else
                                {
                                    processRow = false;
                                    result = false;
                                }
                                break;

                            case RoutingMode.J1939Pgn:
                                destBusColindex = columnIndices[ImportColumnNames29Bit[2]];
                                filterIndex = ParseNumberOrString(Convert.ToString(worksheet.Cells[currentRow, destBusColindex].Value));
                                if (IsValueInRange(ImportColumnNames29Bit[2], filterIndex, ranges29BitFilters[ImportColumnNames29Bit[2]][0], ranges29BitFilters[ImportColumnNames29Bit[2]][1], rangeExceptionCells, currentRow, destBusColindex))
                                {
                                    filter.J1939Pgn = filterIndex;
                                }
                                else
                                {
                                    processRow = false;
                                    result = false;
                                }
                                break;

                            case RoutingMode.J1939PgnAndSa:
                                destBusColindex = columnIndices[ImportColumnNames29Bit[2]];
                                filterIndex = ParseNumberOrString(Convert.ToString(worksheet.Cells[currentRow, destBusColindex].Value));
                                if (IsValueInRange(ImportColumnNames29Bit[2], filterIndex, ranges29BitFilters[ImportColumnNames29Bit[2]][0], ranges29BitFilters[ImportColumnNames29Bit[2]][1], rangeExceptionCells, currentRow, destBusColindex))
                                {
                                    filter.J1939Pgn = filterIndex;
                                    // The source address column is read only once the PGN is in
                                    // range.
                                    destBusColindex = columnIndices[ImportColumnNames29Bit[3]];
                                    saIndex = ParseNumberOrString(Convert.ToString(worksheet.Cells[currentRow, destBusColindex].Value));
                                    if (IsValueInRange(ImportColumnNames29Bit[3], saIndex, ranges29BitFilters[ImportColumnNames29Bit[3]][0], ranges29BitFilters[ImportColumnNames29Bit[3]][1], rangeExceptionCells, currentRow, destBusColindex))
                                    {
                                        filter.J1939SourceAddress = saIndex;
                                    }
                                    else
                                    {
                                        processRow = false;
                                        result = false;
                                    }
                                }
                                else
                                {
                                    processRow = false;
                                    result = false;
                                }
                                break;

                            case RoutingMode.J1939PriPgnAndSa:
                                destBusColindex = columnIndices[ImportColumnNames29Bit[2]];
                                filterIndex = ParseNumberOrString(Convert.ToString(worksheet.Cells[currentRow, destBusColindex].Value));
                                if (IsValueInRange(ImportColumnNames29Bit[2], filterIndex, ranges29BitFilters[ImportColumnNames29Bit[2]][0], ranges29BitFilters[ImportColumnNames29Bit[2]][1], rangeExceptionCells, currentRow, destBusColindex))
                                {
                                    filter.J1939Pgn = filterIndex;
                                    destBusColindex = columnIndices[ImportColumnNames29Bit[3]];
                                    saIndex = ParseNumberOrString(Convert.ToString(worksheet.Cells[currentRow, destBusColindex].Value));
                                    if (IsValueInRange(ImportColumnNames29Bit[3], saIndex, ranges29BitFilters[ImportColumnNames29Bit[3]][0], ranges29BitFilters[ImportColumnNames29Bit[3]][1], rangeExceptionCells, currentRow, destBusColindex))
                                    {
                                        filter.J1939SourceAddress = saIndex;
                                        // Priority is read last in this mode, after both the PGN
                                        // and the source address passed.
                                        destBusColindex = columnIndices[ImportColumnNames29Bit[1]];
                                        priorityIndex = ParseNumberOrString(Convert.ToString(worksheet.Cells[currentRow, destBusColindex].Value));
                                        if (IsValueInRange(ImportColumnNames29Bit[1], priorityIndex, ranges29BitFilters[ImportColumnNames29Bit[1]][0], ranges29BitFilters[ImportColumnNames29Bit[1]][1], rangeExceptionCells, currentRow, destBusColindex))
                                        {
                                            filter.J1939Priority = priorityIndex;
                                        }
                                        else
                                        {
                                            processRow = false;
                                            result = false;
                                        }
                                    }
                                    else
                                    {
                                        processRow = false;
                                        result = false;
                                    }
                                }
                                else
                                {
                                    processRow = false;
                                    result = false;
                                }
                                break;

                            // An unrecognised mode rejects every row without adding to any error
                            // list, so only the final failure box is shown.
                            default:
                                processRow = false;
                                result = false;
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are sorted by exception type and recorded at destBusColindex. Any
                        // other exception type, such as a missing key in columnIndices, still
                        // rejects the row but names no cell.
                        if (ex is FormatException)  //couldn't parse number or filter option
                        {
                            badDataCells.Add(new Cell(destBusColindex, currentRow));
                        }
                        else if (ex is ArgumentOutOfRangeException || ex is OverflowException) // value from excel file out of range
                        {
                            missingDataCells.Add(new Cell(destBusColindex, currentRow));
                        }
                        processRow = false;
                        result = false;
                    }

                    // Route i is enabled exactly when destination column i held Yes, and the entry
                    // is kept for adding later.
                    if (processRow)
                    {
                        for (int i = 0; i < filter.Routes.Count; i++)
                        {
                            if (proceed[i])
                            {
                                filter.Routes[i].IsEnabled = true;
                            }
                        }

                        goodFilters.Add(filter);
                    }
                }

                // Display errors
                if (badSourceRows.Any())
                {
                    // Each kind of error gets at most one warning box listing every affected row
                    // or cell. All of them are shown before the import decision, so one pass
                    // reports every problem.
                    PMsgBox.Show(
                        "The following row(s) do not contain a destination bus: \n\n     " + string.Join(", ", badSourceRows),
                        "No Destination Bus Error(s)",
                        PMsgBox.Icon.Warning,
                        PMsgBox.Buttons.OK);
                }
                if (badDestinationRows.Any())
                {
                    PMsgBox.Show(
                        "The following row(s) contain a destination bus that matches the source bus: \n\n     " + string.Join(", ", badDestinationRows),
                        "Destination Matches Source Bus Error(s)",
                        PMsgBox.Icon.Warning,
                        PMsgBox.Buttons.OK);
                }
                // Cells were created as (column, row) in the catch block, and their text in the
                // message comes from Cell's own string conversion.
                if (badDataCells.Any())
                {
                    PMsgBox.Show(
                        "The following cells(s) contain invalid data. Check that the type of data in each field is appropriate: \n\n     " + string.Join(", ", badDataCells),
                        "Invalid Data Error(s)",
                        PMsgBox.Icon.Warning,
                        PMsgBox.Buttons.OK);
                }
                if (missingDataCells.Any())
                {
                    PMsgBox.Show(
                        "The following cells(s) have missing information: \n\n     " + string.Join(", ", missingDataCells),
                        "Missing Information Error(s)",
                        PMsgBox.Icon.Warning,
                        PMsgBox.Buttons.OK);
                }
                // One box per expected column that had out-of-range values. Placeholder {3} takes
                // the tab name from the second entry of ImportTabNameLookUp, and {1} and {2} take
                // that column's bounds from ranges29BitFilters.
                foreach (var key in rangeExceptionCells.Keys)
                {
                    if (rangeExceptionCells[key].Any())
                    {
                        PMsgBox.Show(
                            string.Format("The following cells(s) in the {3} tab have a {0} that is out of range ({1} to {2}):\n\n     ", key, ranges29BitFilters[key][0], ranges29BitFilters[key][1], ImportTabNameLookUp.ElementAt(1).Value) + string.Join(", ", rangeExceptionCells[key]),
                            "Out of Range Error(s)",
                            PMsgBox.Icon.Warning,
                            PMsgBox.Buttons.OK);
                    }
                }

                // Any row error cleared result, so the good rows are discarded too. The table
                // changes only if every row passed.
                if (result)
                {
                    //Add filters
                    foreach (var filter in goodFilters)
                    {
                        // Entries are appended in sheet row order.
                        DataManager.DataStore.CANRoutingTable29Bit.RoutingTableEntries.Add(filter);
                    }
                    // These steps run after the entries are added so the store and the view pick
                    // up the new filters. The old entries are kept, so re-importing the same sheet
                    // adds them again.
                    // PostLoad clears the edited flag, so the edit is reported after it.
                    DataManager.PostLoad();
                    DataManager.OnDataItemEdited();
                    TestData();
                    // These notifications make bindings on LocalRoutingTable and
                    // SelectedRoutingEntry read their values again after the store has changed.
                    OnPropertyChanged(nameof(LocalRoutingTable));
                    OnPropertyChanged(nameof(SelectedRoutingEntry));
                }
                else
                {
                    // Shown after the per-error boxes. A true return never comes with this
                    // message.
                    PMsgBox.Show("Worksheet was not imported due to one or more errors.", "29-Bit CAN Filter Import Failed", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
                }
            }
            else //columns not present
            {
                // When any expected header is missing, no data row is read and no per-row boxes
                // appear, so result stays false.
                PMsgBox.Show("Not all required columns for 29-Bit CAN Filter worksheet were found.", "29-Bit CAN Filter Worksheet Columns Error", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
            }

            //Cleanup
            if (System.Runtime.InteropServices.Marshal.IsComObject(range)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(range);
            // Reached on both the import path and the missing-column path, after the UsedRange COM
            // reference has been released.
            return result;
        }
    }
}
