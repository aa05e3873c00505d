/*
 * Tests ExcelIO imports and exports. Each test writes a temporary file, imports or exports it,
 * checks the resulting ClientCase or ZIP parts, and deletes the file in a finally block. One test
 * builds a workbook by hand as a spreadsheet program stores one: out-of-order relationship Ids,
 * shared and inline strings, and skipped cells.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace LormeLix.Tests
{
    public class ExcelIOTests
    {
        [Fact]
        public void CompleteWorkbookImportsBackAsTheSameClient()
        {
            ClientCase client = Sample.Client(2);
            client.Agent["Notes"] = "  leading spaces kept";
            // AcceptChanges comes first so that Delete marks the row Deleted instead of removing a
            // newly added row. Select() then skips that row, so the single remaining payee is the
            // one compared after import.
            client.Payees.AcceptChanges();
            client.Payees.Rows[0].Delete();
            string path = Sample.TempFile(".xlsx");
            try
            {
                ExcelIO.Export(path, client, false);
                ClientCase back = ExcelIO.Import(path);
                foreach (string label in Model.AgentLabels) Assert.Equal(client.Agent[label], back.Agent[label]);
                Assert.Equal(1, back.Payees.Rows.Count);
                Assert.Equal(client.Payees.Select()[0].ItemArray, back.Payees.Rows[0].ItemArray);
                // The leading zero survives because values are written as inline text rather than
                // as numbers.
                Assert.Equal("01234", back.Payees.Rows[0]["Zip5"]);
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Writes the entry as UTF-8 without a byte order mark.
        /// </summary>
        static void Part(ZipArchive zip, string name, string xml)
        {
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
        }

        [Fact]
        public void WorkbookSavedByExcelImportsIntoTheRightColumns()
        {
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            string path = Sample.TempFile(".xlsx");
            try
            {
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    // The agent sheet is listed first but uses rId7, whose target is the absolute
                    // "/xl/worksheets/sheet2.xml", while Payees uses rId3 with a relative target.
                    // The import therefore has to resolve sheets through the relationships, not by
                    // their order.
                    Part(zip, "xl/workbook.xml", "<workbook " + ns + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Withholding Agent\" sheetId=\"1\" r:id=\"rId7\"/><sheet name=\"Payees\" sheetId=\"2\" r:id=\"rId3\"/></sheets></workbook>");
                    Part(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId3\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId7\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"/xl/worksheets/sheet2.xml\"/><Relationship Id=\"rId9\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings\" Target=\"sharedStrings.xml\"/></Relationships>");
                    // Shared string 2 is split into two runs that join to "Tax Withheld", and
                    // string 4 is an agent label written in lowercase.
                    Part(zip, "xl/sharedStrings.xml", "<sst " + ns + "><si><t>Business Name</t></si><si><t>Zip5</t></si><si><r><t>Tax </t></r><r><t>Withheld</t></r></si><si><t>Acme Rentals</t></si><si><t>agent business name</t></si><si><t>Field</t></si></sst>");
                    // Column B has no header cell, so its values are dropped. Row 3 is absent, and
                    // row 4 holds only B4, which becomes a second payee with every field empty.
                    Part(zip, "xl/worksheets/sheet1.xml", "<worksheet " + ns + "><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"s\"><v>1</v></c><c r=\"D1\" t=\"s\"><v>2</v></c></row>"
                        + "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>3</v></c><c r=\"C2\"><v>95814</v></c><c r=\"D2\"><v>65.219999999999999</v></c></row><row r=\"4\"><c r=\"B4\"><v>7</v></c></row></sheetData></worksheet>");
                    Part(zip, "xl/worksheets/sheet2.xml", "<worksheet " + ns + "><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>5</v></c></row><row r=\"2\"><c r=\"A2\" t=\"s\"><v>4</v></c><c r=\"B2\" t=\"inlineStr\"><is><t>Acme Agent</t></is></c></row></sheetData></worksheet>");
                }
                ClientCase client = ExcelIO.Import(path);
                Assert.Equal("Acme Agent", client.Agent["Agent Business Name"]);
                // Tax Year is not in the sheet, so the value checked is the new-client default.
                Assert.Equal("2026", client.Agent["Tax Year"]);
                Assert.Equal(2, client.Payees.Rows.Count);
                // 95814 and 65.219999999999999 are untyped numeric cells, and the second one comes
                // back as "65.22" through the 15-digit format.
                Assert.Equal(new object[] { "Acme Rentals", "95814", "65.22" }, new[] { "Business Name", "Zip5", "Tax Withheld" }.Select(h => client.Payees.Rows[0][h]).ToArray());
                Assert.Equal(DBNull.Value, client.Payees.Rows[1]["Business Name"]);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void LegacyExportHoldsOnlyThePayeeColumns()
        {
            ClientCase client = Sample.Client(3);
            string path = Sample.TempFile(".xlsx");
            try
            {
                ExcelIO.Export(path, client, true);
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    // Exactly one worksheet part must exist, and the workbook XML must not name
                    // the agent sheet.
                    Assert.Single(zip.Entries, e => e.FullName.StartsWith("xl/worksheets/"));
                    using (StreamReader r = new StreamReader(zip.GetEntry("xl/workbook.xml").Open())) Assert.DoesNotContain("Withholding Agent", r.ReadToEnd());
                }
                ClientCase back = ExcelIO.Import(path);
                // With no agent sheet, the agent fields keep their defaults, and the payees are
                // found through the Payees sheet name.
                Assert.Equal("", back.Agent["Agent Business Name"]);
                Assert.Equal(3, back.Payees.Rows.Count);
                Assert.Equal("Payee Number 3", back.Payees.Rows[2]["Business Name"]);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void CsvImportReadsPayeesByHeaderName()
        {
            string path = Sample.TempFile(".csv");
            try
            {
                // The headers differ in case from PayeeHeaders, and "Unknown" matches none of
                // them. A quoted field holds a comma, the ",," line is skipped as blank, and the
                // last line ends in a bare "\n" with only two fields.
                File.WriteAllText(path, "business name,TOTAL INCOME,Unknown\r\n\"Smith, Jones & Co\",\"1,200.00\",x\r\n,,\r\nSecond,5\n");
                ClientCase client = ExcelIO.Import(path);
                Assert.Equal(2, client.Payees.Rows.Count);
                Assert.Equal("Smith, Jones & Co", client.Payees.Rows[0]["Business Name"]);
                Assert.Equal("1,200.00", client.Payees.Rows[0]["Total Income"]);
                Assert.Equal("5", client.Payees.Rows[1]["Total Income"]);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void XlsWithoutExcelEndsInAPlainMessage()
        {
            string path = Sample.TempFile(".xls");
            // Eight zero bytes are enough, because the exception is thrown before Excel would open
            // the file; the test expects a machine on which Excel cannot be started.
            File.WriteAllBytes(path, new byte[8]);
            try
            {
                InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => ExcelIO.Import(path));
                Assert.Contains("needs Microsoft Excel", error.Message);
                Assert.Contains(".xlsx", error.Message);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ClientTemplateBesideTheProgramImportsAsANewClient()
        {
            // The template must sit beside the test assembly and import with every agent value
            // equal to a new client's and with no payee rows.
            ClientCase template = ExcelIO.Import(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "592Pro_Client_Intake_Template.xlsx"));
            Assert.Equal(Model.NewAgent(), template.Agent);
            Assert.Equal(0, template.Payees.Rows.Count);
        }
    }
}
