/*
 * Converts between a ClientCase and spreadsheet files. Import picks a reader by file extension and
 * turns the file into a list of SheetTable grids of strings, and FromSheets maps those grids onto
 * agent labels and payee columns. Export builds the same kind of grids from a ClientCase, and
 * WriteXlsx packs them into a minimal .xlsx ZIP of hand-built XML parts. ReadXlsx parses the ZIP
 * directly with System.IO.Compression and LINQ to XML. An .xls file goes through Excel automation,
 * is saved as a temporary .xlsx and then takes the .xlsx path. Cell values travel as strings in
 * both directions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace LormeLix
{
    /// <summary>Dependency-free reader and writer for the client workbook (.xlsx), payee CSV files and, through Microsoft Excel, legacy .xls files.</summary>
    public static class ExcelIO
    {
        /// <summary>
        /// Import matches both sheet names without regard to case, and Export writes them exactly
        /// as given, so the tabs of an exported file are found again by name.
        /// </summary>
        const string AgentSheet = "Withholding Agent";
        const string PayeeSheet = "Payees";
        static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace DocRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// The extension check ignores case, so "Clients.XLSX" takes the .xlsx path. Any other
        /// extension, or none, throws NotSupportedException before the file is opened.
        /// </summary>
        public static ClientCase Import(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".xlsx") return FromSheets(ReadXlsx(path));
            // A CSV file holds payees only; its first line names the columns.
            if (extension == ".csv") return FromSheets(new List<SheetTable> { new SheetTable { Name = PayeeSheet, Rows = Ftb1023S.ParseCsv(File.ReadAllText(path)).Select(r => r.ToList()).ToList() } });
            if (extension == ".xls") return FromSheets(ReadXls(path));
            throw new NotSupportedException("Choose an Excel workbook (.xlsx or .xls) or a CSV payee file.");
        }

        /// <summary>
        /// With legacy set to true, only the Payees sheet is written, so a reimport keeps the agent
        /// defaults. Both forms write .xlsx content, whatever extension the path has.
        /// </summary>
        public static void Export(string path, ClientCase data, bool legacy)
        {
            List<SheetTable> sheets = new List<SheetTable>();
            if (!legacy)
            {
                SheetTable agent = new SheetTable { Name = AgentSheet };
                agent.Rows.Add(new List<string> { "Field", "Value" });
                // One label a row in Model.AgentLabels order, so label i sits on row i + 2.
                foreach (string label in Model.AgentLabels) agent.Rows.Add(new List<string> { label, data.Agent[label] });
                sheets.Add(agent);
            }
            SheetTable payees = new SheetTable { Name = PayeeSheet };
            // The header row must come first: FromSheets reads row 1 as column names, so without
            // it the first payee would become the headers.
            payees.Rows.Add(Model.PayeeHeaders.ToList());
            // Only the rows that Model.CurrentRows returns are written; the round-trip test
            // expects a deleted payee to be absent after reimport.
            foreach (DataRow row in Model.CurrentRows(data.Payees))
                payees.Rows.Add(Model.PayeeHeaders.Select(h => Convert.ToString(row[h])).ToList());
            sheets.Add(payees);
            WriteXlsx(path, sheets);
        }

        /// <summary>
        /// Starts from a new ClientCase and overwrites only what the sheets supply, so anything
        /// missing keeps the defaults of a new client.
        /// </summary>
        static ClientCase FromSheets(List<SheetTable> sheets)
        {
            ClientCase client = new ClientCase();
            SheetTable agent = sheets.FirstOrDefault(s => string.Equals(s.Name, AgentSheet, StringComparison.OrdinalIgnoreCase));
            if (agent != null)
            {
                // Row 1 is the header. Labels are read by name, ignoring case; labels that are not
                // in the sheet keep the defaults of a new client.
                foreach (List<string> row in agent.Rows.Skip(1))
                {
                    string label = row.Count > 0 ? row[0].Trim() : "";
                    // The value is not trimmed, so leading spaces in a note survive a round trip.
                    // A label row with no second cell sets the value to "".
                    if (client.Agent.ContainsKey(label)) client.Agent[label] = row.Count > 1 ? row[1] : "";
                }
            }
            // A workbook without a Payees tab, such as a legacy payee file, uses its first other
            // sheet.
            SheetTable payees = sheets.FirstOrDefault(s => string.Equals(s.Name, PayeeSheet, StringComparison.OrdinalIgnoreCase)) ?? sheets.FirstOrDefault(s => s != agent);
            if (payees == null || payees.Rows.Count == 0) return client;
            List<string> headers = payees.Rows[0];
            // Maps each header cell to its PayeeHeaders spelling, or to null when it matches none,
            // so columns[i] is the target of column i. For example, " total income " becomes
            // "Total Income", and "Unknown" becomes null and its column is skipped.
            string[] columns = headers.Select(h => Model.PayeeHeaders.FirstOrDefault(p => string.Equals(p, h.Trim(), StringComparison.OrdinalIgnoreCase))).ToArray();
            foreach (List<string> row in payees.Rows.Skip(1))
            {
                // A row with no cells also passes All, so empty rows are dropped. A row whose only
                // non-blank cell sits under an unknown header is still added, with every field
                // left DBNull.
                if (row.All(string.IsNullOrWhiteSpace)) continue;
                DataRow payee = client.Payees.NewRow();
                // Empty strings are not assigned, which leaves DBNull in those fields. Cells
                // beyond the header row's width, or past the end of a short row, are ignored.
                for (int i = 0; i < columns.Length && i < row.Count; i++) if (columns[i] != null && row[i].Length > 0) payee[columns[i]] = row[i];
                client.Payees.Rows.Add(payee);
            }
            return client;
        }

        /// <summary>
        /// Needs an Excel COM server. Any failure to create it, not only its absence, becomes the
        /// InvalidOperationException below.
        /// </summary>
        static List<SheetTable> ReadXls(string path)
        {
            // Legacy .xls is converted by Microsoft Excel itself through late-bound automation.
            dynamic excel = null;
            try { Type type = Type.GetTypeFromProgID("Excel.Application"); if (type != null) excel = Activator.CreateInstance(type); }
            catch { excel = null; }
            if (excel == null) throw new InvalidOperationException("Importing an .xls workbook needs Microsoft Excel, which could not be started on this computer.\nOpen the file in a spreadsheet program and save it as an Excel workbook (.xlsx); .xlsx files import without Excel.");
            // A new GUID gives each call its own temporary file, so two imports running at once do
            // not overwrite each other's copy.
            string temp = Path.Combine(Path.GetTempPath(), "592pro-xls-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                // Alerts are turned off so that Excel does not stop on a prompt while it runs
                // unseen.
                excel.DisplayAlerts = false;
                // Opens with link updating off (0) and as read-only (true), so the source file is
                // not changed.
                dynamic book = excel.Workbooks.Open(Path.GetFullPath(path), 0, true);
                book.SaveAs(temp, 51); // 51 = xlOpenXMLWorkbook
                book.Close(false);
                return ReadXlsx(temp);
            }
            finally
            {
                // Quit runs even when Open or SaveAs throws, and the temporary copy is deleted
                // only after ReadXlsx has finished with it.
                excel.Quit();
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Returns one SheetTable per sheet, in the order that workbook.xml lists them. A ZIP
        /// without workbook.xml is refused as not being a workbook.
        /// </summary>
        static List<SheetTable> ReadXlsx(string path)
        {
            List<SheetTable> sheets = new List<SheetTable>();
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                XDocument book = Load(zip, "xl/workbook.xml");
                if (book == null) throw new InvalidDataException("This file is not an Excel workbook.");
                // Relationships are keyed by Id; a missing rels part gives an empty map, and every
                // sheet is then skipped. Duplicate Ids make ToDictionary throw.
                Dictionary<string, XElement> rels = (Load(zip, "xl/_rels/workbook.xml.rels") ?? new XDocument(new XElement("Relationships")))
                    .Root.Elements(PackageRel + "Relationship").ToDictionary(r => (string)r.Attribute("Id"));
                List<string> shared = new List<string>();
                XElement sharedRel = rels.Values.FirstOrDefault(r => ((string)r.Attribute("Type") ?? "").EndsWith("/sharedStrings"));
                // The shared-strings part is found through its relationship type first, with the
                // usual path as the fallback. Without either, shared stays empty and every "s"
                // cell reads as "".
                XDocument strings = Load(zip, sharedRel != null ? PartName((string)sharedRel.Attribute("Target")) : "xl/sharedStrings.xml");
                if (strings != null) shared = strings.Root.Elements(Main + "si").Select(Text).ToList();
                foreach (XElement sheet in book.Root.Descendants(Main + "sheet"))
                {
                    XElement rel;
                    // A sheet whose r:id has no relationship, or whose part is missing, is left
                    // out rather than failing the import.
                    if (!rels.TryGetValue((string)sheet.Attribute(DocRel + "id") ?? "", out rel)) continue;
                    XDocument xml = Load(zip, PartName((string)rel.Attribute("Target")));
                    if (xml == null) continue;
                    SheetTable table = new SheetTable { Name = (string)sheet.Attribute("name") };
                    // The row's own r attribute is not read, so gaps between rows close up: rows
                    // 1, 2 and 4 become table rows 0, 1 and 2.
                    foreach (XElement row in xml.Root.Descendants(Main + "row"))
                    {
                        List<string> values = new List<string>();
                        foreach (XElement cell in row.Elements(Main + "c"))
                        {
                            // The cell reference (r="C5") places the value, so skipped cells stay
                            // blank.
                            string reference = (string)cell.Attribute("r");
                            // A cell without a reference goes after the last filled column.
                            // Example: C1 after A1 gives column 2, so values grows to three
                            // entries and B is left "".
                            int column = reference == null ? values.Count : ColumnIndex(reference);
                            while (values.Count <= column) values.Add("");
                            values[column] = CellValue(cell, shared);
                        }
                        table.Rows.Add(values);
                    }
                    sheets.Add(table);
                }
            }
            return sheets;
        }

        /// <summary>
        /// Returns null for a missing entry so that callers can choose a fallback; malformed XML
        /// still throws from XDocument.Load.
        /// </summary>
        static XDocument Load(ZipArchive zip, string name)
        {
            ZipArchiveEntry entry = zip.GetEntry(name);
            if (entry == null) return null;
            using (Stream stream = entry.Open()) return XDocument.Load(stream);
        }

        /// <summary>Relationship targets are relative to xl/ unless they start with "/".</summary>
        static string PartName(string target) { return target.StartsWith("/") ? target.Substring(1) : "xl/" + target; }

        /// <summary>Rich text is kept as its plain runs; phonetic hints are left out.</summary>
        static string Text(XElement item) { return string.Concat(item.Descendants(Main + "t").Where(t => t.Parent.Name != Main + "rPh").Select(t => t.Value)); }

        /// <summary>
        /// Reads the leading letters of a cell reference as base 26 with A = 1, stops at the first
        /// non-letter, then subtracts one. For example, "C5" gives 3 - 1 = 2, and "AB7" gives 1 ×
        /// 26 + 2 - 1 = 27.
        /// </summary>
        static int ColumnIndex(string reference)
        {
            int index = 0;
            foreach (char c in reference.ToUpperInvariant()) { if (c < 'A' || c > 'Z') break; index = index * 26 + (c - 'A' + 1); }
            return index - 1;
        }

        static string CellValue(XElement cell, List<string> shared)
        {
            // A missing t attribute means a number in the spreadsheet format, hence the default
            // "n".
            string type = (string)cell.Attribute("t") ?? "n";
            string raw = (string)cell.Element(Main + "v") ?? "";
            if (type == "inlineStr") return cell.Element(Main + "is") == null ? "" : Text(cell.Element(Main + "is"));
            // An index that is not a number, or that lies outside the shared list, gives ""
            // instead of throwing.
            if (type == "s") { int i; return int.TryParse(raw, out i) && i >= 0 && i < shared.Count ? shared[i] : ""; }
            // Booleans come back as the words "TRUE" and "FALSE", not as "1" and "0".
            if (type == "b") return raw == "1" ? "TRUE" : "FALSE";
            double number;
            // Numbers are shown with the 15 significant digits Excel displays, so 65.22 stored as
            // 65.219999999999999 comes back as "65.22".
            if (type == "n" && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number.ToString("G15", CultureInfo.InvariantCulture);
            // Other cell types, and numbers that fail to parse, are returned as the stored text.
            return raw;
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. Writes one worksheet part per sheet
        /// (sheet1.xml onward, linked by rId1 onward), plus the content types, the package and
        /// workbook relationships, the workbook and a one-style stylesheet. The styles relationship
        /// uses the Id "rIdStyles", so it cannot clash with a numbered sheet Id.
        /// </summary>
        static void WriteXlsx(string path, List<SheetTable> sheets)
        {
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
                // Every part needs a content type: the Defaults cover .rels and other .xml parts,
                // and each worksheet gets its own Override in the loop below.
                XElement contentTypes = new XElement(types + "Types",
                    new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                    new XElement(types + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")));
                XElement bookRels = new XElement(PackageRel + "Relationships",
                    Relationship("rIdStyles", "styles", "styles.xml"));
                XElement sheetList = new XElement(Main + "sheets");
                for (int i = 0; i < sheets.Count; i++)
                {
                    string part = "worksheets/sheet" + (i + 1) + ".xml";
                    contentTypes.Add(new XElement(types + "Override", new XAttribute("PartName", "/xl/" + part), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
                    // The same i + 1 gives the part file name, the relationship Id and the
                    // sheetId, which keeps the three in step.
                    bookRels.Add(Relationship("rId" + (i + 1), "worksheet", part));
                    sheetList.Add(new XElement(Main + "sheet", new XAttribute("name", sheets[i].Name), new XAttribute("sheetId", i + 1), new XAttribute(DocRel + "id", "rId" + (i + 1))));
                    Save(zip, "xl/" + part, Sheet(sheets[i]));
                }
                Save(zip, "[Content_Types].xml", contentTypes);
                Save(zip, "_rels/.rels", new XElement(PackageRel + "Relationships", Relationship("rId1", "officeDocument", "xl/workbook.xml")));
                Save(zip, "xl/workbook.xml", new XElement(Main + "workbook", new XAttribute(XNamespace.Xmlns + "r", DocRel), sheetList));
                Save(zip, "xl/_rels/workbook.xml.rels", bookRels);
                // The stylesheet holds a single font, fill, border and cell format; cells written
                // without a style attribute use format 0.
                Save(zip, "xl/styles.xml", new XElement(Main + "styleSheet",
                    new XElement(Main + "fonts", new XAttribute("count", 1), new XElement(Main + "font", new XElement(Main + "sz", new XAttribute("val", 11)), new XElement(Main + "name", new XAttribute("val", "Calibri")))),
                    new XElement(Main + "fills", new XAttribute("count", 1), new XElement(Main + "fill", new XElement(Main + "patternFill", new XAttribute("patternType", "none")))),
                    new XElement(Main + "borders", new XAttribute("count", 1), new XElement(Main + "border")),
                    new XElement(Main + "cellStyleXfs", new XAttribute("count", 1), new XElement(Main + "xf")),
                    new XElement(Main + "cellXfs", new XAttribute("count", 1), new XElement(Main + "xf", new XAttribute("xfId", 0)))));
            }
        }

        static XElement Relationship(string id, string kind, string target)
        {
            // The relationship Type is the officeDocument relationships namespace followed by
            // kind, for example ".../relationships/worksheet".
            return new XElement(PackageRel + "Relationship", new XAttribute("Id", id), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/" + kind), new XAttribute("Target", target));
        }

        /// <summary>Every value is written as inline text, so "65.22" and a ZIP of "01234" come back unchanged.</summary>
        static XElement Sheet(SheetTable table)
        {
            // Rows are numbered from 1 in r. An empty row still gets a row element, which imports
            // as an empty list that FromSheets then skips.
            XElement data = new XElement(Main + "sheetData");
            for (int r = 0; r < table.Rows.Count; r++)
            {
                XElement row = new XElement(Main + "row", new XAttribute("r", r + 1));
                for (int c = 0; c < table.Rows[r].Count; c++)
                {
                    string value = table.Rows[r][c] ?? "";
                    // Empty and null values produce no cell, and on import they read back as ""
                    // through the column padding.
                    if (value.Length == 0) continue;
                    // MainForm.ExcelColumn must give the letters that ColumnIndex maps back to c,
                    // or reimported values land in the wrong column. The preserve attribute keeps
                    // leading and trailing spaces in the text.
                    row.Add(new XElement(Main + "c", new XAttribute("r", MainForm.ExcelColumn(c) + (r + 1)), new XAttribute("t", "inlineStr"),
                        new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value))));
                }
                data.Add(row);
            }
            return new XElement(Main + "worksheet", data);
        }

        static void Save(ZipArchive zip, string name, XElement root)
        {
            // Formatting is disabled so that no indentation whitespace is added to the parts.
            using (Stream stream = zip.CreateEntry(name).Open()) new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream, SaveOptions.DisableFormatting);
        }
    }
}
