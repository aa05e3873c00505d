/*
 * Exercises the program's rules against sample clients. Most tests start from Sample.Client, which
 * passes every check, then change a few payee cells and assert the exact messages or CSV fields
 * that come back. Deleted rows are made after AcceptChanges so they stay in the table as Deleted
 * and the code under test must skip them. In export results, record 0 comes before the payee
 * records, so payee n is Records[n]. The licence and recent-file tests touch files under the temp
 * folder and delete them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace LormeLix.Tests
{
    public class ModelTests
    {
        [Fact]
        public void MoneyReadsCurrencyThousandsAndAccountingNegatives()
        {
            // Surrounding spaces, the dollar sign and thousands commas are ignored, and
            // parentheses mean negative.
            Assert.Equal(1234.5m, Model.Money(" $1,234.50 "));
            Assert.Equal(-1234.5m, Model.Money("($1,234.50)"));
            Assert.Equal(-7m, Model.Money("-7"));
            // Text that can't be parsed, and null, both give zero rather than throwing.
            Assert.Equal(0m, Model.Money("twelve"));
            Assert.Equal(0m, Model.Money(null));
        }

        [Fact]
        public void SumSkipsDeletedRows()
        {
            ClientCase client = Sample.Client(3);
            client.Payees.Rows[2]["Total Income"] = "$2,000.00";
            // AcceptChanges is needed: deleting a row still in the Added state removes it
            // outright, while deleting an accepted row leaves it in Rows as Deleted, which Sum has
            // to skip.
            client.Payees.AcceptChanges();
            client.Payees.Rows[0].Delete();
            // The two rows left hold 1000.50 + 2000.00 = 3000.50.
            Assert.Equal(3000.5m, Model.Sum(client.Payees, "Total Income"));
        }

        [Fact]
        public void AgentNameFallsBackToThePersonThenToNotEntered()
        {
            // Business name (trimmed) wins over first plus last name, which wins over last name
            // alone.
            Dictionary<string, string> agent = Model.NewAgent();
            Assert.Equal("Not entered", Model.AgentName(agent));
            agent["Agent Last Name"] = "Rivera";
            Assert.Equal("Rivera", Model.AgentName(agent));
            agent["Agent First Name"] = "Ana";
            Assert.Equal("Ana Rivera", Model.AgentName(agent));
            agent["Agent Business Name"] = " Rivera LLC ";
            Assert.Equal("Rivera LLC", Model.AgentName(agent));
        }

        [Fact]
        public void ValidateReportsMissingAgentFieldsAndNoPayees()
        {
            // An empty agent and an empty payee table give these five messages, in this order.
            Assert.Equal(new[]
            {
                "Withholding agent: enter a business name or first and last name.",
                "Withholding agent: tax ID is missing.",
                "Withholding agent: complete mailing address, city, state, and ZIP.",
                "Withholding agent: select or enter the correct due date code.",
                "Payees: no records have been imported."
            }, Model.Validate(Model.NewAgent(), Model.NewPayees()));
            Assert.Empty(Model.Validate(Sample.Client(1).Agent, Sample.Client(1).Payees));
        }

        [Fact]
        public void ValidateFlagsTinTypesAndAmountsPerVisibleRow()
        {
            ClientCase client = Sample.Client(3);
            client.Payees.AcceptChanges();
            client.Payees.Rows[0].Delete();
            // Row indexes here are table positions. The messages count only visible rows, so table
            // row 1 is reported as "Payee row 1".
            client.Payees.Rows[1]["SSN or ITIN"] = "1";
            // "(5)" parses as -5, so it is reported as negative rather than as not numeric. The
            // added SSN flag plus the sample's FEIN flag makes two flags.
            client.Payees.Rows[1]["Total Income"] = "(5)";
            // "yes" is not "1", so this row ends with no TIN flag set.
            client.Payees.Rows[2]["FEIN"] = "yes";
            client.Payees.Rows[2]["Tax Withheld"] = "n/a";
            Assert.Equal(new[]
            {
                "Payee row 1: Total Income is negative; check whether that is correct.",
                "Payee row 1: exactly one TIN type flag should be 1.",
                "Payee row 2: Tax Withheld is not numeric.",
                "Payee row 2: exactly one TIN type flag should be 1."
            }, Model.Validate(client.Agent, client.Payees));
        }
    }

    public class FtbCsvTests
    {
        static Ftb1023S.ValidationResult Check(ClientCase client) { return Ftb1023S.Validate(client); }

        /// <summary>
        /// Columns are located by their position in Ftb1023S.Headers. A header missing from that
        /// array gives index -1, and the lookup then throws.
        /// </summary>
        static string Field(string[] record, string header) { return record[Array.IndexOf(Ftb1023S.Headers, header)]; }

        [Fact]
        public void ValidClientBuildsOneRecordPerLivePayee()
        {
            ClientCase client = Sample.Client(3);
            // A slash form of the due code is accepted and yields quarter 3.
            client.Agent["Due Date Code (04-15 / 06-15 / 09-15 / 01-15)"] = "09/15";
            client.Payees.AcceptChanges();
            client.Payees.Rows[0].Delete();
            Ftb1023S.ValidationResult result = Check(client);
            Assert.Empty(result.Errors);
            // One leading record plus the two live payees. Payee numbers restart at 1 over visible
            // rows, so the last record is the sample's third payee.
            Assert.Equal(3, result.Records.Count);
            Assert.Equal("3", Field(result.Records[0], "Domestic Quarter"));
            Assert.Equal(new[] { "1", "2" }, result.Records.Skip(1).Select(r => Field(r, "Payee Num")));
            Assert.Equal("Payee Number 3", Field(result.Records[2], "Other Name Line 1"));
        }

        [Fact]
        public void LongBusinessNameSplitsAtTheLastSpaceWithin35()
        {
            ClientCase client = Sample.Client(1);
            client.Payees.Rows[0]["Business Name"] = "Northern California Coastal Trust Services Group";
            string[] record = Check(client).Records[1];
            Assert.Equal("Northern California Coastal Trust", Field(record, "Other Name Line 1"));
            Assert.Equal("Services Group", Field(record, "Other Name Line 2"));
        }

        [Fact]
        public void AddressesFollowTheUsAndForeignRules()
        {
            ClientCase client = Sample.Client(2);
            // A foreign country makes the sample's State "CA" and ZIP "01234" errors. The second
            // payee has a blank State and a four-digit ZIP.
            client.Payees.Rows[0]["Country"] = "Canada";
            client.Payees.Rows[1]["State"] = "";
            client.Payees.Rows[1]["Zip5"] = "9581";
            Ftb1023S.ValidationResult result = Check(client);
            Assert.Equal(new[]
            {
                "Payee 1: foreign address should have a blank State field.",
                "Payee 1: foreign address ZIP 5 and ZIP 4 must be blank.",
                "Payee 2: State is missing.",
                "Payee 2: ZIP 5 must be exactly five digits."
            }, result.Errors);
            // Records are still built despite the errors, and a payee with no country gets "USA".
            Assert.Equal("USA", Field(result.Records[2], "Country"));
        }

        [Fact]
        public void TaxIdsTakeTheirTypeFromTheFlagsAndPattern()
        {
            ClientCase client = Sample.Client(3);
            // Under the SSN-or-ITIN flag this number is reported as ITIN, with its dashes removed.
            client.Payees.Rows[0]["FEIN"] = ""; client.Payees.Rows[0]["SSN or ITIN"] = "1"; client.Payees.Rows[0]["TIN"] = "912-78-1234";
            client.Payees.Rows[1]["TIN"] = "111-11-1111";
            // CA Corp NO is added on top of the sample's FEIN flag.
            client.Payees.Rows[2]["CA Corp NO"] = "1";
            Ftb1023S.ValidationResult result = Check(client);
            Assert.Equal("ITIN", Field(result.Records[1], "ID Type"));
            Assert.Equal("912781234", Field(result.Records[1], "ID Number"));
            Assert.Equal(new[] { "Payee 2: ID Number cannot consist of all identical digits.", "Payee 3: multiple taxpayer ID type flags are selected." }, result.Errors);
        }

        [Fact]
        public void LegacyIncomeCodesMapOrAreRefused()
        {
            ClientCase client = Sample.Client(4);
            string[] codes = { "0", "1", "3", "Entertainment" };
            // "0" maps to a current income type. "1", an unknown legacy code and the free text
            // "Entertainment" are each refused with their own message.
            for (int i = 0; i < 4; i++) client.Payees.Rows[i]["Income Type"] = codes[i];
            Ftb1023S.ValidationResult result = Check(client);
            Assert.Equal("Independent Contractor", Field(result.Records[1], "Income Type"));
            Assert.Equal(3, result.Errors.Count);
            Assert.StartsWith("Payee 2: legacy income type 1 means Entertainment", result.Errors[0]);
            Assert.StartsWith("Payee 3: legacy income code '3'", result.Errors[1]);
            Assert.StartsWith("Payee 4: Income Type 'Entertainment' is not one", result.Errors[2]);
        }

        [Fact]
        public void MissingDueCodeAndAmendedFilingAreErrors()
        {
            ClientCase client = Sample.Client(1);
            client.Agent["Due Date Code (04-15 / 06-15 / 09-15 / 01-15)"] = "";
            client.Agent["Filing Type (original / amended)"] = "amended";
            // The amended-filing error is listed before the due-code error.
            Assert.Equal(new[] { "Agent: SWIFT cannot be used to file amended returns. This exporter supports original Form 592 only.", "Agent: Due Date Code must be 04-15, 06-15, 09-15, or 01-15." }, Check(client).Errors);
        }

        [Fact]
        public void ReviewFileAndIssueReportAreWrittenDespiteErrors()
        {
            ClientCase client = Sample.Client(1);
            client.Payees.Rows[0]["Total Income"] = "about 100";
            string csv = Sample.TempFile(".csv");
            string report = null;
            try
            {
                // The review file is written even though the result carries errors, and it keeps
                // the raw text "about 100".
                Ftb1023S.ValidationResult result = Ftb1023S.CreateReviewFile(client, csv);
                // BuildCsv refuses any result that has errors.
                Assert.Throws<InvalidOperationException>(() => Ftb1023S.BuildCsv(result));
                Assert.Equal("about 100", Field(Ftb1023S.ParseCsv(File.ReadAllText(csv))[2], "Income Subject to Withholding"));
                report = Ftb1023S.CreateIssueReport(csv, result);
                // The report is named after the CSV's file name with "_review_issues.txt" in place
                // of the extension.
                Assert.Equal(Path.GetFileNameWithoutExtension(csv) + "_review_issues.txt", Path.GetFileName(report));
                Assert.Contains("ERROR: Payee 1: Income Subject to Withholding", File.ReadAllText(report));
                // A client with no agent data or payees can't produce even a review file.
                Assert.Throws<InvalidOperationException>(() => Ftb1023S.CreateReviewFile(new ClientCase(), csv));
            }
            finally { File.Delete(csv); if (report != null) File.Delete(report); }
        }

        [Fact]
        public void StrictFileIsWrittenOnlyForAValidClient()
        {
            string csv = Sample.TempFile(".csv");
            try
            {
                ClientCase client = Sample.Client(2);
                Ftb1023S.CreateFile(client, csv);
                // The strict file holds exactly the text BuildCsv produces.
                Assert.Equal(Ftb1023S.BuildCsv(Check(client)), File.ReadAllText(csv));
                // With no issues, no report file is made and "(none)" is returned instead of a
                // path.
                Assert.Equal("(none)", Ftb1023S.CreateIssueReport(csv, Check(client)));
                File.Delete(csv);
                client.Payees.Rows[1]["TIN"] = "000000000";
                Assert.Throws<InvalidOperationException>(() => Ftb1023S.CreateFile(client, csv));
                // On a validation failure the strict path writes nothing at all.
                Assert.False(File.Exists(csv));
            }
            finally { File.Delete(csv); }
        }

        [Fact]
        public void ParseCsvHandlesQuotesAndLineEndings()
        {
            // A quoted field keeps its comma, and doubled quotes become one quote. CRLF and LF
            // both end a record. A trailing comma gives a final empty field, and no empty row
            // follows the last line.
            List<string[]> rows = Ftb1023S.ParseCsv("a,\"b, \"\"c\"\"\"\r\n1,2\n3,");
            Assert.Equal(new[] { "a", "b, \"c\"" }, rows[0]);
            Assert.Equal(new[] { "1", "2" }, rows[1]);
            Assert.Equal(new[] { "3", "" }, rows[2]);
            Assert.Equal(3, rows.Count);
            // An unclosed quote, or text right after a closing quote, is rejected.
            Assert.Throws<InvalidDataException>(() => Ftb1023S.ParseCsv("\"open"));
            Assert.Throws<InvalidDataException>(() => Ftb1023S.ParseCsv("\"a\"b"));
        }
    }

    public class LicenseTests
    {
        [Fact]
        public void EvaluateRejectsCodesThatAreNotThisMachines()
        {
            string machine = License.MachineId;
            // An empty code means the Demo state rather than Invalid.
            Assert.Equal("Demo", License.Evaluate("", machine, 2026).State);
            // Each code differs from the first in one segment, and the last drops a segment. All
            // of them, the first included, are Invalid for this machine.
            foreach (string code in new[] { "CA52-S26-ABCDEF-GHJK-LMNP-QRS", "ER34-S26-ABCDEF-GHJK-LMNP-QRS", "CA52-S21-ABCDEF-GHJK-LMNP-QRS", "CA52-X26-ABCDEF-GHJK-LMNP-QRS", "CA52-S26-ABCDEF-GHJK-LMNP" })
                Assert.Equal("Invalid", License.Evaluate(code, machine, 2026).State);
            // A machine ID that isn't hex makes even the first code Invalid.
            Assert.Equal("Invalid", License.Evaluate("CA52-S26-ABCDEF-GHJK-LMNP-QRS", "not hex", 2026).State);
        }

        [Fact]
        public void PeriodRunsOneYearAndCatchesTheClockTurnedBack()
        {
            DateTime first = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc), last = first.AddDays(100);
            // Going back 23 hours from the last seen time is tolerated, but a full day back is
            // reported as ClockError.
            Assert.Equal("Active", License.PeriodState(first, last, last.AddHours(-23)));
            Assert.Equal("ClockError", License.PeriodState(first, last, last.AddDays(-1)));
            // The period lasts one year from first use: one tick before it is Active, and the
            // exact anniversary is Expired.
            Assert.Equal("Active", License.PeriodState(first, first, first.AddYears(1).AddTicks(-1)));
            Assert.Equal("Expired", License.PeriodState(first, first, first.AddYears(1)));
        }

        [Fact]
        public void LicenceFileDecidesTheStatusAndBadPasscodesWriteNone()
        {
            // The licence file sits under the temp folder during tests.
            Assert.StartsWith(Path.GetTempPath(), License.LicenseFile);
            Assert.Equal("Demo", License.CurrentForYear(2026).State);
            // A rejected code returns false and leaves no licence file behind.
            Assert.False(License.Register("Someone", "CA52-S26-ABCDEF-GHJK-LMNP-QRS", 2026));
            Assert.False(File.Exists(License.LicenseFile));
            // The folder may not exist yet, and WriteAllLines won't create it.
            Directory.CreateDirectory(Path.GetDirectoryName(License.LicenseFile));
            try
            {
                File.WriteAllLines(License.LicenseFile, new[] { "CA592-LICENSE-V2", "Someone", "CA52-S26-ABCDEF-GHJK-LMNP-QRS", "2026-01-01T00:00:00.0000000Z", "2026-01-01T00:00:00.0000000Z", "00" });
                // A hand-written file whose code doesn't check out reads as Invalid and not
                // registered.
                Assert.Equal("Invalid", License.CurrentForYear(2026).State);
                Assert.False(License.IsRegistered);
            }
            finally { File.Delete(License.LicenseFile); }
        }
    }

    public class RecentFilesTests
    {
        [Fact]
        public void KeepsTheEightNewestExistingWorkbooksWithoutDuplicates()
        {
            string[] files = Enumerable.Range(0, 10).Select(i => Sample.TempFile(".xlsx")).ToArray();
            try
            {
                // The files are added oldest to newest, and only their existence matters, so they
                // are left empty.
                foreach (string f in files) { File.WriteAllText(f, ""); RecentFiles.Add(f); }
                RecentFiles.Add(files[5]);
                File.Delete(files[8]);
                // Re-adding file 5 moves it to the front without a duplicate. The list is capped
                // at eight (5, 9, 8, 7, 6, 4, 3, 2) before the deleted file 8 is filtered out, so
                // only seven remain and file 1 does not come back.
                Assert.Equal(new[] { 5, 9, 7, 6, 4, 3, 2 }.Select(i => files[i]), RecentFiles.Get());
            }
            finally { foreach (string f in files) File.Delete(f); }
        }
    }
}
