/*
 * Tests the PDF and forms side of the program. It covers a self test run through the program's
 * entry point, generation of three demo-mode PDF files, print validation that blocks generation,
 * and the options dialog's required filing period and fold presets. PDF checks read the output as
 * Windows-1252 text and count page objects and text operators with regular expressions.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace LormeLix.Tests
{
    public class FormsTests
    {
        [Fact]
        public void SelfTestPassesThroughProgramMain()
        {
            string report = Sample.TempFile(".txt");
            try
            {
                // The entry point is invoked by reflection with "--selftest" and a report path. A
                // return value of 0 and a report with no "FAIL" count as a pass, and the report
                // text becomes the failure message.
                object code = typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--selftest", report } });
                string text = File.ReadAllText(report);
                Assert.True(0.Equals(code), text);
                Assert.DoesNotContain("FAIL", text);
                Assert.Contains("PASS: Exactly one calendar year active", text);
            }
            finally { File.Delete(report); }
        }

        static int Count(string text, string pattern) { return Regex.Matches(text, pattern).Count; }

        /// <summary>
        /// Draws one 11 by 12 box mark at (x, y) on a page built with null and returns its operator
        /// text, so that the text can be searched for in a generated file.
        /// </summary>
        static string Mark(double x, double y) { SimplePdfPage page = new SimplePdfPage(null); page.MarkBox(x, y, 11, 12); return page.Operations.ToString(); }

        [Fact]
        public void GenerateWritesThreePdfsWithDemoOnEveryPage()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lormelix-pdf-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                ClientCase client = Sample.Client(5);
                client.Payees.Rows[0]["Income Type"] = "H";
                string[] files = FormPacket.Generate(client, new FormPacketOptions { Folder = folder });
                Assert.Equal(new[] { "Form_592.pdf", "Form_592-B_Duplex.pdf", "Form_592-V.pdf" }, files.Select(Path.GetFileName));
                // These are the expected page counts for five payees, in the order that Generate
                // returns the files.
                int[] pages = { 3, 10, 1 };
                for (int i = 0; i < 3; i++)
                {
                    string pdf = Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(files[i]));
                    Assert.StartsWith("%PDF-", pdf);
                    Assert.Equal(pages[i], Count(pdf, "/Type /Page /Parent"));
                    // Every page should carry the DEMO text only while the licence is
                    // unregistered, so registration is checked before the count.
                    Assert.False(License.IsRegistered);
                    Assert.Equal(pages[i], Count(pdf, @"\(DEMO\) Tj"));
                }
                // Income type H is marked in its own box on Form 592-B, not in the box for I.
                string front = Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(files[1]));
                Assert.Contains(Mark(627, 413), front);
                Assert.DoesNotContain(Mark(626, 443), front);
                // An amount whose glyph widths fit its field prints whole.
                SimplePdfPage page = new SimplePdfPage(null);
                page.TextRight(800, 100, 10, "1,111,111", 70);
                Assert.Contains("(1,111,111) Tj", page.Operations.ToString());
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void PrintValidationStopsAPayeeWithoutPrintableIncomeType()
        {
            ClientCase client = Sample.Client(2);
            Assert.Empty(FormPacket.ValidateForPrint(client));
            // "9" is an income type that cannot be printed: validation returns exactly one
            // message, and Generate throws instead of writing files.
            client.Payees.Rows[1]["Income Type"] = "9";
            string error = Assert.Single(FormPacket.ValidateForPrint(client));
            Assert.StartsWith("Payee Payee Number 2: Income Type is missing", error);
            Assert.Throws<System.InvalidOperationException>(() => FormPacket.Generate(client, new FormPacketOptions { Folder = Path.GetTempPath() }));
        }

        [Fact]
        public void FormsDialogNeedsAFilingPeriodAndAppliesThePresets()
        {
            using (FormsDialog dialog = new FormsDialog("2026", ""))
            {
                dialog.Show();
                ComboBox[] boxes = Ui.All(dialog).OfType<ComboBox>().ToArray();
                ComboBox period = boxes[0], fold = boxes[2];
                NumericUpDown returnX = Ui.All(dialog).OfType<NumericUpDown>().First();
                // The filing period starts unselected, and pressing Generate at that point must
                // leave DialogResult other than OK.
                Assert.Equal(-1, period.SelectedIndex);
                Assert.Equal(new[] { "Filing period required" }, Ui.Answering(DialogResult.OK, () => Ui.Click(dialog, "Generate 3 PDFs")));
                Assert.NotEqual(DialogResult.OK, dialog.DialogResult);

                fold.SelectedIndex = 1;
                Assert.Equal(.72M, returnX.Value);
                // A value typed after a preset is kept when the fold choice moves to index 2; only
                // index 1 is checked to set .72.
                returnX.Value = 2M;
                fold.SelectedIndex = 2;
                Assert.Equal(2M, returnX.Value);
                // Index 3 is the January period. Its due code "01-15" and the chosen options are
                // read back after Generate succeeds.
                period.SelectedIndex = 3;
                Assert.Contains("January 15, 2027", period.Text);
                Ui.Click(dialog, "Generate 3 PDFs");
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal("01-15", dialog.SelectedDueCode);
                Assert.True(dialog.Options.TriFold);
                Assert.Equal(2M, dialog.Options.ReturnX);
            }
        }
    }
}
