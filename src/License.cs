/*
 * Issues annual license codes tied to one machine, checks them, and keeps a sealed record of when
 * each code was first used on that machine. The code generator and the validator share one HMAC
 * scheme. A code carries a tier letter, a two-digit year, a random nonce and an 11-character tag
 * keyed to a 12-hex-digit machine ID. Registering writes the code to a per-user file with
 * first-use and last-seen UTC times, sealed by a second HMAC. Reading a valid file re-checks the
 * code and the seal, derives Active, Expired or ClockError from the stored times, and advances the
 * last-seen time. The two dialogs only read status through License and show its Display text.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LormeLix {
/// <summary>
/// Result of a license check. A fresh instance means no license (State "Demo"). Dates stay at
/// DateTime.MinValue unless CurrentForYear fills them from the license file.
/// </summary>
public sealed class AnnualLicenseStatus {
    public string Owner = "";
    /// <summary>
    /// Evaluate returns this default unchanged for a blank code, and CurrentForYear returns it when
    /// no license file exists.
    /// </summary>
    public string State = "Demo";
    public string Tier = "";
    public DateTime ActivatedUtc = DateTime.MinValue;
    public DateTime ExpiresUtc = DateTime.MinValue;
    public int TaxYear;
    public bool IsActive { get { return State == "Active"; } }
    /// <summary>
    /// Expired is not blocked: the product still runs in demo form. Only a bad code, a bad seal or
    /// a backward clock count as blocked.
    /// </summary>
    public bool IsBlocked { get { return State == "Invalid" || State == "ClockError"; } }
    /// <summary>
    /// Any State other than the four named ones, including the default "Demo", falls through to the
    /// demo text.
    /// </summary>
    public string Display {
        get {
            if (State == "Active") return "REGISTERED — valid until " + ExpiresUtc.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture) + ". Unlimited payees; PDFs have no DEMO mark. CSV export enabled.";
            if (State == "Expired") return "LICENSE EXPIRED — print unlimited DEMO PDFs. Renew at https://order.example/ to unlock PDF and CSV exports.";
            if (State == "ClockError") return "Computer clock appears to have moved backward. Correct the date/time or contact support. PDFs will show DEMO.";
            if (State == "Invalid") return "Invalid CA-592 registration. PDFs show DEMO; CSV export requires registration.";
            return "DEMO MODE — print unlimited payees with DEMO on every PDF page. CSV export requires registration.";
        }
    }
}

/// <summary>
/// Keeps one invariant: a code only counts as registered when its tag matches this machine's ID and
/// the file seal matches this machine, code, owner and stored times.
/// </summary>
public static class License {
    const string Prefix = "CA52";
    const string Secret = "LICENSE-SECRET-PLACEHOLDER";
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // Base32, no O/0 or I/1.
    const string LicenseVersion = "CA592-LICENSE-V2";
    /// <summary>
    /// LocalApplicationData is per user, so each Windows account on the machine keeps its own
    /// license file.
    /// </summary>
    static string LicenseDirectory {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRERIA", "CA592"); }
    }
    public static string LicenseFile { get { return Path.Combine(LicenseDirectory, "license.dat"); } }

    /// <summary>
    /// Hashes the registry MachineGuid with a fixed prefix using SHA-256, then keeps the first 6
    /// bytes as 12 uppercase hex characters. This is the exact shape that Generate and Evaluate
    /// require.
    /// </summary>
    public static string MachineId {
        get {
            string raw = "";
            try {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (c != null) raw = Convert.ToString(c.GetValue("MachineGuid"));
            } catch {}
            // Registry access can fail or the value can be missing. The computer name is then used
            // instead, so the ID changes if the machine is renamed.
            if (string.IsNullOrWhiteSpace(raw)) raw = Environment.MachineName;
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("LANRERIA|" + raw.Trim().ToUpperInvariant()));
                // BitConverter gives "AB-CD-..." for 6 bytes. Removing the dashes leaves 12
                // characters.
                return BitConverter.ToString(h, 0, 6).Replace("-", "");
            }
        }
    }
    /// <summary>
    /// Lets a pasted ID such as "ab12-cd34 ef56" match the stored form: the result is uppercased
    /// and keeps letters and digits only.
    /// </summary>
    static string CleanMachine(string s) { return new string((s ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray()); }
    static string Normalize(string s) { return (s ?? "").Trim().Replace("\r", " ").Replace("\n", " "); }
    /// <summary>
    /// Writes a value as fixed-width big-endian base 32, 5 bits per character. Six digits hold 30
    /// bits, which is why Generate masks the nonce to 30 bits.
    /// </summary>
    static string Encode32(ulong value, int digits) {
        char[] o = new char[digits];
        for (int i = digits - 1; i >= 0; i--) { o[i] = Alphabet[(int)(value & 31UL)]; value >>= 5; }
        // Bits left after all digits are filled mean the value did not fit, so the code would be
        // truncated. Throwing prevents that.
        if (value != 0) throw new ArgumentException("Code value out of range.");
        return new string(o);
    }
    /// <summary>
    /// The tag binds prefix, machine ID, header and nonce together. Changing any of them in a code
    /// changes the expected tag.
    /// </summary>
    static string Tag(string machine, string header, string nonce) {
        byte[] h;
        using (HMACSHA256 hm = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
            h = hm.ComputeHash(Encoding.UTF8.GetBytes(Prefix + "|" + machine + "|" + header + "|" + nonce));
        // Packs the first 7 HMAC bytes into 56 bits. Shifting right by one leaves 55 bits, exactly
        // 11 base-32 characters (11 × 5).
        ulong v = ((ulong)h[0] << 48) | ((ulong)h[1] << 40) | ((ulong)h[2] << 32) | ((ulong)h[3] << 24) | ((ulong)h[4] << 16) | ((ulong)h[5] << 8) | h[6];
        return Encode32(v >> 1, 11);
    }

    /// <summary>
    /// Accepts either the letter or the full tier name in any case. Any other value throws, so
    /// Generate never builds a code with an unknown tier.
    /// </summary>
    static string TierLetter(string tier) {
        string t = (tier ?? "").Trim().ToUpperInvariant();
        if (t == "S" || t == "STARTER") return "S";
        if (t == "B" || t == "BUSINESS") return "B";
        if (t == "C" || t == "CUSTOM") return "C";
        throw new ArgumentException("Choose Starter, Business, or Custom.");
    }

    /// <summary>
    /// Builds a code from a machine ID, tier and year. Each call draws a new random nonce, so two
    /// codes for the same machine, tier and year differ.
    /// </summary>
    public static string Generate(string machineId, string tier, int taxYear) {
        string m = CleanMachine(machineId);
        if (m.Length != 12 || !m.All(Uri.IsHexDigit)) throw new ArgumentException("CA-592 Machine ID must be 12 hexadecimal characters.");
        if (taxYear < 2022 || taxYear > 2099) throw new ArgumentException("Tax year out of range.");
        // Example: Business in 2025 gives header "B25". Only the last two digits are kept, so
        // Evaluate adds 2000 back.
        string header = TierLetter(tier) + (taxYear % 100).ToString("D2", Inv);
        byte[] b = new byte[4];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        ulong n = BitConverter.ToUInt32(b, 0) & 0x3FFFFFFFUL; // 30 bits
        string nonce = Encode32(n, 6);
        string tag = Tag(m, header, nonce);
        // Result shape: CA52-B25-NNNNNN-TTTT-TTTT-TTT. The 11 tag characters are split 4-4-3.
        return Prefix + "-" + header + "-" + nonce + "-" + tag.Substring(0, 4) + "-" + tag.Substring(4, 4) + "-" + tag.Substring(8, 3);
    }

    /// <summary>
    /// Checks a code's shape and recomputes its tag for the given machine. It does not look at
    /// dates: CurrentForYear adds those from the license file.
    /// </summary>
    public static AnnualLicenseStatus Evaluate(string code, string machineId, int requestedTaxYear) {
        AnnualLicenseStatus st = new AnnualLicenseStatus();
        // A blank code is not an error. It yields the Demo status.
        if (string.IsNullOrWhiteSpace(code)) return st;
        string m = CleanMachine(machineId);
        if (m.Length != 12 || !m.All(Uri.IsHexDigit)) { st.State = "Invalid"; return st; }
        string[] parts = code.Trim().ToUpperInvariant().Split('-');
        if (parts.Length != 6 || parts[0] != Prefix || parts[1].Length != 3 || parts[2].Length != 6 ||
            parts[3].Length != 4 || parts[4].Length != 4 || parts[5].Length != 3) { st.State = "Invalid"; return st; }
        int year2;
        // Reads the two characters after the tier letter. Non-numeric text fails here, and the
        // range check below rejects years outside 2022–2099.
        if (!int.TryParse(parts[1].Substring(1), out year2)) { st.State = "Invalid"; return st; }
        int year = 2000 + year2;
        if (year < 2022 || year > 2099) { st.State = "Invalid"; return st; }
        string tier = parts[1].Substring(0, 1) == "S" ? "Starter" : parts[1].Substring(0, 1) == "B" ? "Business" : parts[1].Substring(0, 1) == "C" ? "Custom" : "";
        if (tier.Length == 0) { st.State = "Invalid"; return st; }
        string header = parts[1], nonce = parts[2], suppliedTag = parts[3] + parts[4] + parts[5];
        if (nonce.Any(c => Alphabet.IndexOf(c) < 0) || suppliedTag.Any(c => Alphabet.IndexOf(c) < 0)) { st.State = "Invalid"; return st; }
        string expected = Tag(m, header, nonce);
        int diff = 0;
        // Every one of the 11 characters is compared, with no early exit on the first mismatch.
        // Any difference leaves diff nonzero.
        for (int i = 0; i < expected.Length; i++) diff |= suppliedTag[i] ^ expected[i];
        if (diff != 0) { st.State = "Invalid"; return st; }
        st.Tier = tier; st.TaxYear = year; st.State = "Active";
        return st;
    }

    /// <summary>
    /// The seal covers the current MachineId, so a license file copied from another machine fails
    /// here even if its code is valid.
    /// </summary>
    static string Stamp(string owner, string code, string firstUtc, string lastUtc) {
        string body = LicenseVersion + "|" + MachineId + "|" + owner + "|" + code + "|" + firstUtc + "|" + lastUtc;
        using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
            return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "");
    }

    static string UtcStamp(DateTime d) { return d.ToUniversalTime().ToString("o", Inv); }

    /// <summary>
    /// Reads the round-trip "o" text back as UTC. Strings that were not written by UtcStamp fail,
    /// and the file is then treated as invalid.
    /// </summary>
    static bool ParseUtc(string s, out DateTime d) {
        return DateTime.TryParseExact(s, "o", Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d);
    }

    /// <summary>
    /// Writes six lines: version, owner, code, first-use time, last-seen time and seal. The seal is
    /// computed from the exact time strings that are stored.
    /// </summary>
    static void WriteLicense(string owner, string code, DateTime first, DateTime last) {
        Directory.CreateDirectory(LicenseDirectory);
        string f = UtcStamp(first), l = UtcStamp(last);
        string[] lines = new string[] { LicenseVersion, owner, code, f, l, Stamp(owner, code, f, l) };
        string destination = LicenseFile, temporary = destination + ".tmp";
        try {
            File.WriteAllLines(temporary, lines, Encoding.UTF8);
            // Writing to a temporary file first means the license file is either the old copy or
            // the complete new one, never half-written.
            if (File.Exists(destination)) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
        } finally {
            // Runs on success as well as failure. After a successful Replace or Move the temporary
            // file is gone, so this only clears a leftover.
            if (File.Exists(temporary)) { try { File.Delete(temporary); } catch { } }
        }
    }

    internal static string PeriodState(DateTime first, DateTime last, DateTime now) {
        // Allows less than one day of drift. If now is a day or more earlier than the first-use or
        // last-seen time, the clock is treated as turned back. Example: last = Mar 10 12:00, now =
        // Mar 9 12:00 gives ClockError.
        if (now <= first.AddDays(-1) || now <= last.AddDays(-1)) return "ClockError";
        // The license lasts one year from first use. Example: first = Mar 1 2025 UTC is Active
        // until just before Mar 1 2026, then Expired.
        return now < first.AddYears(1) ? "Active" : "Expired";
    }

    /// <summary>
    /// Reads and verifies the license file and returns its status. A valid file may also be
    /// rewritten here with a newer last-seen time. Any unexpected exception yields Invalid.
    /// </summary>
    public static AnnualLicenseStatus CurrentForYear(int year) {
        try {
            if (!File.Exists(LicenseFile)) return new AnnualLicenseStatus();
            string[] lines = File.ReadAllLines(LicenseFile, Encoding.UTF8);
            // At least version, owner and code lines are needed before either format can be
            // checked.
            if (lines.Length < 3) return new AnnualLicenseStatus { State = "Invalid" };
            string owner = Normalize(lines[1]);
            string code = lines[2].Trim().ToUpperInvariant();
            // The code is re-checked against this machine on every read, so a stored code from
            // another machine reports Invalid with its owner.
            AnnualLicenseStatus key = Evaluate(code, MachineId, 0);
            key.Owner = owner;
            if (!key.IsActive) return key;
            DateTime now = DateTime.UtcNow, first, last;
            if (lines[0] == "CA592-LICENSE-V1" && lines.Length == 3) {
                // Migrate V1 without resetting any history: the original file
                // timestamp marks when this machine first used the key.
                first = File.GetLastWriteTimeUtc(LicenseFile);
                // A write time before 2022 or in the future cannot be real first use, so the
                // current time is used instead.
                if (first.Year < 2022 || first > now) first = now;
                last = first;
                WriteLicense(owner, code, first, last);
            } else if (lines[0] == LicenseVersion && lines.Length == 6 && ParseUtc(lines[3], out first) && ParseUtc(lines[4], out last)) {
                // The raw stored strings are hashed, not re-formatted dates. Any change to the
                // time lines breaks the seal even if they still parse.
                string stamp = Stamp(owner, code, lines[3], lines[4]);
                if (!string.Equals(lines[5], stamp, StringComparison.OrdinalIgnoreCase)) return new AnnualLicenseStatus { State = "Invalid", Owner = owner };
            } else return new AnnualLicenseStatus { State = "Invalid", Owner = owner };
            key.ActivatedUtc = first;
            key.ExpiresUtc = first.AddYears(1);
            key.State = PeriodState(first, last, now);
            // The last-seen time only moves forward, and only when more than an hour has passed.
            // After a clock error now is earlier than last, so no write happens. Write failures
            // are ignored so that a read-only file still gives a status.
            if (now > last.AddHours(1)) { try { WriteLicense(owner, code, first, now); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            return key;
        } catch { return new AnnualLicenseStatus { State = "Invalid" }; }
    }
    /// <summary>
    /// Every access re-reads the file and may rewrite it. IsRegistered and RegisteredName each do
    /// their own read.
    /// </summary>
    public static AnnualLicenseStatus Current { get { return CurrentForYear(0); } }
    public static bool IsRegistered { get { return Current.IsActive; } }
    public static string RegisteredName { get { return Current.Owner; } }

    /// <summary>
    /// Returns true only if the code is valid for this machine and the saved file then reads back
    /// as Active.
    /// </summary>
    public static bool Register(string owner, string code, int taxYear) {
        string clean = (code ?? "").Trim().ToUpperInvariant();
        AnnualLicenseStatus key = Evaluate(clean, MachineId, 0);
        if (!key.IsActive) return false;
        if (File.Exists(LicenseFile)) {
            string[] old; try { old = File.ReadAllLines(LicenseFile, Encoding.UTF8); } catch { return false; }
            // Entering the stored code again keeps the existing file, so its first-use date and
            // expiry stay as they are. A different valid code replaces the file and starts a new
            // year.
            if (old.Length >= 3 && string.Equals(old[2].Trim(), clean, StringComparison.OrdinalIgnoreCase)) return Current.IsActive;
        }
        // First-use and last-seen both start at the current UTC time, so PeriodState gives Active
        // for one year from now.
        try { WriteLicense(Normalize(owner), clean, DateTime.UtcNow, DateTime.UtcNow); }
        catch { return false; }
        return Current.IsActive;
    }
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}

/// <summary>
/// Shows the machine ID to send when ordering, takes an owner name and a code, and hands both to
/// License.Register.
/// </summary>
public class RegisterDialog : Form {
    TextBox name, key;
    public RegisterDialog(int taxYear) {
        Text = "CA-592 Registration"; Width = 585; Height = 436; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10f); BackColor = Color.White;
        Controls.Add(new Label { Text = "Register CA-592", Font = new Font("Segoe UI", 17f, FontStyle.Bold), AutoSize = true, Left = 26, Top = 19, ForeColor = Color.FromArgb(28, 51, 78) });
        Controls.Add(new Label { Text = "CA-592 has its own license. Your 1099 IRIS passcode will not unlock it.", Left = 27, Top = 60, Width = 510, Height = 27, ForeColor = Color.FromArgb(90, 98, 110) });
        Controls.Add(new Label { Text = "CA-592 Machine ID (provide this when ordering)", Left = 27, Top = 98, Width = 350, Height = 22 });
        TextBox mid = new TextBox { Left = 27, Top = 121, Width = 345, Text = License.MachineId, ReadOnly = true, Font = new Font("Consolas", 11f) }; Controls.Add(mid);
        Button copy = new Button { Text = "Copy Machine ID", Left = 382, Top = 118, Width = 157, Height = 29 }; copy.Click += (s,e) => Clipboard.SetText(License.MachineId); Controls.Add(copy);
        Controls.Add(new Label { Text = "Registered customer / organization (optional)", Left = 27, Top = 162, Width = 400, Height = 22 });
        name = new TextBox { Left = 27, Top = 185, Width = 512, Text = License.RegisteredName }; Controls.Add(name);
        Controls.Add(new Label { Text = "CA-592 annual registration passcode", Left = 27, Top = 225, Width = 400, Height = 22 });
        // Uppercase entry matches what Evaluate compares against. Evaluate also uppercases the
        // code itself.
        key = new TextBox { Left = 27, Top = 249, Width = 512, CharacterCasing = CharacterCasing.Upper }; Controls.Add(key);
        // The status is read once, when the dialog is built. It is not refreshed while the dialog
        // is open.
        Controls.Add(new Label { Text = License.CurrentForYear(taxYear).Display, Left = 27, Top = 285, Width = 510, Height = 42, ForeColor = Color.FromArgb(26, 72, 119) });
        LinkLabel orderLink = new LinkLabel { Text = "Order or renew CA-592 at order.example", Left = 27, Top = 332, Width = 285, Height = 23 };
        orderLink.Click += (s, e) => { try { Process.Start("https://order.example/"); } catch { MessageBox.Show(this, "Visit https://order.example/ to renew CA-592."); } };
        Controls.Add(orderLink);
        Button cancel = new Button { Text = "Cancel", Left = 320, Top = 347, Width = 101, Height = 34 }; Controls.Add(cancel); cancel.Click += (s,e) => Close();
        Button register = new Button { Text = "Register", Left = 428, Top = 347, Width = 111, Height = 34, BackColor = Color.FromArgb(35,100,169), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; Controls.Add(register);
        // Enter triggers Register and Escape triggers Cancel.
        AcceptButton = register; CancelButton = cancel;
        register.Click += (s,e) => {
            // On success the dialog closes with DialogResult.OK. On failure it stays open so the
            // code can be corrected.
            if (License.Register(name.Text, key.Text, taxYear)) { MessageBox.Show(this, "CA-592 registration accepted.\n" + License.CurrentForYear(taxYear).Display, "CA-592", MessageBoxButtons.OK, MessageBoxIcon.Information); DialogResult = DialogResult.OK; Close(); }
            else MessageBox.Show(this, "This passcode is invalid, belongs to a different machine, or has already been used for a year.\n1099 IRIS passcodes (ER34) are not accepted here.", "Registration not accepted", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
    }
}
/// <summary>
/// Read-only product information plus the current license status text.
/// </summary>
public class AboutDialog : Form {
    public AboutDialog() {
        Text = "About 592Pro Desktop"; Width = 540; Height = 410; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; BackColor = Color.White;
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        Controls.Add(new Label { Text = "592Pro Desktop", Font = new Font("Segoe UI", 23f, FontStyle.Bold), ForeColor = Color.FromArgb(27,54,86), Left=25, Top=22, AutoSize=true });
        Controls.Add(new Label { Text = "Client Intake & Review — version 18.49", Font = new Font("Segoe UI", 10f), ForeColor = Color.FromArgb(68,95,117), Left=27, Top=82, AutoSize=true });
        Controls.Add(new Label { Text = "LANRERIA Software", Font = new Font("Segoe UI", 12f, FontStyle.Bold), Left=27, Top=121, AutoSize=true });
        Controls.Add(new Label { Text = "Native Windows desktop data collection, import, validation and exports.\nNo website, account sign-in or cloud connection is required.\n\nCreates Form 592, 592-B duplex and 592-V PDFs.\nGenerates an FTB SWIFT CSV for MANUAL upload.\nCheck 2026 form artwork with current FTB templates.",
            Font = new Font("Segoe UI", 9f), Left=27, Top=152, Width=470, Height=96 });
        // Reading License.Current here runs the full file check, which can also update the
        // last-seen time.
        Controls.Add(new Label { Text = "License: " + License.Current.Display, Left=27, Top=256, Width=490, Height=48, ForeColor=Color.FromArgb(26,72,119), Font=new Font("Segoe UI",9f,FontStyle.Bold) });
        LinkLabel link = new LinkLabel { Text="Purchase / renew at order.example", Left=27, Top=312, Width=360, Height=22 };
        link.Click += (s,e)=>{ try{System.Diagnostics.Process.Start("https://order.example/");}catch{MessageBox.Show(this,"Visit https://order.example/ to renew CA-592.");} }; Controls.Add(link);
        Button close = new Button { Text="Close", Left=409, Top=327, Width=96, Height=32 }; close.Click += (s,e)=>Close(); Controls.Add(close);
    }
}
}
