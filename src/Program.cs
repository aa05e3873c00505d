/*
 * Starts either the main window or, with a --selftest first argument (matched case-insensitively),
 * a smoke-test run whose return value becomes the process exit code. Model defines a case's data:
 * agent fields in a label-keyed dictionary and payees in a table of string columns, both built
 * fresh for every ClientCase. It also parses money text, totals a column and checks a case,
 * collecting readable messages in a list instead of stopping at the first problem.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LormeLix
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length > 0 && args[0].Equals("--selftest", StringComparison.OrdinalIgnoreCase))
            {
                // The second argument, when given, is the results path; otherwise the file goes in
                // the user's temp folder.
                string output = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "592Pro_SmokeTest_Result.txt");
                return SmokeTests.Run(output);
            }
            // Application.Run blocks until the main form closes, so 0 is returned only after the
            // window is gone.
            Application.Run(new MainForm());
            return 0;
        }
    }

    public class ClientCase
    {
        public Dictionary<string, string> Agent = Model.NewAgent();
        public DataTable Payees = Model.NewPayees();
        public string Path = "";
    }

    public class SheetTable
    {
        public string Name;
        public List<List<string>> Rows = new List<List<string>>();
    }

    public static class Model
    {
        /// <summary>
        /// These names are the DataTable's columns, in this order, and Validate reads cells by
        /// these exact strings, so renaming one breaks those lookups.
        /// </summary>
        public static readonly string[] PayeeHeaders = new string[]{
            "Business Name","First","Initial","Last","DBA","Address","City","State","Zip5","Zip4","Country","Total Income","Tax Withheld","SSN or ITIN","FEIN","CA Corp NO","SOS File No","TIN","If backup withholding","Income Type"
        };
        /// <summary>
        /// Each label is also a dictionary key, and AgentName and Validate index by the full label
        /// text, so a changed label makes those lookups throw KeyNotFoundException.
        /// </summary>
        public static readonly string[] AgentLabels = new string[]{
            "Tax Year","Due Date Code (04-15 / 06-15 / 09-15 / 01-15)","Filing Type (original / amended)","Prior Year Distribution (yes / no)","Agent Type (business / individual)","Agent ID Type","Agent Tax ID Number","Agent Business Name","Agent First Name","Agent Middle Initial","Agent Last Name","Agent DBA","Agent Address Line 1","Agent Address Line 2","Agent City","Agent State","Agent ZIP / Postal Code","Agent Country","Agent Telephone","Contact Email","Form 592 Line 4 Prior Payments","Form 592 Line 5 Withheld by Another Entity","Notes","Authorized Agent Name","Authorized Agent Title","Authorized Agent Telephone","Preparer Name","Preparer Telephone","Preparer Address","Preparer ID (if applicable)","Form 592 Income Types (letters A-H separated by commas)"
        };
        /// <summary>
        /// A default takes effect only if its key matches a label in AgentLabels; NewAgent copies
        /// nothing else.
        /// </summary>
        public static readonly Dictionary<string,string> Defaults = new Dictionary<string,string>{
            {"Tax Year","2026"},{"Filing Type (original / amended)","original"},{"Prior Year Distribution (yes / no)","no"},{"Agent Type (business / individual)","business"},{"Agent ID Type","FEIN"},{"Agent State","CA"},{"Agent Country","USA"}
        };
        public static DataTable NewPayees()
        {
            DataTable t = new DataTable("Payees");
            foreach (string h in PayeeHeaders) t.Columns.Add(h, typeof(string));
            return t;
        }
        public static Dictionary<string,string> NewAgent()
        {
            // Keys ignore case, so a lookup with different capitalisation still finds the field.
            Dictionary<string,string> d = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach (string label in AgentLabels) d[label] = Defaults.ContainsKey(label) ? Defaults[label] : "";
            return d;
        }
        public static decimal Money(string raw)
        {
            // Example: " $1,234.50 " becomes "1234.50", giving 1234.50, and "(200)" becomes
            // "-200", giving -200.
            string cleaned = (raw ?? "").Trim().Replace("$","").Replace(",","");
            if (cleaned.StartsWith("(") && cleaned.EndsWith(")")) cleaned = "-" + cleaned.Substring(1, cleaned.Length - 2);
            decimal x;
            // Null, blank or unreadable text gives 0 rather than an error, so bad amounts add
            // nothing to a sum; Validate reports them separately.
            if (!decimal.TryParse(cleaned, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out x)) return 0m;
            return x;
        }
        // The rows not deleted, in table order: the order the CSV checks number payees in. Mono's
        // Select() follows the grid's sort instead.
        public static DataRow[] CurrentRows(DataTable t) { return t.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).ToArray(); }
        public static decimal Sum(DataTable t, string col)
        {
            decimal total = 0m;
            // Deleted rows are skipped because reading their current values throws
            // DeletedRowInaccessibleException.
            foreach (DataRow r in t.Rows) if (r.RowState != DataRowState.Deleted) total += Money(Convert.ToString(r[col]));
            return total;
        }
        public static string AgentName(Dictionary<string,string> d)
        {
            string business = d["Agent Business Name"].Trim();
            // With no business name, the first and last names are joined; if only one is present
            // it is used alone, and if both are empty the result is "Not entered".
            if (business.Length == 0) business = (d["Agent First Name"] + " " + d["Agent Last Name"]).Trim();
            return business.Length == 0 ? "Not entered" : business;
        }
        public static List<string> Validate(Dictionary<string,string> d, DataTable t)
        {
            List<string> issues = new List<string>();
            // This needs both first and last names, while AgentName accepts either one, so a
            // displayed name can still fail here.
            if (d["Agent Business Name"].Trim().Length == 0 && (d["Agent First Name"].Trim().Length == 0 || d["Agent Last Name"].Trim().Length == 0))
                issues.Add("Withholding agent: enter a business name or first and last name.");
            if (d["Agent Tax ID Number"].Trim().Length == 0) issues.Add("Withholding agent: tax ID is missing.");
            if (d["Agent Address Line 1"].Trim().Length == 0 || d["Agent City"].Trim().Length == 0 || d["Agent State"].Trim().Length == 0 || d["Agent ZIP / Postal Code"].Trim().Length == 0)
                issues.Add("Withholding agent: complete mailing address, city, state, and ZIP.");
            if (d["Due Date Code (04-15 / 06-15 / 09-15 / 01-15)"].Trim().Length == 0) issues.Add("Withholding agent: select or enter the correct due date code.");
            // Select() leaves out rows marked deleted, so a table holding only those gets this
            // message too.
            if (t.Select().Length == 0) issues.Add("Payees: no records have been imported.");

            // The count starts at 1 and rises only for rows that are not deleted, so a message's
            // number is the payee's position among the live rows.
            int row = 1;
            foreach (DataRow r in t.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                string prefix = "Payee row " + row + ": ";
                if (Convert.ToString(r["Business Name"]).Trim().Length == 0 && (Convert.ToString(r["First"]).Trim().Length == 0 || Convert.ToString(r["Last"]).Trim().Length == 0))
                    issues.Add(prefix + "business name or first and last name missing.");
                if (Convert.ToString(r["TIN"]).Trim().Length == 0) issues.Add(prefix + "TIN missing.");
                if (Convert.ToString(r["State"]).Trim().Length == 0 || Convert.ToString(r["Zip5"]).Trim().Length == 0) issues.Add(prefix + "state or ZIP missing.");
                string[] moneyCols = new string[]{"Total Income","Tax Withheld"};
                foreach (string c in moneyCols)
                {
                    string raw = Convert.ToString(r[c]).Trim();
                    // Blank amounts are not reported; Money reads them as zero.
                    if (raw.Length > 0)
                    {
                        decimal check;
                        // NumberStyles.Any allows parentheses, so "(50)" parses as -50 and gets
                        // the negative warning, as in Money.
                        if (!decimal.TryParse(raw.Replace(",", "").Replace("$",""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out check)) issues.Add(prefix + c + " is not numeric.");
                        else if (check < 0m) issues.Add(prefix + c + " is negative; check whether that is correct.");
                    }
                }
                string[] tinFlags = new string[]{"SSN or ITIN","FEIN","CA Corp NO","SOS File No"};
                int flags = 0;
                // Only an exact "1" after trimming counts. Example: FEIN "1" and SOS File No "1"
                // give 2 flags, which is reported; "yes" or "1.0" count as 0.
                foreach (string c in tinFlags) if (Convert.ToString(r[c]).Trim() == "1") flags++;
                if (flags != 1) issues.Add(prefix + "exactly one TIN type flag should be 1.");
                row++;
            }
            // An empty list means every check passed.
            return issues;
        }
    }
}
