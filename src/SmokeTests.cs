/*
 * Runs a fixed chain of self-checks on licensing, TIN classification, the main form, Excel
 * round-trip, PDF packet output and 1023S CSV building, and records a PASS line for each stage in
 * a StringBuilder. Every check throws on mismatch, so the first failure skips all later checks.
 * The catch records the exception as a FAIL line. The report is then written to reportPath, and
 * Run returns 0, 1 after a failed check, or 2 when the report cannot be written. Later stages
 * reuse and mutate the same ClientCase and payee row, so the stages depend on their order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LormeLix {
static class SmokeTests
{
    internal static int Run(string reportPath) {
        var sb = new StringBuilder(); sb.AppendLine("592Pro Desktop v18.49 - Windows Smoke Test"); int code = 0;
        try {
            // The payee table must still expose exactly 20 column headers.
            if (Model.PayeeHeaders.Length != 20) throw new Exception("Legacy 20 columns missing.");
            string m = "ABCDEF123456", key = License.Generate(m, "Starter", 2026), biz=License.Generate(m,"Business",2026);
            // The key must carry the expected prefix and work for machine m. It must fail when one
            // character of the machine ID changes and stay valid for the next year. It must also
            // be rejected once its first five characters are swapped for the ER34- prefix.
            if (!key.StartsWith("CA52-S26-") || !License.Evaluate(key,m,2026).IsActive || License.Evaluate(key,"ABCDEF123457",2026).IsActive || !License.Evaluate(key,m,2027).IsActive || License.Evaluate("ER34-"+key.Substring(5),m,2026).IsActive) throw new Exception("CA-592 signature, machine binding, tier, year, or product isolation test failed.");
            sb.AppendLine("PASS: CA52 codes are machine-bound, independent of selected filing year, and distinct from 1099 ER34.");
            var purchase=new DateTime(2026,10,21,12,0,0,DateTimeKind.Utc);
            // The third argument one tick before the one-year mark gives Active and exactly one
            // year gives Expired, so no extra day is allowed. When the second argument is later
            // than the third, the result is ClockError.
            if(License.PeriodState(purchase,purchase,purchase.AddYears(1).AddTicks(-1))!="Active" || License.PeriodState(purchase,purchase,purchase.AddYears(1))!="Expired" || License.PeriodState(purchase,purchase.AddYears(1).AddDays(1),purchase.AddYears(1))!="ClockError") throw new Exception("One-year expiration / clock rollback policy regression.");
            sb.AppendLine("PASS: Exactly one calendar year active, no extra day; expired licenses and clock rollback detected.");
            // The hyphen layout of the ID decides the kind even against a conflicting flag:
            // 12-3456789 gives FEIN although SSN was passed. An unhyphenated ID keeps the supplied
            // kind, CORP here.
            if(FormPacket.TinKind("12-3456789","SSN")!="FEIN" || FormPacket.TinKind("123-45-6789","FEIN")!="SSN" || FormPacket.TinKind("123456789","CORP")!="CORP") throw new Exception("TIN-hyphen classification failed to override conflicting legacy checkboxes.");
            sb.AppendLine("PASS: TIN-format classification handles EIN versus SSN/ITIN and unformatted IDs.");
            // The using block disposes the form after its own payee-grid and CSV-issue checks run.
            using(var shell=new MainForm()) { shell.SmokeTestPayees(); shell.SmokeTestCsvIssueValues(); }
            sb.AppendLine("PASS: Payees screen constructs and has all 20 bound columns.");
            sb.AppendLine("PASS: CSV issues show the actual entered business name, tax ID and payee income code.");
            // The row reference is kept after Rows.Add so that later stages can edit the stored
            // payee in place.
            var c = new ClientCase(); c.Agent["Agent Business Name"]="FICTITIOUS TEST AGENT"; c.Agent["Agent Tax ID Number"]="000000000";
            var row = c.Payees.NewRow(); row["Business Name"]="FICTITIOUS TEST PAYEE"; row["TIN"]="000000000"; row["Total Income"]="1299.45"; row["Tax Withheld"]="65.22"; c.Payees.Rows.Add(row);
            // A GUID file name avoids clashes in the temp folder, and the finally block deletes
            // the file even when the round-trip check throws.
            string tmp = Path.Combine(Path.GetTempPath(), "592pro-smoke-"+Guid.NewGuid().ToString("N")+".xlsx");
            try {
                ExcelIO.Export(tmp, c, false); var loaded = ExcelIO.Import(tmp);
                // Tax Withheld is compared as text, so the round-trip must keep 65.22 exactly
                // rather than a reformatted number.
                if(loaded.Payees.Rows.Count!=1 || Convert.ToString(loaded.Payees.Rows[0]["Tax Withheld"])!="65.22" || loaded.Agent["Agent Business Name"]!="FICTITIOUS TEST AGENT") throw new Exception("Excel round-trip changed client information.");
                sb.AppendLine("PASS: Complete Excel workbook import/export and agent data round-trip.");
            } finally { if(File.Exists(tmp)) File.Delete(tmp); }
            c.Agent["Tax Year"]="2026"; c.Agent["Due Date Code (04-15 / 06-15 / 09-15 / 01-15)"]="04-15"; c.Agent["Agent Address Line 1"]="1 Fictional Street"; c.Agent["Agent City"]="Sacramento"; c.Agent["Agent State"]="CA"; c.Agent["Agent ZIP / Postal Code"]="95814";
            // Address fields are completed and Income Type is left blank, so the next validation
            // call is expected to report that field.
            row["Address"]="9 Imaginary Avenue"; row["City"]="Sacramento"; row["State"]="CA"; row["Zip5"]="95814"; row["FEIN"]="1"; row["Income Type"]="";
            if(!FormPacket.ValidateForPrint(c).Any(x=>x.Contains("Income Type"))) throw new Exception("592-B without income category did not produce a validation error.");
            // Descriptive category names must count as printable, while the bare code 9 and Backup
            // Withholding must not.
            if(!FormPacket.HasPrintableIncomeType("Independent Contractor") || !FormPacket.HasPrintableIncomeType("Rent or Royalty") || !FormPacket.HasPrintableIncomeType("Trust") || !FormPacket.HasPrintableIncomeType("Tribal Withholding") || FormPacket.HasPrintableIncomeType("9") || FormPacket.HasPrintableIncomeType("Backup Withholding")) throw new Exception("592-B printable income-type classifier regression.");
            row["Income Type"]="Independent Contractor"; if(FormPacket.ValidateForPrint(c).Any(x=>x.Contains("Income Type"))) throw new Exception("Valid independent contractor income type not recognized.");
            sb.AppendLine("PASS: Blank/unknown payee income category blocks printing; recognized category selects Part III.");
            string dir=Path.Combine(Path.GetTempPath(), "592pro-pdf-test-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
            try {
                // Generate must return three files, and later checks read the second one as the
                // 592-B.
                var o=new FormPacketOptions{Folder=dir}; var files=FormPacket.Generate(c,o); if(files.Length!=3) throw new Exception("Three PDF files were not returned.");
                // Each file must be at least 10240 bytes and start with the five-byte %PDF-
                // signature.
                foreach(string f in files){ if(!File.Exists(f) || new FileInfo(f).Length<10240) throw new Exception("Missing or empty PDF: "+f); using(var fs=File.OpenRead(f)){var b=new byte[5]; if(fs.Read(b,0,5)!=5 || Encoding.ASCII.GetString(b)!="%PDF-") throw new Exception("Invalid PDF header: "+f);} }
                // Splitting on a pattern yields one more piece than there are matches, hence the
                // minus one. Every page object must have exactly one DEMO text draw, and at least
                // one page is required.
                if(!License.IsRegistered){foreach(string f in files){string t=Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(f)); int pages=Regex.Split(t,@"/Type /Page /Parent").Length-1; int demoMarks=Regex.Split(t,@"\(DEMO\) Tj").Length-1; if(demoMarks!=pages || pages<1) throw new Exception("Missing DEMO watermark on page in "+f);} sb.AppendLine("PASS: DEMO overlay appears on every page of every generated PDF.");}
                // Code page 1252 decodes each byte as one character, so the raw PDF operators can
                // be searched as text.
                string form=Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(files[1]));
                // 1299.45 must be drawn as 1,299 and 45 in separate positions; the joined 1,299.45
                // must not appear.
                if(!form.Contains("/F2 10.08 Tf") || !form.Contains("(1,299) Tj") || !form.Contains("(45) Tj") || form.Contains("(1,299.45) Tj")) throw new Exception("592-B reference address font or split-dollar print layout failed.");
                sb.AppendLine("PASS: 592-B reference address font and separate dollar/cents positions.");
                // Case 1 gives an EIN-formatted agent number flagged SSN and an SSN-formatted
                // payee number flagged FEIN. The Tm positions checked below show which field each
                // value was printed in.
                c.Agent["Agent Tax ID Number"]="12-3456789"; c.Agent["Agent ID Type"]="SSN"; row["TIN"]="123-45-6789"; row["FEIN"]="1";
                var mismatched=FormPacket.Generate(c,o); string mm=Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(mismatched[1]));
                if(!mm.Contains("647.024 Tm (12-3456789) Tj") || !mm.Contains("585.275 Tm (123-45-6789) Tj")) throw new Exception("592-B EIN/SSN printed in incorrect fields (case 1).");
                // Case 2 reverses the formats and flags, so the placement must follow the hyphen
                // pattern rather than the flags.
                c.Agent["Agent Tax ID Number"]="123-45-6789"; c.Agent["Agent ID Type"]="FEIN"; row["TIN"]="12-3456789"; row["FEIN"]="0"; row["SSN or ITIN"]="1";
                var mismatched2=FormPacket.Generate(c,o); string mm2=Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(mismatched2[1]));
                if(!mm2.Contains("673.2 Tm (123-45-6789) Tj") || !mm2.Contains("560.441 Tm (12-3456789) Tj")) throw new Exception("592-B EIN/SSN printed in incorrect fields (case 2).");
                sb.AppendLine("PASS: Form 592-B formatted EIN and SSN/ITIN print positions with mismatched input flags.");
                sb.AppendLine("PASS: 592 + 592-B duplex (address first, form second) + 592-V PDFs created.");
            } finally { try{ Directory.Delete(dir,true);}catch{} }
            {
                // A fresh fixture is used, and its TIN 123456788 avoids the identical-digit rule
                // that rejects 000000000 further down.
                var c1023 = new ClientCase();
                c1023.Agent["Tax Year"]="2026";
                c1023.Agent["Due Date Code (04-15 / 06-15 / 09-15 / 01-15)"]="04-15";
                c1023.Agent["Agent Business Name"]="SMOKE TEST COMPANY";
                c1023.Agent["Agent Tax ID Number"]="123456789";
                c1023.Agent["Agent ID Type"]="FEIN";
                c1023.Agent["Agent Address Line 1"]="1 Test Street";
                c1023.Agent["Agent City"]="Sacramento";
                c1023.Agent["Agent State"]="CA";
                c1023.Agent["Agent ZIP / Postal Code"]="95814";
                var p=c1023.Payees.NewRow();
                p["Business Name"]="FICTIONAL TEST RECIPIENT"; p["TIN"]="123456788"; p["FEIN"]="1";
                p["Address"]="9 Sample Avenue"; p["City"]="Sacramento"; p["State"]="CA"; p["Zip5"]="95814";
                p["Total Income"]="1299.45"; p["Tax Withheld"]="65.22"; p["Income Type"]="Independent Contractor";
                c1023.Payees.Rows.Add(p);
                var valid1023=Ftb1023S.Validate(c1023);
                // The error list is joined into the message so the report shows each validation
                // failure.
                if(valid1023.Errors.Count!=0) throw new Exception("Valid 1023S smoke fixture failed: "+string.Join("; ",valid1023.Errors.ToArray()));
                string csv1023=Ftb1023S.BuildCsv(valid1023);
                // The CSV is expected to hold three CRLF-separated lines: the header, a record
                // with the agent's business name and the payee record.
                var csvLines=csv1023.Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);
                var parsed1023=Ftb1023S.ParseCsv(csv1023);
                // Every parsed row must have 28 fields, the same count as Headers.
                if(parsed1023.Count!=3 || parsed1023.Any(fields=>fields.Length!=28)) throw new Exception("1023S parsed CSV rows/fields are incorrect.");
                if(csvLines.Length!=3 || Ftb1023S.Headers.Length!=28 || !csvLines[0].Contains("Taxable Year") || !csvLines[1].Contains("SMOKE TEST COMPANY") || !csvLines[2].Contains("Independent Contractor")) throw new Exception("1023S header or records did not match expected structure.");
                // Entertainment must now fail validation as a retired income type.
                p["Income Type"]="Entertainment";
                if(Ftb1023S.Validate(c1023).Errors.Count==0) throw new Exception("Obsolete income type was not rejected.");
                p["Income Type"]="Independent Contractor"; p["TIN"]="000000000";
                if(Ftb1023S.Validate(c1023).Errors.Count==0) throw new Exception("Invalid identical-digit TIN was not rejected.");
                // The TIN stays 000000000 and both the income type and the amount are invalid, yet
                // the review file must still be written with these raw values.
                p["Income Type"]="1"; p["Total Income"]="INCORRECT_AMOUNT";
                string review=Path.Combine(Path.GetTempPath(),"592pro-review-"+Guid.NewGuid().ToString("N")+".csv");
                try {
                    var reviewValidation=Ftb1023S.CreateReviewFile(c1023,review);
                    var reviewRows=Ftb1023S.ParseCsv(File.ReadAllText(review));
                    // Columns are located by header name, so the check does not depend on their
                    // order in Headers.
                    if(reviewValidation.Errors.Count==0 || reviewRows.Count!=3 || reviewRows.Any(fields=>fields.Length!=28) || reviewRows[2][Array.IndexOf(Ftb1023S.Headers,"Income Type")]!="1" || reviewRows[2][Array.IndexOf(Ftb1023S.Headers,"Income Subject to Withholding")]!="INCORRECT_AMOUNT") throw new Exception("Review CSV did not preserve invalid client data or exact structure.");
                    sb.AppendLine("PASS: Review CSV created even with local errors; invalid data preserved for independent validator.");
                } finally { if(File.Exists(review)) File.Delete(review); }
                sb.AppendLine("PASS: Current FTB 1023S CSV formatting, valid/invalid payee checks.");
                sb.AppendLine("PASS: Model, payee editor and Excel import/export basic checks.");
            }
        } catch(Exception ex){ code=1; sb.AppendLine("FAIL: "+ex.ToString()); }
        // A failed report write sets code 2 and replaces the result of the checks.
        try { File.WriteAllText(reportPath, sb.ToString()); } catch { code=2; }
        return code;
    }
}
} // namespace LormeLix
