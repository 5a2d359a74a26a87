/*
 * Imports 11-bit CAN routing filters from one Excel worksheet into the shared 11-bit routing
 * table. Row 1 is read as the header row and must hold every required column name. Each later row
 * is checked for its message id and source bus range, its destination buses and its data. Entries
 * are first gathered in a local list, and the table is changed only when the whole sheet passed.
 * Errors are reported by category in message boxes, and the used-range COM object is released
 * before returning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.WPF.Controls;
using Excel = Microsoft.Office.Interop.Excel;
namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public partial class CANRoutingTableEditorViewModel : INotifyPropertyChanged
    {
        private bool AddFiltersFrom11BitTable(Excel.Worksheet worksheet, ImportTabIndex tabIndex)
        {
            // Stays false when the header check fails; after that it is set true and cleared by
            // any row error, so it decides whether anything is imported and is also what the
            // method returns.
            bool returnValue = false;
            // Identifies worksheet range
            Excel.Range xlRange = worksheet.UsedRange;
            int xlRowCount = xlRange.Rows.Count;
            int xlColCount = xlRange.Columns.Count;
            int firstHeaderColumn = 1;

            string[] importColumnNames = ImportColumnNames(tabIndex);
            Dictionary<string, int> columnIndexes = new Dictionary<string, int>();
            // Valid rows are only staged here. If any other row fails, the whole list is dropped,
            // so an import is all or nothing.
            List<Types.CANRoutingTableEntry> concurrent11BitList = new List<Types.CANRoutingTableEntry>();
            List<Cell> invalidDataCellList = new List<Cell>();
            List<int> matchingSourceDestinationRowsList = new List<int>();
            List<int> missingDestinationBusRowList = new List<int>();
            List<Cell> missingDataCellList = new List<Cell>();
            // One list per required column name, so out-of-range cells can be reported separately
            // for each field after all rows are read.
            Dictionary<string, List<Cell>> outOfRange11BitCellLists = new Dictionary<string, List<Cell>>();
            foreach(string columnHeader in importColumnNames)
            {
                outOfRange11BitCellLists.Add(columnHeader, new List<Cell>());
            }

            // Find the first column in the header row that has a value
            for(int colIndex = 1; colIndex <= xlColCount; colIndex++)
            {
                // If row 1 has no value in any used column, firstHeaderColumn stays at 1.
                if(!(worksheet.Cells[1, colIndex].Value == null))
                {
                    firstHeaderColumn = colIndex;
                    break;
                }
            }

            int countColHeadersFound = 0;
            for(int importColNameIndex = 0; importColNameIndex < importColumnNames.Length; importColNameIndex++)
            {
                // The scan window is shifted by the first header column, so it still covers
                // xlColCount columns when the used range does not start at column A. For example,
                // headers in columns C to J give firstHeaderColumn 3 and a scan of columns 3 to
                // 10.
                for(int colIndex = firstHeaderColumn; colIndex < xlColCount + firstHeaderColumn; colIndex++)
                {
                    if(!(worksheet.Cells[1, colIndex].Value == null))
                    {
                        // The match ignores case and surrounding spaces in the sheet, so " bus "
                        // matches "Bus". Only the first matching column is used for each name.
                        if(importColumnNames[importColNameIndex].ToUpper().Equals(Convert.ToString(worksheet.Cells[1, colIndex].Value).Trim().ToUpper()))
                        {
                            columnIndexes.Add(importColumnNames[importColNameIndex], colIndex);
                            countColHeadersFound++;
                            break;
                        }
                    }
                }
            }

            // If all columns are found then proceed to import values
            if(countColHeadersFound == importColumnNames.Length)
            {
                int currentColumnIndex = 0;
                returnValue = true;
                // Loop through every row excluding header row (1)
                for(int rowIndex = 2; rowIndex <= xlRowCount; rowIndex++)
                {
                    try
                    {
                        // A row is staged only if this is still true after all checks: both ranges
                        // pass, at least one destination is set, and no destination equals the
                        // source.
                        bool AddRouteToList = false;
                        // Indexes 0 to 4 are the five destination bus columns, which are required
                        // names 2 to 6.
                        bool[] routingArray = new bool[5];
                        // currentColumnIndex is updated before each read so the catch block can
                        // report the cell that threw. The destination and comment reads below do
                        // not update it, so a failure there is reported against the Bus column.
                        currentColumnIndex = columnIndexes[ImportColumnNames11Bit[0]]; //MessageId
                        int MessageId = ParseNumberOrString(Convert.ToString(worksheet.Cells[rowIndex, currentColumnIndex].Value));
                        if(IsValueInRange(ImportColumnNames11Bit[0], MessageId, ranges11BitFilters[ImportColumnNames11Bit[0]][0], ranges11BitFilters[ImportColumnNames11Bit[0]][1], outOfRange11BitCellLists, rowIndex, currentColumnIndex))
                        {
                            currentColumnIndex = columnIndexes[ImportColumnNames11Bit[1]];//Bus
                            int routeBus = ParseNumberOrString(Convert.ToString(worksheet.Cells[rowIndex, currentColumnIndex].Value));
                            if(IsValueInRange(ImportColumnNames11Bit[1], routeBus, ranges11BitFilters[ImportColumnNames11Bit[1]][0], ranges11BitFilters[ImportColumnNames11Bit[1]][1], outOfRange11BitCellLists, rowIndex, currentColumnIndex))
                            {
                                AddRouteToList = true;

                                bool atLeastOneRoutingArrayChecked = false;
                                for(int busIndex = 0; busIndex < 5; busIndex++)
                                {
                                    // A destination counts as chosen only when its cell text is
                                    // "Yes" in any letter case. Any other text leaves that bus
                                    // unrouted without raising an error.
                                    routingArray[busIndex] = String.Compare(Convert.ToString(worksheet.Cells[rowIndex, columnIndexes[ImportColumnNames11Bit[busIndex + 2]]].Value), "Yes", true) == 0;
                                    if(routingArray[busIndex])
                                    {
                                        atLeastOneRoutingArrayChecked = true;
                                        // The sheet numbers buses from 1 while busIndex starts at
                                        // 0. For example, Bus 2 with "Yes" in the second
                                        // destination column gives busIndex 1 == 2 - 1, and the
                                        // row is rejected as routing to its own source.
                                        if(busIndex == (routeBus - 1))
                                        {
                                            AddRouteToList = false;
                                            matchingSourceDestinationRowsList.Add(rowIndex);
                                            returnValue = false;
                                        }
                                    }
                                }

                                string commentString = Convert.ToString(worksheet.Cells[rowIndex, columnIndexes[ImportColumnNames11Bit[7]]].Value); // Comment

                                // This check runs even when the row was already rejected for a
                                // matching source, so one row can appear in both error lists.
                                if(!atLeastOneRoutingArrayChecked)
                                {
                                    missingDestinationBusRowList.Add(rowIndex);
                                    AddRouteToList = false;
                                    returnValue = false;
                                }

                                if(AddRouteToList)
                                {
                                    Types.CANRoutingTableEntry anEntry = new Types.CANRoutingTableEntry(5);
                                    anEntry.FilterType = CANRoutingTable.CANRoutingTableType.x11Bit;
                                    anEntry.MessageId = (uint)MessageId;
                                    // Stored 0-based to match the destination indexes, so sheet
                                    // bus 1 becomes SourceBus 0.
                                    anEntry.SourceBus = routeBus - 1;
                                    anEntry.Comment = commentString;

                                    // Only routes marked "Yes" are enabled here. The others keep
                                    // whatever state the new entry was constructed with.
                                    for(int busIndex = 0; busIndex < anEntry.Routes.Count; busIndex++)
                                    {
                                        if(routingArray[busIndex])
                                        {
                                            anEntry.Routes[busIndex].IsEnabled = true;
                                        }
                                    }

                                    concurrent11BitList.Add(anEntry);
                                }
                            }
                            else
                            {
                                returnValue = false;
                            }
                        }
                        else
                        {
                            returnValue = false;
                        }
                    }
                    catch(Exception ex)
                    {
                        returnValue = false;
                        // Exceptions other than these three still fail the import but add no cell
                        // to any list, so only the general failure message reports them.
                        if(ex is FormatException)
                        {
                            invalidDataCellList.Add(new Cell(currentColumnIndex, rowIndex));
                        }
                        else if((ex is ArgumentOutOfRangeException) ||
                                (ex is OverflowException))
                        {
                            missingDataCellList.Add(new Cell(currentColumnIndex, rowIndex));
                        }
                    }
                }

                // Each category gets its own message box, and all of them are shown before the
                // overall result, so a user sees every problem from a single pass.
                if(missingDestinationBusRowList.Any())
                {
                    PMsgBox.Show("The following row(s) do not contain a destination bus: \n\n     " + string.Join(", ", missingDestinationBusRowList), "No Destination Bus Error(s)", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }

                if(matchingSourceDestinationRowsList.Any())
                {
                    PMsgBox.Show("The following row(s) contain a destination bus that matches the source bus: \n\n    " + string.Join(", ", matchingSourceDestinationRowsList), "Destination Matches Source Bus Error(s)", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }

                if(invalidDataCellList.Any())
                {
                    PMsgBox.Show("The following cells(s) contain invalid data. Check that the type of data in each field is appropriate: \n\n     " + string.Join(", ", invalidDataCellList), "Invalid Data Error(s)", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }

                if(missingDataCellList.Any())
                {
                    PMsgBox.Show("The following cells(s) have missing information: \n\n     " + string.Join(", ", missingDataCellList), "Missing Information Error(s)", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }

                foreach(string fieldName in outOfRange11BitCellLists.Keys)
                {
                    if(outOfRange11BitCellLists[fieldName].Any())
                    {
                        // Format placeholders {1} and {2} show the allowed range for that field,
                        // and {3} shows the name of the first entry in the tab-name lookup.
                        PMsgBox.Show(String.Format("The following cells(s) in the {3} tab have a {0} that is out of range ({1} to {2}) and have not been added:\n\n     ", fieldName, ranges11BitFilters[fieldName][0], ranges11BitFilters[fieldName][1], ImportTabNameLookUp.ElementAt(0).Value) + string.Join(", ", outOfRange11BitCellLists[fieldName]), "Out of Range Error(s)", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                    }
                }

                // A sheet with a valid header and no data rows also reaches here. It adds nothing,
                // but the reload, edit and refresh steps below still run.
                if(returnValue)
                {
                    foreach(Types.CANRoutingTableEntry routeEntry in concurrent11BitList)
                    {
                        Data.DataManager.DataStore.CANRoutingTable11Bit.RoutingTableEntries.Add(routeEntry);
                    }
                    // These steps run only after every entry has been added, so the change is
                    // reported and the view refreshed once per import.
                    // PostLoad clears the edited flag, so the edit is reported after it.
                    DataManager.PostLoad();
                    DataManager.OnDataItemEdited();
                    TestData();
                    OnPropertyChanged("LocalRoutingTable");
                    OnPropertyChanged("SelectedRoutingEntry");
                }
                else
                {
                    PMsgBox.Show("Worksheet was not imported due to one or more errors.", "11-Bit CAN Filter Import Failed", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }
            }
            else
            {
                PMsgBox.Show("Not all required columns in 11-Bit CAN Filter worksheet were found.", "11-Bit CAN Filter Worksheet Columns Error", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
            }
            // Cleaning up by releaseing the unused COM object
            // Only Excel's own COM objects are released; the stand-in's are plain objects.
            if (System.Runtime.InteropServices.Marshal.IsComObject(xlRange)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(xlRange);

            // True only when the headers matched and every data row was accepted and added.
            return returnValue;
        }
    }
}
