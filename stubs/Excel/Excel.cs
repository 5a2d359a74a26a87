// Stand-in for Microsoft.Office.Interop.Excel: the members the Configuration Tool calls to read
// .xlsx workbooks (Application, Workbooks.Open, Sheets[n], UsedRange, Cells[row, column].Value),
// reading the workbook's Office Open XML directly instead of driving Excel over COM. Read only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// The Excel application: here only the way to its workbooks. As in Excel's interop,
    /// "new Application()" makes an ApplicationClass.
    /// </summary>
    [ComImport, Guid("000208D5-0000-0000-C000-000000000046"), CoClass(typeof(ApplicationClass))]
    public interface Application
    {
        Workbooks Workbooks { get; }

        /// <summary>
        /// No window exists, so 0.
        /// </summary>
        int Hwnd { get; }

        Application Application { get; }

        void Quit();
    }

    public class ApplicationClass : Application
    {
        public Workbooks Workbooks { get; private set; }

        public int Hwnd { get { return 0; } }

        public Application Application { get { return this; } }

        public ApplicationClass()
        {
            Workbooks = new Workbooks();
        }

        public void Quit()
        {
        }
    }

    /// <summary>
    /// The open workbooks.
    /// </summary>
    public class Workbooks
    {
        private readonly List<Workbook> open = new List<Workbook>();

        /// <summary>
        /// Reads the .xlsx at filename. The further arguments of Excel's Open are accepted and
        /// ignored.
        /// </summary>
        public Workbook Open(string filename, params object[] options)
        {
            Workbook w = new Workbook(filename);
            open.Add(w);
            return w;
        }

        public void Close()
        {
            open.Clear();
        }
    }

    /// <summary>
    /// A workbook read into memory.
    /// </summary>
    public class Workbook
    {
        public Sheets Sheets { get; private set; }

        internal Workbook(string filename)
        {
            XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
            List<Worksheet> sheets = new List<Worksheet>();
            using (ZipArchive zip = new ZipArchive(File.OpenRead(filename), ZipArchiveMode.Read))
            {
                List<string> shared = new List<string>();
                ZipArchiveEntry sharedEntry = zip.GetEntry("xl/sharedStrings.xml");
                if (sharedEntry != null)
                {
                    shared = Load(sharedEntry).Root.Elements(main + "si").Select(si => string.Concat(si.Descendants(main + "t").Select(t => t.Value))).ToList();
                }
                Dictionary<string, string> targets = Load(zip.GetEntry("xl/_rels/workbook.xml.rels")).Root.Elements(pkg + "Relationship")
                    .ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target"));
                // Sheets in workbook order; Sheets[1] is the first.
                foreach (XElement sheet in Load(zip.GetEntry("xl/workbook.xml")).Root.Element(main + "sheets").Elements(main + "sheet"))
                {
                    string target = targets[(string)sheet.Attribute(rel + "id")].TrimStart('/');
                    ZipArchiveEntry entry = zip.GetEntry(target.StartsWith("xl/") ? target : "xl/" + target);
                    sheets.Add(new Worksheet(Load(entry), shared, main));
                }
            }
            Sheets = new Sheets(sheets);
        }

        private static XDocument Load(ZipArchiveEntry entry)
        {
            using (Stream s = entry.Open())
            {
                return XDocument.Load(s);
            }
        }

        /// <summary>
        /// Nothing is written back, so the argument (save changes) is ignored.
        /// </summary>
        public void Close(object saveChanges = null)
        {
        }
    }

    /// <summary>
    /// The worksheets of a workbook, numbered from 1.
    /// </summary>
    public class Sheets
    {
        private readonly List<Worksheet> sheets;

        internal Sheets(List<Worksheet> sheets)
        {
            this.sheets = sheets;
        }

        public Worksheet this[int index] { get { return sheets[index - 1]; } }
    }

    /// <summary>
    /// One worksheet's cell values.
    /// </summary>
    public class Worksheet
    {
        private readonly Dictionary<Tuple<int, int>, object> values = new Dictionary<Tuple<int, int>, object>();

        internal Worksheet(XDocument sheet, List<string> shared, XNamespace main)
        {
            foreach (XElement c in sheet.Descendants(main + "c"))
            {
                string reference = (string)c.Attribute("r");
                int i = 0, column = 0;
                while (i < reference.Length && char.IsLetter(reference[i]))
                {
                    column = column * 26 + (char.ToUpperInvariant(reference[i++]) - 'A' + 1);
                }
                int row = int.Parse(reference.Substring(i), CultureInfo.InvariantCulture);
                string type = (string)c.Attribute("t");
                string v = (string)c.Element(main + "v");
                object value;
                switch (type)
                {
                    case "s":
                        value = shared[int.Parse(v, CultureInfo.InvariantCulture)];
                        break;
                    case "inlineStr":
                        value = string.Concat(c.Descendants(main + "t").Select(t => t.Value));
                        break;
                    case "str":
                        value = v;
                        break;
                    case "b":
                        value = v == "1";
                        break;
                    default:
                        value = v == null ? null : (object)double.Parse(v, CultureInfo.InvariantCulture);
                        break;
                }
                if (value != null)
                {
                    values[Tuple.Create(row, column)] = value;
                }
            }
            int rows = values.Count == 0 ? 0 : values.Keys.Max(k => k.Item1);
            int columns = values.Count == 0 ? 0 : values.Keys.Max(k => k.Item2);
            UsedRange = new Range(this, 1, 1, rows, columns);
            Cells = new Range(this, 1, 1, rows, columns);
        }

        internal object ValueAt(int row, int column)
        {
            object value;
            return values.TryGetValue(Tuple.Create(row, column), out value) ? value : null;
        }

        /// <summary>
        /// From A1 to the last row and column holding a value.
        /// </summary>
        public Range UsedRange { get; private set; }

        /// <summary>
        /// Every cell; Cells[row, column] (from 1) is one cell.
        /// </summary>
        public Range Cells { get; private set; }
    }

    /// <summary>
    /// A block of cells.
    /// </summary>
    public class Range
    {
        private readonly Worksheet sheet;
        private readonly int row, column, rowCount, columnCount;

        internal Range(Worksheet sheet, int row, int column, int rowCount, int columnCount)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
            this.rowCount = rowCount;
            this.columnCount = columnCount;
        }

        /// <summary>
        /// The cell at row and column counted from this range's first cell (from 1).
        /// </summary>
        public Range this[int r, int c] { get { return new Range(sheet, row + r - 1, column + c - 1, 1, 1); } }

        /// <summary>
        /// The value of the first cell: a string, a double, a bool, or null when empty.
        /// </summary>
        public object Value { get { return sheet.ValueAt(row, column); } }

        public Range Rows { get { return new Range(sheet, row, column, rowCount, 1); } }

        public Range Columns { get { return new Range(sheet, row, column, 1, columnCount); } }

        /// <summary>
        /// Rows of a Rows range, columns of a Columns range, cells otherwise.
        /// </summary>
        public int Count { get { return columnCount == 1 ? rowCount : rowCount == 1 ? columnCount : rowCount * columnCount; } }
    }
}
