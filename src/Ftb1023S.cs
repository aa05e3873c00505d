/*
 * Builds and checks the California FTB 1023S withholding CSV from a client case. Validate reads
 * the agent values and the payees table, normalises each value into a string array in Headers
 * order, and collects errors and warnings in a ValidationResult, with the agent record first and
 * then one record per live payee row. BuildCsv or BuildReviewCsv turn those records into
 * CRLF-terminated text. CreateFile and CreateReviewFile parse that text back with ParseCsv,
 * compare it with the records, then write it to disk and read it back. CreateFile refuses to run
 * while errors exist, the review path writes anyway, and CreateIssueReport writes the messages to
 * a text file beside the CSV.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace LormeLix
{
    /// <summary>Generator and local validator for the 28-column California FTB 1023S SWIFT CSV.</summary>
    public static class Ftb1023S
    {
        /// <summary>Complete FTB 1023S CSV header. Do not reorder or omit any column.</summary>
        public static readonly string[] Headers = new string[]
        {
            "Payee Num","Taxable Year","ID Number","ID Type","First Name","MI","Last Name",
            "Other Name Line 1","Other Name Line 2","Address Line 1","Address Line 2","City",
            "State","ZIP 5","ZIP 4","Country","Domestic Quarter","Income Type",
            "Income Subject to Withholding","Amount Withheld",
            "Amount Withheld by Another Entity","Prior Payments","Foreign Prior Year Credit",
            "Foreign Balance Due","Foreign Overpayment","Foreign Credit to Next Year",
            "Foreign Refund","Foreign Taxable Year End"
        };

        /// <summary>
        /// Matched without regard to case, and IncomeType returns the spelling stored here. Foreign
        /// Partner is listed but still produces an error in IncomeType.
        /// </summary>
        static readonly HashSet<string> AllowedIncomeTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Independent Contractor","Rent or Royalty","Estate","Trust","Foreign Partner",
            "Domestic Partner","Tribal Withholding","Backup Withholding","Other"
        };
        /// <summary>
        /// FillId tests membership only after CanonicalIdType has folded aliases, so "ein" or
        /// "Federal ID" reach this set as "FEIN".
        /// </summary>
        static readonly HashSet<string> AllowedIdTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SSN","ITIN","FEIN","CACORP","CASOS"
        };

        /// <summary>
        /// Records holds the agent record first and then the payees, each an array of
        /// Headers.Length entries. Any Errors entry makes BuildCsv and CreateFile throw; Warnings
        /// never block output.
        /// </summary>
        public sealed class ValidationResult
        {
            public readonly List<string> Errors = new List<string>();
            public readonly List<string> Warnings = new List<string>();
            public readonly List<string[]> Records = new List<string[]>();
        }

        /// <summary>
        /// These keys must match the agent data keys exactly, including the punctuation and spacing
        /// inside the text.
        /// </summary>
        const string DueKey = "Due Date Code (04-15 / 06-15 / 09-15 / 01-15)";
        const string PaidKey = "Form 592 Line 4 Prior Payments";
        const string OtherKey = "Form 592 Line 5 Withheld by Another Entity";


        /// <summary>
        /// Returns the trimmed value, or an empty string when the dictionary is null, the key is
        /// absent or the value is null, so callers never receive null.
        /// </summary>
        static string Read(Dictionary<string, string> d, string k) { string v; return d != null && d.TryGetValue(k, out v) ? (v ?? "").Trim() : ""; }
        /// <summary>
        /// A missing column or a DBNull cell gives an empty string. Conversion uses the invariant
        /// culture, so a numeric cell such as 1234.5 keeps a dot as its decimal point whatever the
        /// machine locale is.
        /// </summary>
        static string Read(DataRow row, string k)
        {
            return row != null && row.Table.Columns.Contains(k) && !row.IsNull(k)
                ? (Convert.ToString(row[k], System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim()
                : "";
        }
        /// <summary>
        /// Removes only hyphens, spaces and dots, so "123-45-6789" becomes "123456789". Any other
        /// character stays, and a later "digits" Check reports it.
        /// </summary>
        static string Digits(string value) { return System.Text.RegularExpressions.Regex.Replace(value ?? "", @"[- .]", ""); }
        /// <summary>
        /// After uppercasing, only "1", "TRUE", "YES" or "Y" count as set. Blanks, missing columns
        /// and any other text read as false.
        /// </summary>
        static bool Flag(DataRow p, string key) { var v = Read(p, key).ToUpperInvariant(); return v == "1" || v == "TRUE" || v == "YES" || v == "Y"; }
        static void Error(ValidationResult r, string where, string message) { r.Errors.Add(where + ": " + message); }

        /// <summary>
        /// Length rules run even on empty values; pattern rules are skipped for empty values. One
        /// field can add several errors, for example when it is both too long and holds bad
        /// characters. A kind of "" checks only presence and length.
        /// </summary>
        static void Check(ValidationResult r, string where, string name, string val, int max, bool required, string kind)
        {
            if (required && val.Length == 0) Error(r, where, name + " is missing.");
            if (val.Length > max) Error(r, where, name + " exceeds " + max + " characters (" + val.Length + ").");
            if (val.Length == 0) return;
            if (kind == "digits" && !System.Text.RegularExpressions.Regex.IsMatch(val, "^[0-9]+$")) Error(r, where, name + " must contain digits only.");
            if (kind == "state" && !System.Text.RegularExpressions.Regex.IsMatch(val, "^[A-Z]{2}$")) Error(r, where, name + " must be a two-letter state abbreviation.");
            // Only letters, spaces and hyphens pass, so an apostrophe or a period in a personal
            // name is reported.
            if (kind == "name" && !System.Text.RegularExpressions.Regex.IsMatch(val, "^[A-Za-z -]+$")) Error(r, where, name + " contains characters not permitted in FTB name fields (only hyphens as punctuation).");
            if (kind == "business" && !System.Text.RegularExpressions.Regex.IsMatch(val, "^[A-Za-z0-9 &-]+$")) Error(r, where, name + " contains characters not permitted in the FTB business-name field.");
            // Besides letters, digits and spaces, this pattern allows slash, hash, period, comma,
            // en dash and hyphen. A comma forces Quote to wrap the field later.
            if (kind == "address" && !System.Text.RegularExpressions.Regex.IsMatch(val, @"^[A-Za-z0-9 /#.,\u2013-]+$")) Error(r, where, name + " has unsupported special characters.");
            if (kind == "city" && !System.Text.RegularExpressions.Regex.IsMatch(val, "^[A-Za-z0-9 -]+$")) Error(r, where, name + " has unsupported special characters.");
            if (kind == "country" && !System.Text.RegularExpressions.Regex.IsMatch(val, "^[A-Za-z0-9 -]+$")) Error(r, where, name + " has unsupported special characters.");
        }

        /// <summary>
        /// Every entry starts null until Put sets it. Quote and the round-trip comparisons treat
        /// null as an empty string.
        /// </summary>
        static string[] NewRecord() { return new string[Headers.Length]; }
        /// <summary>
        /// Looks a column up by its header text, so a misspelled column name throws instead of
        /// writing a value into the wrong position.
        /// </summary>
        static void Put(string[] r, string col, string val) { var i = Array.IndexOf(Headers, col); if (i < 0) throw new InvalidOperationException("Unknown FTB field " + col); r[i] = val ?? ""; }
        static string Get(string[] r, string col) { return r[Array.IndexOf(Headers, col)] ?? ""; }

        /// <summary>
        /// Uppercases the value and strips whitespace, dots, underscores, slashes and hyphens, so
        /// "s.s.n" becomes "SSN" and "Federal ID" becomes "FEDERALID", which maps to "FEIN". An
        /// unrecognised value comes back in its stripped form, so the error in FillId shows what
        /// was found.
        /// </summary>
        static string CanonicalIdType(string value)
        {
            string t = System.Text.RegularExpressions.Regex.Replace((value ?? "").ToUpperInvariant(), "[\\s._/-]+", "");
            if (t == "SSN" || t == "SOCIALSECURITY") return "SSN";
            if (t == "ITIN") return "ITIN";
            if (t == "FEIN" || t == "EIN" || t == "FEDERALID") return "FEIN";
            if (t == "CACORP" || t == "CACORPNO" || t == "CALIFORNIACORP") return "CACORP";
            if (t == "CASOS" || t == "SOS" || t == "SOSFILENO" || t == "CA SOS") return "CASOS";
            return t;
        }

        static void FillName(ValidationResult report, string where, string[] record, string business, string first, string mi, string last)
        {
            if (!String.IsNullOrWhiteSpace(business))
            {
                string line1 = business, line2 = "";
                if (business.Length > 35)
                {
                    int cut = business.LastIndexOf(' ', 34);
                    if (cut < 10) cut = 35;
                    line1 = business.Substring(0, cut).Trim();
                    line2 = business.Substring(cut).Trim();
                }
                Check(report, where, "Other Name Line 1", line1, 35, true, "business");
                Check(report, where, "Other Name Line 2", line2, 35, false, "business");
                Put(record, "Other Name Line 1", line1); Put(record, "Other Name Line 2", line2);
                // Only the business name is written; the personal names are dropped, and this
                // warning records that.
                if (first.Length > 0 || last.Length > 0) report.Warnings.Add(where + ": both business and individual names were provided; CSV uses the business name.");
                return;
            }
            // The personal-name limits are 11 characters for the first name, 1 for MI and 17 for
            // the last name. First and last are required here, but only when no business name was
            // given.
            Check(report, where, "First Name", first, 11, true, "name"); Check(report, where, "MI", mi, 1, false, "name");
            Check(report, where, "Last Name", last, 17, true, "name");
            Put(record, "First Name", first); Put(record, "MI", mi); Put(record, "Last Name", last);
        }

        /// <summary>
        /// A blank country defaults to "USA", and "US" or "United States" in any case are
        /// normalised to "USA". A foreign address must have blank State and ZIP fields. The ZIPs
        /// pass through Digits before they are checked, and the values written are those normalised
        /// forms.
        /// </summary>
        static void FillAddress(ValidationResult report, string where, string[] r, string address1, string address2, string city, string state, string zip5, string zip4, string country)
        {
            if (country.Length == 0) country = "USA";
            state = state.ToUpperInvariant();
            bool us = country.Equals("USA", StringComparison.OrdinalIgnoreCase) || country.Equals("US", StringComparison.OrdinalIgnoreCase) || country.Equals("UNITED STATES", StringComparison.OrdinalIgnoreCase);
            if (us) country = "USA";
            else
            {
                // State was already uppercased, so any non-blank state on a foreign address
                // triggers this error.
                if (state.Length > 0) Error(report, where, "foreign address should have a blank State field.");
                if (zip5.Length > 0 || zip4.Length > 0) Error(report, where, "foreign address ZIP 5 and ZIP 4 must be blank.");
            }
            string z5 = Digits(zip5), z4 = Digits(zip4);
            Check(report, where, "Address Line 1", address1, 30, true, "address");
            Check(report, where, "Address Line 2", address2, 30, false, "address");
            Check(report, where, "City", city, 17, true, "city");
            // State and ZIP 5 are required only for a US address.
            Check(report, where, "State", state, 2, us, "state");
            Check(report, where, "ZIP 5", z5, 5, us, "digits");
            // Check only caps ZIP 5 at five characters, so "9581" passes it and is rejected here.
            if (us && z5.Length > 0 && z5.Length != 5) Error(report, where, "ZIP 5 must be exactly five digits.");
            Check(report, where, "ZIP 4", z4, 4, false, "digits");
            if (z4.Length > 0 && z4.Length != 4) Error(report, where, "ZIP 4 must be exactly four digits.");
            Check(report, where, "Country", country, 22, false, "country");
            Put(r, "Address Line 1", address1); Put(r, "Address Line 2", address2);
            Put(r, "City", city); Put(r, "State", state);
            Put(r, "ZIP 5", z5); Put(r, "ZIP 4", z4); Put(r, "Country", country);
        }

        static void FillId(ValidationResult report, string where, string[] record, string id, string type)
        {
            id = Digits(id);
            type = CanonicalIdType(type);
            // With no digits in the ID, both ID Number and ID Type are written blank. The general
            // warning is always added, and the extra warning only when a type was supplied.
            if (id.Length == 0)
            {
                // FTB 1023S specifications permit an unknown taxpayer ID/type to be left blank.
                if (type.Length > 0) report.Warnings.Add(where + ": tax ID is unknown; the ID Type has been left blank as instructed by FTB.");
                Put(record, "ID Number", ""); Put(record, "ID Type", "");
                report.Warnings.Add(where + ": taxpayer ID not provided. FTB permits an unknown ID to be blank, but review before filing.");
                return;
            }
            Check(report, where, "ID Number", id, 12, true, "digits");
            // The backreference rejects values such as "111111111", where one digit repeats for
            // the whole ID.
            if (System.Text.RegularExpressions.Regex.IsMatch(id, "^([0-9])\\1+$")) Error(report, where, "ID Number cannot consist of all identical digits.");
            if (!AllowedIdTypes.Contains(type)) Error(report, where, "ID Type must be SSN, ITIN, FEIN, CACORP, or CASOS (found '" + type + "').");
            // The length test comes first, so id[3] is never read on a short ID. For example,
            // "912701234" passes because it has nine digits, starts with 9 and has 7 as its fourth
            // digit.
            if (type == "ITIN" && (id.Length != 9 || id[0] != '9' || (id[3] != '7' && id[3] != '8')))
                Error(report, where, "ITIN must contain nine digits, beginning with 9, with 7 or 8 as the fourth digit.");
            Put(record, "ID Number", id); Put(record, "ID Type", type);
        }

        /// <summary>
        /// A blank optional amount stays blank, and a blank required amount is an error. Dollar
        /// signs and commas are stripped, and only a leading sign and a decimal point are accepted,
        /// so "1e3" or "(5)" fail and are written back raw for review. Valid text is written with
        /// two decimals, so "$1,234.5" becomes "1234.50". A negative value parses, but the range
        /// check below reports it.
        /// </summary>
        static void FillAmount(ValidationResult report, string where, string[] record, string name, string source, bool required)
        {
            string t = (source ?? "").Trim();
            if (t == "" && !required) { Put(record, name, ""); return; }
            if (t == "") { Error(report, where, name + " is missing."); Put(record, name, ""); return; }
            decimal a;
            if (!decimal.TryParse(t.Replace("$", "").Replace(",", ""), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out a))
            { Error(report, where, name + " must be a valid decimal amount; do not include formulas."); Put(record, name, t); return; }
            if (a < 0m || a > 9999999999.99m) Error(report, where, name + " is outside the FTB permitted range (0.00 through 9999999999.99).");
            // For "10.005", Round gives 10.00, which differs from the input and so is reported.
            // The record still receives the two-decimal text from the line below.
            if (decimal.Round(a, 2) != a) Error(report, where, name + " must have no more than two decimal places.");
            Put(record, name, a.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A backup-withholding flag overrides the Income Type column. Legacy single-digit codes
        /// are mapped to their text, and text is matched without regard to case. Unmapped or
        /// rejected values are returned raw, so they still appear in the review CSV next to the
        /// error.
        /// </summary>
        static string IncomeType(ValidationResult report, string where, DataRow p)
        {
            if (Flag(p, "If backup withholding")) return "Backup Withholding";
            string raw = Read(p, "Income Type");
            if (raw == "0") return "Independent Contractor";
            if (raw == "2") return "Rent or Royalty";
            if (raw == "4") return "Estate";
            if (raw == "5") return "Trust";
            if (raw == "6") { Error(report, where, "legacy income type 6 means Foreign Partner. Form 592-F requires a separate SWIFT filing, not Form 592."); return "Foreign Partner"; }
            if (raw == "7") return "Domestic Partner";
            if (raw == "8") return "Backup Withholding";
            if (raw == "1") { Error(report, where, "legacy income type 1 means Entertainment, which is not in the current FTB 1023S allowed values. Select an accepted textual income type."); return raw; }
            if (raw == "3" || raw == "9") { Error(report, where, "legacy income code '" + raw + "' has no verified mapping. Use the exact current FTB income type text."); return raw; }
            foreach (var allowed in AllowedIncomeTypes)
                if (String.Equals(raw, allowed, StringComparison.OrdinalIgnoreCase)) { if (allowed == "Foreign Partner") Error(report, where, "Foreign Partner data belongs on a separate Form 592-F SWIFT file, which this exporter does not support."); return allowed; }
            Error(report, where, "Income Type '" + raw + "' is not one of the current FTB 1023S accepted values.");
            return raw;
        }

        /// <summary>Validates and constructs [Agent] followed by [Payees] in FTB template order.</summary>
        public static ValidationResult Validate(ClientCase client)
        {
            // Each Fill helper writes into its record and reports into this result, so one pass
            // gathers every problem instead of stopping at the first.
            var result = new ValidationResult();
            // A null client gives one error and no records, so BuildCsv throws and BuildReviewCsv
            // would output only the header row.
            if (client == null) { result.Errors.Add("No client is loaded."); return result; }
            var a = client.Agent; var payees = client.Payees;

            string taxYear = Read(a, "Tax Year");
            if (!System.Text.RegularExpressions.Regex.IsMatch(taxYear, "^[0-9]{4}$")) Error(result, "Agent", "Taxable Year must contain exactly four digits.");
            string filing = Read(a, "Filing Type (original / amended)");
            // Anything except "original" in any case, including a blank value, is an error.
            if (!filing.Equals("original", StringComparison.OrdinalIgnoreCase))
                Error(result, "Agent", "SWIFT cannot be used to file amended returns. This exporter supports original Form 592 only.");
            // Slashes become hyphens, so "04/15" maps like "04-15". The codes are 04-15 to 1,
            // 06-15 to 2, 09-15 to 3 and 01-15 to 4; anything else leaves the quarter blank and
            // adds an error.
            string dueText = Read(a, DueKey).Replace('/', '-').Trim();
            string due = dueText == "04-15" ? "1" : dueText == "06-15" ? "2" : dueText == "09-15" ? "3" : dueText == "01-15" ? "4" : "";
            if (due.Length == 0) Error(result, "Agent", "Due Date Code must be 04-15, 06-15, 09-15, or 01-15.");

            var agent = NewRecord();
            FillName(result, "Agent", agent, Read(a, "Agent Business Name"), Read(a, "Agent First Name"), Read(a, "Agent Middle Initial"), Read(a, "Agent Last Name"));
            FillId(result, "Agent", agent, Read(a, "Agent Tax ID Number"), Read(a, "Agent ID Type"));
            // A combined ZIP such as "95814-1234" or "95814 1234" is split into "95814" and
            // "1234". Any other text goes to ZIP 5 whole, so "958141234" then fails the five-digit
            // check.
            string zip = Read(a, "Agent ZIP / Postal Code"), z5 = zip, z4 = "";
            var zipMatch = System.Text.RegularExpressions.Regex.Match(zip, @"^(\d{5})[- ](\d{4})$");
            if (zipMatch.Success) { z5 = zipMatch.Groups[1].Value; z4 = zipMatch.Groups[2].Value; }
            FillAddress(result, "Agent", agent, Read(a, "Agent Address Line 1"), Read(a, "Agent Address Line 2"), Read(a, "Agent City"), Read(a, "Agent State"), z5, z4, Read(a, "Agent Country"));
            // Domestic Quarter is written only on the agent record; payee records leave it unset.
            Put(agent, "Domestic Quarter", due);
            // A blank agent amount is replaced by "0.00" so that the required check passes and the
            // field is written as zero.
            FillAmount(result, "Agent", agent, "Amount Withheld by Another Entity", Read(a, OtherKey).Length == 0 ? "0.00" : Read(a, OtherKey), true);
            FillAmount(result, "Agent", agent, "Prior Payments", Read(a, PaidKey).Length == 0 ? "0.00" : Read(a, PaidKey), true);
            // The agent record never receives Payee Num or Taxable Year; the tax year is copied
            // onto each payee record instead.
            result.Records.Add(agent);

            int ordinal = 0;
            foreach (DataRow p in payees.Rows)
            {
                // Deleted rows are skipped before the counter moves, so Payee Num runs 1, 2, 3
                // without gaps over the remaining rows.
                if (p.RowState == DataRowState.Deleted) continue;
                ordinal++;
                string where = "Payee " + ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var record = NewRecord();
                Put(record, "Payee Num", ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Put(record, "Taxable Year", taxYear);
                FillName(result, where, record, Read(p, "Business Name"), Read(p, "First"), Read(p, "Initial"), Read(p, "Last"));
                string type = ""; int flags = 0;
                // Each set flag overwrites type and adds to flags, so with several flags the last
                // one wins, and the check below reports the conflict.
                if (Flag(p, "SSN or ITIN")) { type = "SSN"; flags++; }
                if (Flag(p, "FEIN")) { type = "FEIN"; flags++; }
                if (Flag(p, "CA Corp NO")) { type = "CACORP"; flags++; }
                if (Flag(p, "SOS File No")) { type = "CASOS"; flags++; }
                string tinText = Digits(Read(p, "TIN"));
                if (flags > 1) Error(result, where, "multiple taxpayer ID type flags are selected.");
                // A TIN with no flag leaves type blank, so FillId also reports an ID Type error
                // for that row.
                if (tinText.Length > 0 && flags == 0) Error(result, where, "select exactly one TIN type flag in the Payees table.");
                // The SSN flag covers both SSNs and ITINs. A nine-digit number starting with 9
                // with 7 or 8 as its fourth digit, such as "912781234", is relabelled ITIN.
                if (type == "SSN" && tinText.Length == 9 && tinText[0] == '9' && (tinText[3] == '7' || tinText[3] == '8')) type = "ITIN";
                FillId(result, where, record, tinText, type);
                FillAddress(result, where, record, Read(p, "Address"), "", Read(p, "City"), Read(p, "State"), Read(p, "Zip5"), Read(p, "Zip4"), Read(p, "Country"));
                string incomeType = IncomeType(result, where, p);
                // Kind "" means only presence and the 22-character limit are checked, since
                // IncomeType has already judged the text.
                Check(result, where, "Income Type", incomeType, 22, true, "");
                Put(record, "Income Type", incomeType);
                FillAmount(result, where, record, "Income Subject to Withholding", Read(p, "Total Income"), true);
                FillAmount(result, where, record, "Amount Withheld", Read(p, "Tax Withheld"), true);
                result.Records.Add(record);
            }
            if (ordinal == 0) Error(result, "Payees", "at least one payee is required.");
            // Payee Num is limited to five digits, so 99,999 payees is the ceiling.
            if (ordinal > 99999) Error(result, "Payees", "the 5-digit Payee Num field supports at most 99,999 payees.");
            // Every field of every record is scanned, and each offending field adds a copy of the
            // same error. Characters below 32 or above 127 are rejected, along with CR, LF and
            // double quotes, so in practice only commas lead Quote to wrap a field.
            foreach (var row in result.Records)
                foreach (var field in row)
                    if (field != null && (field.IndexOf('\r') >= 0 || field.IndexOf('\n') >= 0 || field.IndexOf('"') >= 0 || field.Any(ch => ch > 127 || ch < 32)))
                        result.Errors.Add("CSV has unsupported line breaks, quotes, or non-ASCII/control characters; correct source values.");
            return result;
        }

        /// <summary>
        /// Commas, quotes and line breaks are the only triggers. Everything else, including leading
        /// spaces, is written as is.
        /// </summary>
        static string Quote(string field)
        {
            field = field ?? "";
            // Fields with a comma, quote or line break are quoted and inner quotes are doubled, so
            // "A, B" becomes "\"A, B\"".
            if (field.Contains(",") || field.Contains("\"") || field.Contains("\n") || field.Contains("\r")) return "\"" + field.Replace("\"", "\"\"") + "\"";
            return field;
        }

        /// <summary>
        /// Refuses any result that has errors and lists the first six in the exception. Writes the
        /// header row and then one line per record, each ending in CRLF, including the last.
        /// </summary>
        public static string BuildCsv(ValidationResult result)
        {
            if (result.Errors.Count > 0) throw new InvalidOperationException("CSV validation failed: " + String.Join("; ", result.Errors.Take(6).ToArray()));
            var sb = new System.Text.StringBuilder();
            sb.Append(String.Join(",", Headers.Select(Quote).ToArray())).Append("\r\n");
            foreach (var row in result.Records)
            {
                // A record of the wrong length would shift every later column, so writing stops
                // here.
                if (row.Length != Headers.Length) throw new System.IO.InvalidDataException("Incorrect field count for FTB CSV.");
                sb.Append(String.Join(",", row.Select(Quote).ToArray())).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>Builds a manual-review CSV without requiring every SWIFT field to validate.</summary>
        public static string BuildReviewCsv(ValidationResult result)
        {
            if (result == null) throw new ArgumentNullException("result");
            var sb = new System.Text.StringBuilder();
            sb.Append(String.Join(",", Headers.Select(Quote).ToArray())).Append("\r\n");
            foreach (var row in result.Records)
            {
                if (row.Length != Headers.Length) throw new InvalidDataException("Incorrect number of CSV fields.");
                sb.Append(String.Join(",", row.Select(Quote).ToArray())).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Select() returns only non-deleted rows, so a table that holds nothing but deleted rows
        /// is refused here. Validation errors do not stop this method; only a structural mismatch
        /// in the round trip or an I/O failure does.
        /// </summary>
        public static ValidationResult CreateReviewFile(ClientCase client, string path)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (client.Payees.Select().Length == 0) throw new InvalidOperationException("Import at least one payee before creating a CSV.");
            var result = Validate(client);
            string text = BuildReviewCsv(result);
            var rows = ParseCsv(text);
            // Expects one parsed row per record plus the header. A trailing CRLF does not add an
            // empty row, because ParseCsv emits a final row only when text is pending.
            if (rows.Count != result.Records.Count + 1 ||
                rows.Any(row => row.Length != Headers.Length) ||
                !rows[0].SequenceEqual(Headers))
                throw new InvalidDataException("CSV structure does not match FTB 1023S columns.");
            // The CSV row number is i + 2, because row 1 is the header and records start at row 2.
            for (int i = 0; i < result.Records.Count; i++)
                if (!rows[i + 1].SequenceEqual(result.Records[i].Select(v => v ?? "")))
                    throw new InvalidDataException("Data changed during CSV writing at CSV row " + (i + 2) + ".");
            // Writes to a sibling temp file and verifies it by rereading before the target is
            // touched. The existing target is deleted first because File.Move fails if the
            // destination exists. The finally block removes a leftover temp file and ignores any
            // error while doing so.
            string temp = path + ".tmp";
            try
            {
                File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
                if (File.ReadAllText(temp, new System.Text.UTF8Encoding(false)) != text) throw new IOException("CSV could not be verified after writing.");
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
            return result;
        }

        /// <summary>
        /// Returns "(none)" and writes nothing when there are no messages. Otherwise writes
        /// name_review_issues.txt beside the CSV, listing errors before warnings, and returns that
        /// path.
        /// </summary>
        public static string CreateIssueReport(string csvFile, ValidationResult validation)
        {
            if (validation.Errors.Count == 0 && validation.Warnings.Count == 0) return "(none)";
            string report = Path.Combine(Path.GetDirectoryName(csvFile), Path.GetFileNameWithoutExtension(csvFile) + "_review_issues.txt");
            var lines = new List<string>
            {
                "592Pro FTB SWIFT CSV - LOCAL CHECK RESULTS",
                "CSV: " + Path.GetFileName(csvFile),
                "NOT YET VERIFIED OR ACCEPTED BY THE CALIFORNIA FTB",
                "Agent = CSV row 2; Payee N = CSV row N+2 / Payees worksheet row N+1.",
                ""
            };
            lines.AddRange(validation.Errors.Select(x => "ERROR: " + x));
            lines.AddRange(validation.Warnings.Select(x => "WARNING: " + x));
            File.WriteAllLines(report, lines.ToArray(), new System.Text.UTF8Encoding(false));
            return report;
        }

        /// <summary>
        /// Lowercases the agent name and keeps only a-z and 0-9, so "Sample Trust Co." becomes
        /// "sampletrustco.csv". An empty result or "notentered" falls back to "withholdingagent",
        /// and names are cut to 70 characters.
        /// </summary>
        public static string SuggestFileName(ClientCase client)
        {
            string name = Model.AgentName(client.Agent);
            string safe = System.Text.RegularExpressions.Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]", "");
            if (safe.Length == 0 || safe == "notentered") safe = "withholdingagent";
            if (safe.Length > 70) safe = safe.Substring(0, 70);
            return safe + ".csv";
        }

        // Parser retained for built-in generator round-trip verification.
        internal static List<string[]> ParseCsv(string csv)
        {
            // Reads the text one character at a time. quoted is true inside a quoted field, and
            // afterQuote is true between a closing quote and the next separator. A quote may open
            // a field only when it comes first in that field, and a doubled quote inside quotes
            // becomes one literal quote.
            var rows = new List<string[]>(); var fields = new List<string>(); var field = new System.Text.StringBuilder();
            bool quoted = false, afterQuote = false;
            for (int i = 0; i < csv.Length; i++)
            {
                char c = csv[i];
                if (c == '"')
                {
                    // A closing quote followed by any character other than a separator or line
                    // break throws on the next pass, through the afterQuote check.
                    if (quoted && i + 1 < csv.Length && csv[i + 1] == '"') { field.Append('"'); i++; }
                    else if (!quoted && field.Length == 0) quoted = true;
                    else if (quoted) { quoted = false; afterQuote = true; }
                    else throw new InvalidDataException("Unexpected quote in CSV.");
                    continue;
                }
                // Outside quotes, a comma ends a field, and CR or LF ends both the field and the
                // row. Inside quotes these characters are kept as data.
                if (!quoted && (c == ',' || c == '\n' || c == '\r')) // tolerate LF or CRLF
                {
                    fields.Add(field.ToString()); field.Length = 0; afterQuote = false;
                    if (c == ',') continue;
                    rows.Add(fields.ToArray()); fields.Clear();
                    // CRLF is consumed as one row break, so it does not yield an extra empty row.
                    if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                    continue;
                }
                if (afterQuote) throw new InvalidDataException("Characters after closing CSV quote.");
                field.Append(c);
            }
            if (quoted) throw new InvalidDataException("Unterminated CSV quoted field.");
            // Adds a final row that has no line ending, while a trailing line break adds nothing.
            if (field.Length > 0 || fields.Count > 0) { fields.Add(field.ToString()); rows.Add(fields.ToArray()); }
            return rows;
        }

        /// <summary>
        /// The strict path throws on any validation error, listing up to ten. It then builds the
        /// CSV, checks the parsed round trip against the records, and writes directly to the target
        /// without a temp file. Rereading the file and comparing it with the generated text
        /// confirms the bytes before the caller may send it.
        /// </summary>
        public static void CreateFile(ClientCase client, string path)
        {
            var result = Validate(client);
            if (result.Errors.Count > 0) throw new InvalidOperationException("CSV is not valid: " + String.Join("; ", result.Errors.Take(10).ToArray()));
            string text = BuildCsv(result);
            var rows = ParseCsv(text);
            // The comparison checks the header text, the number of rows and the field count of
            // every row before the values are compared.
            if (rows.Count != result.Records.Count + 1 || rows.Any(r => r.Length != Headers.Length) || !rows[0].SequenceEqual(Headers))
                throw new InvalidDataException("Generated CSV has an incorrect header or number of fields.");
            for (int i = 0; i < result.Records.Count; i++)
                if (!rows[i + 1].SequenceEqual(result.Records[i].Select(v => v ?? "")))
                    throw new InvalidDataException("Generated CSV data mismatch at row " + (i + 2) + ".");
            File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
            string disk = File.ReadAllText(path, new System.Text.UTF8Encoding(false));
            if (disk != text) throw new IOException("CSV disk write could not be verified. Do not transmit this file.");
        }
    }
}
