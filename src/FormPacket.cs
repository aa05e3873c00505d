/*
 * Builds a filing packet of three PDFs (Form 592, a duplex Form 592-B set and Form 592-V) from one
 * ClientCase's agent dictionary and payee table. Generate first runs ValidateForPrint and stops on
 * any error, then checks the output folder and the four form images. It writes each PDF through a
 * SimplePdf, using the Fill* helpers to place text and check marks at fixed page coordinates. The
 * helpers share one set of lookups (Value, Txt, IncomeCodes, Backup, TinKind), so a single row is
 * read the same way on every form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LormeLix {
	public static class FormPacket {
		/// <summary>
		/// A missing key gives "" and a present value is trimmed, so callers can test Length
		/// without null checks.
		/// </summary>
		static string Value(Dictionary<string, string> agent, string field) => agent.TryGetValue(field, out var value) ? (value ?? "").Trim() : "";
		/// <summary>
		/// A missing column gives "", but unlike the dictionary overload the value is not trimmed
		/// here.
		/// </summary>
		static string Value(System.Data.DataRow row, string field) => row.Table.Columns.Contains(field) ? Convert.ToString(row[field]) ?? "" : "";
		/// <summary>
		/// Case-insensitive yes test: "1", "YES", "Y", "TRUE" and "X" count as true, and anything
		/// else, including null, is false.
		/// </summary>
		static bool Yes(string s) { s = (s ?? "").Trim().ToUpperInvariant(); return s == "1" || s == "YES" || s == "Y" || s == "TRUE" || s == "X"; }
		/// <summary>
		/// Line breaks become spaces so each field prints on one line, then the text is cut to max
		/// characters. For example, ("ab\ncd", 3) gives "ab ".
		/// </summary>
		static string Txt(string text, int max) { text = (text ?? "").Trim().Replace("\r", " ").Replace("\n", " "); return text.Length <= max ? text : text.Substring(0, max); }
		/// <summary>
		/// A business name wins; otherwise first, initial and last are joined, and only the outer
		/// spaces are trimmed.
		/// </summary>
		static string PayeeName(System.Data.DataRow p) { var b = Value(p, "Business Name"); return b.Length > 0 ? b : (Value(p, "First") + " " + Value(p, "Initial") + " " + Value(p, "Last")).Trim(); }
		static string Address(Dictionary<string, string> a) { var l = Value(a, "Agent Address Line 1"); var l2 = Value(a, "Agent Address Line 2"); return (l + " " + l2).Trim(); }
		static string Address(System.Data.DataRow p) => Value(p, "Address");
		/// <summary>
		/// Trimming commas and spaces from both ends drops the separators left by empty parts. For
		/// example, an empty city gives ", CA 90001", which becomes "CA 90001".
		/// </summary>
		static string CityLine(Dictionary<string, string> a) { var c = Value(a, "Agent City") + ", " + Value(a, "Agent State") + " " + Value(a, "Agent ZIP / Postal Code"); return c.Trim(',', ' '); }
		/// <summary>
		/// The ZIP+4 suffix gets its hyphen only when Zip4 is non-empty. For example, 90001 and
		/// 1234 give "90001-1234".
		/// </summary>
		static string CityLine(System.Data.DataRow p) { var z=(Value(p,"Zip5")+(Value(p,"Zip4").Length>0?"-"+Value(p,"Zip4"):"")).Trim(); var c = Value(p, "City") + ", " + Value(p, "State") + " " + z; return c.Trim(',', ' '); }
		/// <summary>
		/// Each cell is parsed through Model.Money before being added, so the total depends on how
		/// that method reads blank or malformed text.
		/// </summary>
		static decimal Sum(IEnumerable<System.Data.DataRow> rows, string col) { decimal t=0; foreach(var r in rows) t += Model.Money(Value(r,col)); return t; }
		/// <summary>
		/// A payee counts as backup withholding if the flag column is a yes value or Income Type is
		/// exactly "Backup Withholding", ignoring case.
		/// </summary>
		static bool Backup(System.Data.DataRow p)=>Yes(Value(p,"If backup withholding"))||Value(p,"Income Type").Trim().Equals("Backup Withholding",StringComparison.OrdinalIgnoreCase);
		/// <summary>
		/// Maps free-form income type text to category letters. Single numeric codes are checked
		/// first, then single-letter tokens A–I, and keywords only when no letter token was found.
		/// </summary>
		static HashSet<char> IncomeCodes(string raw) {
			var set = new HashSet<char>();
			string value = (raw ?? "").Trim().ToUpperInvariant();
			// Each numeric code maps to exactly one letter and returns at once. For example, "5"
			// gives {B}.
			switch (value) {
				case "0": set.Add('A'); return set;
				case "2": set.Add('C'); return set;
				case "4": set.Add('E'); return set;
				case "5": set.Add('B'); return set;
				case "7": set.Add('D'); return set;
			}
			string[] tokens = value.Split(new[] { ',', ';', '|', '/', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			// Only one-character tokens count, so "A, C" gives {A, C} while "AB" adds nothing.
			foreach (var token in tokens) if (token.Length == 1 && token[0] >= 'A' && token[0] <= 'I') set.Add(token[0]);
			if (set.Count == 0) {
				if (value.Contains("INDEPENDENT CONTRACT")) set.Add('A');
				if (value.Contains("TRUST")) set.Add('B');
				if (value.Contains("RENT") || value.Contains("ROYALT")) set.Add('C');
				if (value.Contains("DOMESTIC NONRESIDENT") || value.Contains("DOMESTIC PARTNER")) set.Add('D');
				if (value.Contains("ESTATE")) set.Add('E');
				// When both the tribe text and the elective-withholding text appear, the else
				// means only G is added.
				if (value.Contains("INDIAN TRIBE") || value.Contains("TRIBAL WITHHOLD")) set.Add('G');
				else if (value.Contains("ELECTIVE WITHHOLD")) set.Add('F');
				if (value.Contains("OTHER")) set.Add('H');
			}
			return set;
		}
		/// <summary>
		/// Validation uses this to require at least one mappable category per payee.
		/// </summary>
		internal static bool HasPrintableIncomeType(string raw) => IncomeCodes(raw).Count > 0;
		/// <summary>
		/// Invariant culture keeps '.' as the decimal point, which the callers rely on when they
		/// split the amount into dollars and cents.
		/// </summary>
		static string Amount(decimal n)=>n.ToString("N2",System.Globalization.CultureInfo.InvariantCulture);
		/// <summary>
		/// Each invalid file-name character becomes '_' and the result is capped at 70 characters,
		/// because it is embedded in a folder name.
		/// </summary>
		static string SafeFilename(string s) { foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s.Length <= 70 ? s : s.Substring(0, 70); }

		/// <summary>
		/// Adds print-specific checks to Model.Validate's list. Deleted payee rows are skipped, and
		/// Distinct drops repeated messages so the same error is not shown twice.
		/// </summary>
		public static List<string> ValidateForPrint(ClientCase d) {
			var errors = Model.Validate(d.Agent, d.Payees);
			if (Value(d.Agent, "Tax Year") != "2026") errors.Add("This package contains only the original program's 2026 form artwork. Choose tax year 2026.");
			// Any character above 255 in any agent value adds one message and ends the scan, so
			// the error appears at most once.
			foreach (var a in d.Agent.Values) {
				if ((a ?? "").Any(c => c > 255)) { errors.Add("Withholding agent has non-Latin characters. Use a supported name/address spelling before printing."); break; }
			}
			foreach (System.Data.DataRow payee in d.Payees.Rows) { if (payee.RowState==System.Data.DataRowState.Deleted) continue;
				if (Value(payee, "Address").Trim().Length == 0 || Value(payee, "City").Trim().Length == 0)
					errors.Add("Payee " + PayeeName(payee) + ": mailing address or city missing for the duplex form.");
				if (Value(payee, "TIN").Trim().Length == 0)
					errors.Add("Payee " + PayeeName(payee) + ": TIN missing.");
				if (!HasPrintableIncomeType(Value(payee,"Income Type"))) errors.Add("Payee " + PayeeName(payee) + ": Income Type is missing or cannot map to Form 592-B Part III. Open Payees and enter this payee's correct category (A-H or a named category); do not guess.");
				// Every field of the row is scanned, and the loop stops at the first bad field so
				// each payee reports this error at most once.
				foreach (var f in payee.ItemArray)
					if (Convert.ToString(f).Any(c => c > 255)) { errors.Add("Payee " + PayeeName(payee) + ": contains non-Latin characters unsupported by this PDF font."); break; } }
			return errors.Distinct().ToList();
		}

		/// <summary>
		/// Returns the three output paths in the order Form 592, 592-B duplex, 592-V. Any
		/// validation error throws before any folder or file is created.
		/// </summary>
		public static string[] Generate(ClientCase d, FormPacketOptions options) {
			if (d == null || options == null) throw new ArgumentNullException("Missing client data or packet options.");
			var errors = ValidateForPrint(d);
			// Only the first 15 errors are listed, with "..." added when there are more.
			if (errors.Count > 0) throw new InvalidOperationException("Please correct the following before generating PDFs:\n- " + string.Join("\n- ", errors.Take(15).ToArray()) + (errors.Count > 15 ? "\n..." : ""));
			if (!Directory.Exists(options.Folder)) throw new DirectoryNotFoundException("Select a valid output folder.");
			var art = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Forms");
			var requiredArt = new[] { Path.Combine(art, "592.jpg"), Path.Combine(art, "592_schedule.jpg"), Path.Combine(art, "592B.jpg"), Path.Combine(art, "592V.jpg") };
			foreach (var layout in requiredArt) if (!File.Exists(layout)) throw new FileNotFoundException("Required form layout image not installed: " + layout);
			// Deleted rows are left out here so that counts, sums and pages all match what
			// validation checked.
			var payees = d.Payees.Rows.Cast<System.Data.DataRow>().Where(x=>x.RowState!=System.Data.DataRowState.Deleted).ToList();
			decimal withheld = Sum(payees, "Tax Withheld"), prior = Model.Money(Value(d.Agent, "Form 592 Line 4 Prior Payments")), estPrior = Model.Money(Value(d.Agent, "Form 592 Line 5 Withheld by Another Entity"));
			// The balance never goes below zero. For example, 1000 withheld with 300 prior and 800
			// from another entity gives -100, which becomes 0 and makes the voucher print its
			// no-payment line.
			decimal due = Math.Max(0m, withheld - prior - estPrior);
			// The folder name holds the agent, the tax year and a timestamp. If that folder
			// already exists, "_2", "_3" and so on are appended until the name is free, so an
			// earlier packet is never overwritten.
			var agentName = Model.AgentName(d.Agent); var safe = SafeFilename(agentName); var stamp = "592Pro_" + safe + "_" + Value(d.Agent, "Tax Year") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture); var filingDir = Path.Combine(options.Folder, stamp); int attempt = 2; while (Directory.Exists(filingDir)) filingDir = Path.Combine(options.Folder, stamp + "_" + attempt++.ToString(System.Globalization.CultureInfo.InvariantCulture)); Directory.CreateDirectory(filingDir);
			var outs = new[] { Path.Combine(filingDir, "Form_592.pdf"), Path.Combine(filingDir, "Form_592-B_Duplex.pdf"), Path.Combine(filingDir, "Form_592-V.pdf") };
			// True when License.IsRegistered is false; every Save call receives this same flag.
			bool water = !License.IsRegistered;
			try {
			// Adds one schedule page per four payees, each with the agent header repeated. For
			// example, 9 payees give three schedule pages holding 4, 4 and 1.
			using (var form=new SimplePdf()){ var p=form.Add(requiredArt[0]); Fill592(p,d.Agent,payees); for(int i=0;i<payees.Count;i+=4){var s=form.Add(requiredArt[1]); s.Text(205,110,9,agentName,380); s.Text(582,110,9,Value(d.Agent,"Agent Tax ID Number"),230); for(int j=0;j<4&&i+j<payees.Count;j++) FillSchedulePayee(s,payees[i+j],j);} form.Save(outs[0],water);} 
			// Each payee gets a page with no form image for the mailing side, followed by its
			// 592-B page, so the pages alternate for duplex printing.
			using (var b=new SimplePdf()){ foreach(var payee in payees){ FillMailingBack(b.Add(null),d.Agent,payee,options); Fill592B(b.Add(requiredArt[2]),d.Agent,payee);} b.Save(outs[1],water);} 
			using (var v=new SimplePdf()){ Fill592V(v.Add(requiredArt[3]),d.Agent,payees,due,options.PaymentMethod); v.Save(outs[2],water);} 
			// On any failure, every output PDF that exists is deleted before the exception is
			// rethrown, and errors during deletion are ignored.
			return outs; } catch { foreach(var f in outs){try{if(File.Exists(f))File.Delete(f);}catch{}} throw; }
		}

/// <summary>
/// Draws a mark only when it is checked and the box fits inside 0–912 by 0–1180. Callers pass x =
/// -1 to mean "no box", which this test skips.
/// </summary>
static void Check(SimplePdfPage p, double x, double y, bool isChecked, double width = 12, double height = 12) {
			if (isChecked && x >= 0 && x + width < 912 && y >= 0 && y + height < 1180) p.MarkBox(x, y, width, height);
		}
		static void Fill592(SimplePdfPage p, Dictionary<string, string> a, List<System.Data.DataRow> payees) {
			bool amended = Value(a, "Filing Type (original / amended)").Equals("amended", StringComparison.OrdinalIgnoreCase);
			Check(p, 130, 115, amended, 17, 17); Check(p, 348, 115, Yes(Value(a, "Prior Year Distribution (yes / no)")), 17, 17);
			// Codes are tested by substring in the order 04, 06, 09, 01, and the first match wins.
			// Text matching none of them leaves every box empty.
			string due = Value(a, "Due Date Code (04-15 / 06-15 / 09-15 / 01-15)"); if (due.Contains("04")) Check(p,201,144,true,15,16); else if (due.Contains("06")) Check(p,350,144,true,15,16); else if (due.Contains("09")) Check(p,500,144,true,16,16); else if (due.Contains("01")) Check(p,682,144,true,16,16);
			p.Text(62, 210, 10, Txt(Value(a, "Agent Business Name"), 48), 350); p.Text(64, 242, 10, Txt(Value(a, "Agent First Name"), 25), 220);
			p.Text(280, 242, 10, Txt(Value(a, "Agent Middle Initial"), 2), 22); p.Text(321, 242, 10, Txt(Value(a, "Agent Last Name"), 22), 262);
			p.Text(651, 245, 10, Txt(Value(a, "Agent Telephone"), 18), 195); p.Text(65, 282, 10, Txt(Address(a), 70), 760);
			p.Text(65, 317, 10, Txt(Value(a, "Agent City"), 36), 535); p.Text(650, 317, 10, Txt(Value(a, "Agent State"), 3), 32);
			p.Text(695, 317, 10, Txt(Value(a, "Agent ZIP / Postal Code"), 16), 153);
			p.Text(583, 212, 10, Txt(Value(a, "Agent Tax ID Number"), 22), 265); p.Text(235,350,10,payees.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),120);
			// When the ID type contains none of SSN, ITIN, CORP or SOS, the box at x 648 is
			// marked.
			string id = Value(a, "Agent ID Type").ToUpperInvariant(); Check(p, id.Contains("SSN") || id.Contains("ITIN") ? 574 : id.Contains("CORP") ? 693 : id.Contains("SOS") ? 764 : 648, 181, true);
			string typed = Value(a, "Form 592 Income Types (letters A-H separated by commas)").ToUpperInvariant(); if (typed.Length == 0) typed = string.Join(",", payees.Select(x => Value(x, "Income Type")).ToArray()).ToUpperInvariant(); foreach (char c in IncomeCodes(typed)) if ("ABCDEFGH".Contains(c.ToString())) { double x=0,y=0; switch(c){case 'A':x=63;y=401;break;case 'B':x=63;y=428;break;case 'C':x=63;y=455;break;case 'D':x=306;y=401;break;case 'E':x=306;y=455;break;case 'F':x=594;y=401;break;case 'G':x=594;y=428;break;case 'H':x=594;y=455;break;} Check(p,x,y,true,13,13); }
			// Every payee's withholding falls into exactly one of the two sums, so total equals
			// the sum of all payee Tax Withheld values.
			decimal regular = Sum(payees.Where(x => !Backup(x)), "Tax Withheld"), backup = Sum(payees.Where(Backup), "Tax Withheld"), total = regular + backup;
			decimal priorPayments = Model.Money(Value(a, "Form 592 Line 4 Prior Payments")), withholdingOtherEntities = Model.Money(Value(a, "Form 592 Line 5 Withheld by Another Entity"));
			// The seven amounts are, in order: regular, backup, total, prior payments,
			// other-entity withholding, their sum, and the balance floored at zero. They are
			// matched by index to ys below.
			decimal[] m = { regular, backup, total, priorPayments, withholdingOtherEntities, priorPayments + withholdingOtherEntities, Math.Max(0m, total - priorPayments - withholdingOtherEntities) };
			// Each amount is split at '.' so dollars and cents are right-aligned into separate
			// boxes. For example, "1,234.50" prints as "1,234" and "50".
			int[] ys = {548,584,619,655,691,726,779}; for(int i=0;i<ys.Length;i++){var parts=Amount(m[i]).Split('.');p.TextRight(805,ys[i],10,parts[0],132);p.TextRight(838,ys[i],10,parts[1],25);} 
			p.Text(145, 925, 9, Txt(Model.AgentName(a), 64), 475); p.Text(651, 925, 9, Txt(Value(a, "Agent Telephone"), 19), 180);
			p.Text(145, 988, 9, Txt(Value(a, "Preparer Name"), 64), 475); p.Text(651, 988, 9, Txt(Value(a,"Preparer ID (if applicable)"), 18), 185);
			p.Text(145, 1060, 9, Txt(Value(a, "Preparer Address"), 70), 475); p.Text(651, 1060, 9, Txt(Value(a, "Preparer Telephone"), 19), 185);
		}
		/// <summary>
		/// Slot i (0–3) is placed 191.2 points further down per slot, plus 1 point for slot 2 and 2
		/// for slot 3. For example, i = 2 gives a = 530.4. An entity flag moves the TIN up to the
		/// business-name row, and with no flag the x of -1 leaves the ID box unmarked.
		/// </summary>
		static void FillSchedulePayee(SimplePdfPage p, System.Data.DataRow payee, int i) { double a = 147+191.2*i + (i==3?2:i==2?1:0); p.Text(61,a+28,9,Txt(Value(payee,"Business Name"),55),510); p.Text(62,a+61,9,Txt(Value(payee,"First"),27),200); p.Text(287,a+61,9,Txt(Value(payee,"Initial"),2),22); p.Text(327,a+61,9,Txt(Value(payee,"Last"),28),297); bool e=Value(payee,"FEIN")=="1"||Value(payee,"CA Corp NO")=="1"||Value(payee,"SOS File No")=="1"; p.Text(647,a+(e?28:61),9,Txt(Value(payee,"TIN"),20),201); p.Text(62,a+95,9,Txt(Address(payee),70),750); p.Text(62,a+131,9,Txt(Value(payee,"City"),42),570); p.Text(646,a+131,9,Txt(Value(payee,"State"),3),40); p.Text(693,a+131,9,Txt(Value(payee,"Zip5")+(Value(payee,"Zip4").Length>0?"-"+Value(payee,"Zip4"):""),13),135); p.TextRight(271,a+169,9,Amount(Model.Money(Value(payee,"Total Income"))),205); p.TextRight(785,a+169,9,Amount(Model.Money(Value(payee,"Tax Withheld"))),200); Check(p,311,a+150,Backup(payee),17,17); Check(p,Value(payee,"FEIN")=="1"?573:Value(payee,"CA Corp NO")=="1"?614:Value(payee,"SOS File No")=="1"?693:-1,a,true,10,10);
		}

		/// <summary>
		/// The hyphen count decides the kind: one gives FEIN, two gives SSN, and any other count
		/// uses the fallback. For example, "12-3456789" gives FEIN and "123456789" gives the
		/// fallback.
		/// </summary>
		internal static string TinKind(string tin, string fallback) {
			int hyphens=(tin??"").Count(c=>c=='-');
			if(hyphens==1) return "FEIN"; if(hyphens==2) return "SSN"; return fallback;
		}
		/// <summary>
		/// When the hyphen count decides nothing, the flags are checked in the order CA Corp, SOS,
		/// then FEIN, with SSN as the default.
		/// </summary>
		static string PayeeTinKind(System.Data.DataRow payee)=>TinKind(Value(payee,"TIN"),Value(payee,"CA Corp NO")=="1"?"CORP":Value(payee,"SOS File No")=="1"?"SOS":Value(payee,"FEIN")=="1"?"FEIN":"SSN");
		static string AgentTinKind(Dictionary<string,string> a) { string typed=Value(a,"Agent ID Type").ToUpperInvariant(); string fallback=typed.Contains("CORP")?"CORP":typed.Contains("SOS")?"SOS":typed.Contains("SSN")||typed.Contains("ITIN")?"SSN":"FEIN"; return TinKind(Value(a,"Agent Tax ID Number"),fallback); }
		static void Fill592B(SimplePdfPage p, Dictionary<string,string> a, System.Data.DataRow payee) {
			Check(p,54,115,Value(a,"Filing Type (original / amended)").Equals("amended",StringComparison.OrdinalIgnoreCase),14,13);
			// An SSN prints on the upper row with no box marked. The other kinds print on the
			// lower row, each with its own box.
			p.Text(62,179,9,Txt(Model.AgentName(a),72),600); string agentKind=AgentTinKind(a); p.Text(704,agentKind=="SSN"?177:216,9,Txt(Value(a,"Agent Tax ID Number"),20),170); Check(p,agentKind=="FEIN"?647:agentKind=="CORP"?692:agentKind=="SOS"?768:-1,191,true,9,9);
			p.Text(62,216,9,Txt(Address(a),70),650); p.Text(62,253,9,Txt(Value(a,"Agent City"),38),480); p.Text(492,252,9,Txt(Value(a,"Agent State"),3),33); p.Text(527,252,9,Txt(Value(a,"Agent ZIP / Postal Code"),14),94); p.Text(688,252,9,Txt(Value(a,"Agent Telephone"),19),155);
			p.Text(63,310,9,Txt(PayeeName(payee),70),600); string kind=PayeeTinKind(payee); p.Text(702,kind=="SSN"?308:345,9,Txt(Value(payee,"TIN"),20),172); Check(p,kind=="FEIN"?647:kind=="CORP"?692:kind=="SOS"?768:-1,319,true,9,10);
			p.Text(63,347,9,Txt(Address(payee),75),720); p.Text(63,382,9,Txt(Value(payee,"City"),35),590); p.Text(668,382,9,Txt(Value(payee,"State"),3),31); p.Text(707,382,9,Txt(Value(payee,"Zip5"),10),109);
			string typed = Value(payee, "Income Type").ToUpperInvariant(); foreach (char c in IncomeCodes(typed)) {
				double x = 0, y = 0;
				switch (c) {
					case 'A': x = 69; y = 413; break; case 'B': x = 69; y = 428; break;
					case 'C': x = 69; y = 443; break; case 'D': x = 69; y = 458; break;
					case 'E': x = 348; y = 413; break; case 'F': x = 348; y = 428; break;
					case 'G': x = 348; y = 443; break; case 'H': x = 627; y = 413; break;
					case 'I': x = 626; y = 443; break;
				}
				// The switch covers A–I, so every letter IncomeCodes returns gets a position.
				Check(p, x, y, true, 11, 12);
			}
			// Tax Withheld goes to exactly one of the two rows depending on Backup, and the other
			// row prints 0.00.
			bool backup = Backup(payee); Print592BMoney(p, 555, Model.Money(Value(payee, "Total Income"))); Print592BMoney(p, 590, backup ? 0m : Model.Money(Value(payee, "Tax Withheld"))); Print592BMoney(p, 626, backup ? Model.Money(Value(payee, "Tax Withheld")) : 0m);
		}
		static void Print592BMoney(SimplePdfPage p, double y, decimal money) { var parts = Amount(money).Split('.'); p.TextRight(825, y, 10, parts[0], 152); p.TextRight(858, y, 10, parts[1], 24); }
		/// <summary>
		/// The option positions are multiplied by 72, which turns inches into points. Each address
		/// has three lines spaced 11.52 points apart.
		/// </summary>
		static void FillMailingBack(SimplePdfPage p, Dictionary<string,string> a, System.Data.DataRow payee, FormPacketOptions settings) { double rx=(double)settings.ReturnX*72,ry=(double)settings.ReturnY*72,x=(double)settings.RecipientX*72,y=(double)settings.RecipientY*72; p.TextPointsMail(rx,ry,10.08,Txt(Model.AgentName(a),75));p.TextPointsMail(rx,ry+11.52,10.08,Txt(Address(a),85));p.TextPointsMail(rx,ry+23.04,10.08,Txt(CityLine(a),85));p.TextPointsMail(x,y,10.08,Txt(PayeeName(payee),70));p.TextPointsMail(x,y+11.52,10.08,Txt(Address(payee),80));p.TextPointsMail(x,y+23.04,10.08,Txt(CityLine(payee),80)); }
		static void Fill592V(SimplePdfPage p, Dictionary<string, string> a, List<System.Data.DataRow> payees, decimal due, string submission) { Check(p,54,890,submission.Equals("Electronic",StringComparison.OrdinalIgnoreCase),10,10);Check(p,127,890,!submission.Equals("Electronic",StringComparison.OrdinalIgnoreCase),10,10);p.Text(356,890,9,payees.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),50); string typed=Value(a,"Form 592 Income Types (letters A-H separated by commas)").ToUpperInvariant(); if(typed.Length==0) typed=string.Join(",",payees.Select(x=>Value(x,"Income Type")).ToArray()).ToUpperInvariant(); foreach(char c in IncomeCodes(typed)) if("ABCEFGHI".Contains(c.ToString())||c=='D'){double x=0,y=0;switch(c){case 'D':continue;case 'A':x=599;y=856;break;case 'B':x=416;y=872;break;case 'C':x=553;y=872;break;case 'E':x=753;y=872;break;case 'F':x=416;y=887;break;case 'G':x=553;y=887;break;case 'H':case 'I':x=753;y=887;break;} Check(p,x,y,true,9,9);} p.Text(61,934,9,Txt(Value(a,"Agent Business Name"),68),515);p.Text(580,934,9,Txt(Value(a,"Agent Tax ID Number"),20),265);string id=Value(a,"Agent ID Type").ToUpperInvariant();Check(p,id.Contains("SSN")||id.Contains("ITIN")?578:id.Contains("CORP")?688:id.Contains("SOS")?765:653,909,true,9,9);p.Text(61,969,9,Txt(Value(a,"Agent First Name"),25),208);p.Text(276,969,9,Txt(Value(a,"Agent Middle Initial"),2),26);p.Text(314,969,9,Txt(Value(a,"Agent Last Name"),27),285);p.Text(650,969,9,Txt(Value(a,"Agent Telephone"),20),204);p.Text(61,1009,9,Txt(Address(a),75),779);p.Text(61,1043,9,Txt(Value(a,"Agent City"),44),570);p.Text(651,1043,9,Txt(Value(a,"Agent State"),3),45);p.Text(704,1043,9,Txt(Value(a,"Agent ZIP / Postal Code"),15),155);p.TextRight(840,1083,10,Amount(due),155); if(due==0) p.Text(62,1055,8,"NO PAYMENT DUE — DO NOT MAIL VOUCHER",490); }
	}
}
