/*
 * Edits one client case, a dictionary of withholding-agent values plus a payee DataTable, inside a
 * window whose content pages are rebuilt on every navigation. ShowPage highlights the matching
 * sidebar entry and calls one page builder; each builder disposes the previous content and binds
 * its editors straight to data. Edits call SetChanged, and ConfirmLeave checks that flag on close
 * and before NewClient; a complete Export clears it. The fields grid, payeeCount, csvSummary,
 * csvIssues and agentEditors point at controls of the page built last, so code that uses them
 * checks for null or disposal. The FTB CSV page turns validation messages into CsvIssue rows that
 * name the record, field, source cell and entered value; double-clicking a row opens the editor
 * for that value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LormeLix
{
    public class MainForm : Form
    {
        /// <summary>
        /// Agent dictionary key for the filing period. It holds one of FilingCodes, and SourceField
        /// maps the CSV column Domestic Quarter back to it.
        /// </summary>
        private const string FilingDueKey = "Due Date Code (04-15 / 06-15 / 09-15 / 01-15)";
        /// <summary>
        /// The order matches the four items FilingPeriodPicker adds, so picker index i stores code
        /// i. A stored value outside this array gives IndexOf -1, and the picker then shows no
        /// selection.
        /// </summary>
        private static readonly string[] FilingCodes = new[] { "04-15", "06-15", "09-15", "01-15" };
        /// <summary>
        /// The agent label that AgentPage draws as a box of check boxes instead of a text box.
        /// </summary>
        private static readonly string IncomeField = "Form 592 Income Types (letters A-H separated by commas)";
        /// <summary>
        /// Position i stands for the letter 'A' + i. AddIncomeTypeChoices relies on this both when
        /// it reads the stored letters and when it writes them.
        /// </summary>
        private static readonly string[] IncomeDescriptions = new[]
        {
            "A  Payments to Independent Contractors",
            "B  Trust Distributions",
            "C  Rents or Royalties",
            "D  Domestic Nonresident Partner/Member Distributions",
            "E  Estate Distributions",
            "F  Elective Withholding",
            "G  Elective Withholding by Indian Tribe",
            "H  Other"
        };
        /// <summary>
        /// The case being edited. NewClient and LoadWorkbook replace the whole object, and
        /// SmokeTestCsvIssueValues swaps it for a while. Pages capture it when they are built, so
        /// after replacing it the code calls ShowPage to rebuild.
        /// </summary>
        private ClientCase data = new ClientCase();
        private Panel mainContent;
        private Panel sidebar;
        private Panel topbar;
        private Label licenseLabel;
        private Label fileLabel;
        /// <summary>
        /// Keyed by the page target, not the visible title. The Review &amp; Validate button is
        /// stored under "Validation", the same string ShowPage receives.
        /// </summary>
        private Dictionary<string, Button> nav = new Dictionary<string, Button>();
        private Dictionary<string, Label> navIcons = new Dictionary<string, Label>();
        /// <summary>
        /// The last page shown. Register rebuilds this page so that text which depends on the
        /// license is refreshed.
        /// </summary>
        private string current = "Dashboard";
        /// <summary>
        /// The payee grid of the most recently built Payees page. After another page is shown it
        /// still refers to the disposed grid, which is why DeleteSelected checks IsDisposed.
        /// </summary>
        private DataGridView grid;
        /// <summary>
        /// Maps each agent label to its editor on the current agent page. AgentPage clears it
        /// before rebuilding, and GoToCsvIssue looks fields up here to focus them.
        /// </summary>
        private readonly Dictionary<string, Control> agentEditors = new Dictionary<string, Control>();
        /// <summary>
        /// Set by SetChanged and by LoadWorkbook. Cleared only by NewClient and by a successful
        /// complete export.
        /// </summary>
        private bool changed;
        private readonly Color navy = Color.FromArgb(11, 45, 103);
        private readonly Color blue = Color.FromArgb(19, 104, 210);
        private readonly Color deepBlue = Color.FromArgb(18, 68, 138);
        private readonly Color soft = Color.FromArgb(243, 249, 255);
        private readonly Color muted = Color.FromArgb(86, 107, 135);
        private readonly Color border = Color.FromArgb(207, 222, 240);
        private readonly Color green = Color.FromArgb(30, 150, 104);
        /// <summary>
        /// Like grid, these three refer to controls of the last page that created them and may be
        /// disposed. UpdatePayeeCount and RefreshFtbCsvValidation guard against that.
        /// </summary>
        private Label payeeCount;
        private Label csvSummary;
        private DataGridView csvIssues;
        /// <summary>
        /// BuildShell must run before the first ShowPage, because page builders fill mainContent
        /// and highlight the nav buttons that BuildShell creates.
        /// </summary>
        public MainForm()
        {
            Text = "592Pro v18.49 — California Withholding Software";
            Font = new Font("Segoe UI", 9.5F);
            MinimumSize = new Size(1080, 700);
            Size = new Size(1430, 880);
            StartPosition = FormStartPosition.CenterScreen;
            // If icon extraction throws, the form keeps its default icon. BuildShell then uses
            // that Icon as the logo fallback.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = soft;
            BuildShell();
            ShowPage("Dashboard");
            // Answering No to the unsaved-changes prompt cancels the close.
            FormClosing += (s, e) => { if (!ConfirmLeave()) e.Cancel = true; };
        }
        // Flat shared primitives. No gradients or shadows.
        private Button Btn(string title, EventHandler action, bool primary)
        {
            // Width grows with the title but never drops below 98. For example, "Validate" (8
            // chars) gives 89, which is raised to 98; "Save Complete Workbook" (22 chars) gives
            // 201.
            Button b = new Button
            {
                Text = title, AutoSize = false, Width = Math.Max(98, title.Length * 8 + 25),
                Height = 34, FlatStyle = FlatStyle.Flat,
                BackColor = primary ? blue : Color.White,
                ForeColor = primary ? Color.White : navy,
                Margin = new Padding(0, 0, 9, 0),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = primary ? blue : border;
            b.FlatAppearance.BorderSize = 1;
            b.Click += action;
            return b;
        }
        private Label Txt(string value, int size, bool bold, Color color)
        {
            return new Label
            {
                Text = value, AutoSize = true,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = color, Margin = new Padding(0, 0, 0, 4)
            };
        }
        private FlowLayoutPanel Horizontal()
        {
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, AutoScroll = false, Height = 42,
                BackColor = Color.Transparent, Padding = new Padding(0, 1, 0, 1)
            };
        }
        /// <summary>
        /// Shared Paint handler for cards and the hero banner. It subtracts one from the width and
        /// height so the right and bottom edges fall inside the client area and are not clipped.
        /// </summary>
        private static void BorderPaint(object sender, PaintEventArgs e)
        {
            Control c = (Control)sender;
            using (Pen p = new Pen(Color.FromArgb(206, 222, 240)))
                e.Graphics.DrawRectangle(p, 0, 0, c.Width - 1, c.Height - 1);
        }
        /// <summary>
        /// Base card with a light tint, 5px margin and 15px padding. Callers set Dock, and several
        /// of them override BackColor afterwards.
        /// </summary>
        private Panel WhiteCard()
        {
            Panel p = new Panel
            {
                BackColor = Color.FromArgb(235, 246, 255),
                Margin = new Padding(5), Padding = new Padding(15)
            };
            p.Paint += BorderPaint;
            return p;
        }
        /// <summary>
        /// Builds the standard page frame: a 73px heading row with the title and description, and a
        /// fill row. It returns the auto-scrolling panel in the fill row; builders add their
        /// content there, and the order of docked children decides how they stack.
        /// </summary>
        private Panel Page(string header, string description)
        {
            // The previous page is disposed, not only removed, so its window handles are released.
            while (mainContent.Controls.Count > 0) mainContent.Controls[0].Dispose();
            TableLayoutPanel frame = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = soft,
                RowCount = 2, ColumnCount = 1, Padding = new Padding(17, 12, 17, 12),
                Margin = Padding.Empty
            };
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 73F));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            mainContent.Controls.Add(frame);

            Panel heading = new Panel { Dock = DockStyle.Fill, BackColor = soft };
            heading.Controls.Add(new Label
            {
                Text = header, Left = 6, Top = 0, Height = 36,
                Font = new Font("Segoe UI", 19F, FontStyle.Bold), ForeColor = navy,
                AutoSize = true
            });
            Label descriptionLabel = new Label
            {
                Text = description, Left = 6, Top = 42, AutoSize = false,
                Width = 850, Height = 25, Font = new Font("Segoe UI", 9F), ForeColor = muted
            };
            heading.Controls.Add(descriptionLabel);
            // The description label tracks the heading width minus 12, with a floor of 200, so
            // long descriptions wrap within the visible area.
            heading.Resize += (s, e) => descriptionLabel.Width = Math.Max(200, heading.ClientSize.Width - 12);
            frame.Controls.Add(heading, 0, 0);

            Panel v = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = soft };
            frame.Controls.Add(v, 0, 1);
            return v;
        }
        /// <summary>
        /// A card docked to the top with a fixed height and 18px padding in place of WhiteCard's
        /// 15.
        /// </summary>
        private Panel Card(int height)
        {
            Panel p = WhiteCard();
            p.Dock = DockStyle.Top; p.Height = height; p.Padding = new Padding(18);
            return p;
        }
        /// <summary>
        /// y is passed by reference so successive headers and nav buttons stack down the sidebar.
        /// Each header advances it by 23px.
        /// </summary>
        private void AddSidebarHeader(string text, ref int y)
        {
            Label l = new Label
            {
                Left = 19, Top = y, Width = 155, Height = 18, Text = text,
                ForeColor = muted, Font = new Font("Segoe UI", 8F, FontStyle.Bold)
            };
            sidebar.Controls.Add(l);
            y += 23;
        }
        /// <summary>
        /// Adds one sidebar entry. The 44px left padding leaves room for the icon label laid over
        /// the button at x=20. The label is brought to front and gets its own Click handler, so
        /// clicking the glyph also navigates. Each entry advances y by 42 (39px button plus a 3px
        /// gap).
        /// </summary>
        private void AddNav(string icon, string title, string target, ref int y)
        {
            Button b = new Button
            {
                Text = title, FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent, ForeColor = navy,
                TextAlign = ContentAlignment.MiddleLeft,
                Left = 8, Top = y, Width = 182, Height = 39,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular), Cursor = Cursors.Hand,
                Padding = new Padding(44, 0, 0, 0)
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(228, 240, 255);
            sidebar.Controls.Add(b);
            Label iconLabel = new Label
            {
                Text = icon, Left = 20, Top = y + 10, Width = 22, Height = 22,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Symbol", 11F, FontStyle.Bold),
                ForeColor = deepBlue, BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            sidebar.Controls.Add(iconLabel);
            iconLabel.BringToFront();
            b.Click += (s, e) => ShowPage(target);
            iconLabel.Click += (s, e) => ShowPage(target);
            // A later AddNav with the same target replaces these entries.
            nav[target] = b;
            navIcons[target] = iconLabel;
            y += 42;
        }
        /// <summary>
        /// Top-bar command button. The 13px top margin places it inside the 70px-high flow panel
        /// that holds the commands.
        /// </summary>
        private Button Command(string text, int width, EventHandler action, bool highlighted)
        {
            Button b = new Button
            {
                Text = text, Width = width, Height = 36,
                Margin = new Padding(2, 13, 3, 0),
                Font = new Font("Segoe UI", 8.6F, FontStyle.Bold),
                ForeColor = highlighted ? Color.White : navy,
                BackColor = highlighted ? blue : Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = highlighted ? blue : border;
            b.Click += action;
            return b;
        }
        /// <summary>
        /// Builds the fixed parts of the window: a 74px top bar, a fill row split into a 201px
        /// sidebar and mainContent, and a 27px status row holding fileLabel. It also creates
        /// licenseLabel, so it must finish before UpdateLicense or any page builder runs.
        /// </summary>
        private void BuildShell()
        {
            TableLayoutPanel shell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1,
                Margin = Padding.Empty, Padding = Padding.Empty
            };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));
            Controls.Add(shell);

            topbar = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            topbar.Paint += (s, e) =>
            {
                // Draws only a bottom border line along the top bar.
                using (Pen p = new Pen(border)) e.Graphics.DrawLine(p, 0, topbar.ClientSize.Height - 1, topbar.Width, topbar.ClientSize.Height - 1);
            };
            shell.Controls.Add(topbar, 0, 0);

            Panel brand = new Panel { Left = 12, Top = 10, Width = 188, Height = 57 };
            brand.Controls.Add(new Label
            {
                Text = "592Pro", ForeColor = navy, Left = 44, Top = 1, AutoSize = true,
                Font = new Font("Segoe UI", 17F, FontStyle.Bold)
            });
            brand.Controls.Add(new Label
            {
                Text = "California Withholding", ForeColor = muted, Left = 45, Top = 34,
                AutoSize = true, Font = new Font("Segoe UI", 7.5F)
            });
            // Official/custom icon provided as PNG with transparency.
            string cleanIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "592Pro_Icon.png");
            PictureBox logo = new PictureBox
            {
                Left = 0, Top = 3, Width = 42, Height = 42,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            // The image is copied into a new Bitmap inside the using block. GDI+ keeps a file
            // opened by Image.FromFile locked, and the copy lets the file be released at once.
            if (File.Exists(cleanIconPath))
            {
                using (Image iconImage = Image.FromFile(cleanIconPath))
                    logo.Image = new Bitmap(iconImage);
            }
            else if (Icon != null)
            {
                logo.Image = Icon.ToBitmap();
            }
            brand.Controls.Add(logo);
            topbar.Controls.Add(brand);

            FlowLayoutPanel commands = Horizontal();
            commands.Left = 209; commands.Top = 0; commands.Height = 70; commands.Width = 900;
            commands.Controls.Add(Command("+ New", 78, (s, e) => NewClient(), false));
            commands.Controls.Add(Command("Import Excel", 119, (s, e) => Import(), false));
            commands.Controls.Add(Command("Save Client", 109, (s, e) => Export(false), false));
            commands.Controls.Add(Command("Validate", 93, (s, e) => ShowPage("Validation"), false));
            commands.Controls.Add(Command("Generate 3 PDFs", 130, (s, e) => GenerateForms(), true));
            topbar.Controls.Add(commands);

            Panel links = new Panel { Width = 210, Height = 72, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            licenseLabel = new Label
            {
                ForeColor = muted, TextAlign = ContentAlignment.MiddleRight,
                Left = 0, Top = 44, Width = 194, Height = 18,
                Font = new Font("Segoe UI", 8.1F, FontStyle.Bold)
            };
            links.Controls.Add(licenseLabel);
            LinkLabel license = new LinkLabel
            {
                Text = "Register Software", Left = 4, Top = 13, AutoSize = true,
                Font = new Font("Segoe UI", 8.7F, FontStyle.Bold), LinkColor = blue
            };
            license.Click += (s, e) => Register();
            links.Controls.Add(license);
            LinkLabel aboutLink = new LinkLabel
            {
                Text = "About", Left = 145, Top = 13, AutoSize = true,
                Font = new Font("Segoe UI", 8.7F, FontStyle.Bold), LinkColor = blue
            };
            aboutLink.Click += (s, e) => About();
            links.Controls.Add(aboutLink);
            topbar.Controls.Add(links);
            // Keeps the links panel right-aligned but never left of x=800, and stretches the
            // command strip into the gap with a minimum of 625. For example, at a top-bar width of
            // 1414, links.Left = 1414 - 210 - 6 = 1198 and commands.Width = 1198 - 209 - 8 = 981.
            Action arrange = () =>
            {
                links.Left = Math.Max(800, topbar.Width - links.Width - 6);
                commands.Width = Math.Max(625, links.Left - commands.Left - 8);
            };
            topbar.Resize += (s, e) => arrange();
            // Runs once now, so the positions are correct before the first Resize event.
            arrange();

            TableLayoutPanel work = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                Margin = Padding.Empty, Padding = Padding.Empty
            };
            work.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 201F));
            work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            work.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            shell.Controls.Add(work, 0, 1);

            sidebar = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(249, 252, 255),
                AutoScroll = true
            };
            sidebar.Paint += (s, e) =>
            {
                using (Pen p = new Pen(border)) e.Graphics.DrawLine(p, sidebar.Width - 1, 0, sidebar.Width - 1, sidebar.Height);
            };
            work.Controls.Add(sidebar, 0, 0);
            // The sidebar stacks downward from y=18: 23px per header, 42px per entry and an 11px
            // gap between groups. The version label goes 22px below the last entry.
            int y = 18;
            AddSidebarHeader("HOME", ref y);
            AddNav("⌂", "Dashboard", "Dashboard", ref y);
            y += 11;
            // One Excel workbook holds both tabs: Withholding Agent and Payees.
            // Do not expose separate agent-import or payee-import workflows in
            // the user interface; they create avoidable ambiguity about whether
            // both tabs must be present.
            AddSidebarHeader("CLIENT DATA", ref y);
            AddNav("⇅", "Import & Export", "Import & Export", ref y);
            AddNav("▣", "Withholding Agent", "Withholding Agent", ref y);
            AddNav("☷", "Payees", "Payees", ref y);
            AddNav("✓", "Review & Validate", "Validation", ref y);
            y += 11;
            AddSidebarHeader("WORKFLOW", ref y);
            AddNav("▤", "Print 592 Forms", "Print Forms", ref y);
            AddNav("⇧", "Create FTB SWIFT CSV", "FTB CSV", ref y);
            Label version = new Label
            {
                Text = "592Pro Desktop  •  v18.49", Left = 19, Top = y + 22,
                ForeColor = muted, Width = 180, Height = 21,
                Font = new Font("Segoe UI", 8F)
            };
            sidebar.Controls.Add(version);

            mainContent = new Panel { Dock = DockStyle.Fill, BackColor = soft };
            work.Controls.Add(mainContent, 1, 0);
            fileLabel = new Label
            {
                Text = "New client — unsaved", Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0),
                Font = new Font("Segoe UI", 8.3F), ForeColor = muted, BackColor = Color.White
            };
            shell.Controls.Add(fileLabel, 0, 2);
            // licenseLabel was created above, so the status can be filled in now.
            UpdateLicense();
        }
        /// <summary>
        /// Parses the agent's Tax Year and falls back to a fixed default year when the text is not
        /// an integer. The result is passed to RegisterDialog.
        /// </summary>
        private int SelectedTaxYear()
        {
            int year;
            return int.TryParse(data.Agent["Tax Year"], out year) ? year : 2026;
        }
        /// <summary>
        /// Shows one of three states. Active shows the expiry converted to local time. Expired
        /// shows a renew prompt. Anything else shows DEMO MODE, drawn in red when blocked. The full
        /// status text goes into Tag. It is called at startup, after Register, and on every Tax
        /// Year keystroke on the agent page.
        /// </summary>
        private void UpdateLicense()
        {
            AnnualLicenseStatus status = License.Current;
            licenseLabel.Text = status.IsActive
                ? "REGISTERED • until " + status.ExpiresUtc.ToLocalTime().ToString("MM/dd/yyyy")
                : (status.State == "Expired" ? "EXPIRED • RENEW" : "DEMO MODE");
            licenseLabel.ForeColor = status.IsActive ? green : status.State == "Expired" || status.IsBlocked ? Color.FromArgb(184, 61, 47) : muted;
            licenseLabel.Tag = status.Display;
        }
        /// <summary>
        /// Gate for CreateFtbCsv. It returns false even when the user chooses to register, so after
        /// registering the user must click Create again.
        /// </summary>
        private bool RequireCsvLicense()
        {
            AnnualLicenseStatus status = License.Current;
            if (status.IsActive) return true;
            DialogResult result = MessageBox.Show(this, status.Display + "\n\nFTB SWIFT CSV files are available only with an active annual CA-592 license.\nWould you like to open CA-592 registration?", "CSV export requires registration", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (result == DialogResult.Yes) Register();
            return false;
        }
        /// <summary>
        /// Restyles every nav entry and recreates the font on each call, then builds the requested
        /// page. A name that matches no branch, including "Import &amp; Export", reaches
        /// ImportExportPage.
        /// </summary>
        private void ShowPage(string page)
        {
            current = page;
            foreach (KeyValuePair<string, Button> kv in nav)
            {
                bool selected = kv.Key == page;
                kv.Value.BackColor = selected ? Color.FromArgb(215, 233, 254) : Color.Transparent;
                kv.Value.ForeColor = selected ? blue : navy;
                kv.Value.Font = new Font("Segoe UI", 9F, selected ? FontStyle.Bold : FontStyle.Regular);
                if (navIcons.ContainsKey(kv.Key)) navIcons[kv.Key].BackColor = selected ? Color.FromArgb(215, 233, 254) : Color.FromArgb(249, 252, 255);
            }
            if (page == "Dashboard") Dashboard();
            else if (page == "Withholding Agent") AgentPage();
            else if (page == "Payees") PayeesPage();
            else if (page == "Validation") ValidationPage();
            else if (page == "Print Forms") PrintFormsPage();
            else if (page == "FTB CSV") FtbCsvPage();
            else ImportExportPage();
        }
        /// <summary>
        /// Dashboard shortcut tile with a glyph block, title, subtitle and button. Clicking the
        /// glyph or the title runs the same handler as the button. On resize the button stays 43px
        /// above the bottom edge but never higher than y=137.
        /// </summary>
        private Panel ActionTile(string glyph, string title, string subtitle, string buttonText, Color glyphColor, EventHandler clicked)
        {
            Panel card = WhiteCard();
            card.Dock = DockStyle.Fill; card.Margin = new Padding(5);
            card.BackColor = Color.FromArgb(233, 245, 255);
            // Plain symbols/text avoid a Marlett font dependency. A solid mark
            // remains visible even where an installed Windows font lacks a glyph.
            Label round = new Label
            {
                Text = glyph, Left = 12, Top = 13, Width = 42, Height = 38,
                Font = new Font("Segoe UI Symbol", 15F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = glyphColor, TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            card.Controls.Add(round);
            Label heading = new Label
            { Text = title, Left = 12, Top = 61, Width = 200, Height = 25, ForeColor = navy, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), Cursor = Cursors.Hand };
            card.Controls.Add(heading);
            Label desc = new Label { Text = subtitle, Left = 12, Top = 91, Width = 200, Height = 43, ForeColor = muted, Font = new Font("Segoe UI", 8.3F) };
            card.Controls.Add(desc);
            Button action = Btn(buttonText, clicked, false);
            action.Left = 12; action.Height = 30; action.Top = 150;
            action.BackColor = Color.FromArgb(249, 253, 255);
            card.Controls.Add(action);
            card.Resize += (s, e) =>
            {
                heading.Width = Math.Max(65, card.ClientSize.Width - 24);
                desc.Width = Math.Max(65, card.ClientSize.Width - 24);
                action.Width = Math.Max(65, card.ClientSize.Width - 24);
                action.Top = Math.Max(137, card.ClientSize.Height - 43);
            };
            round.Click += clicked; heading.Click += clicked;
            return card;
        }
        /// <summary>
        /// Dashboard banner. It uses the hero image from the assets folder when present, and
        /// otherwise paints a horizontal gradient. The image is copied so the file is not held
        /// open. The license text is read once when the banner is built, so a change shows only
        /// after the dashboard is rebuilt.
        /// </summary>
        private Panel Hero()
        {
            Panel banner = new Panel { Dock = DockStyle.Fill, Margin = new Padding(5), BackColor = Color.FromArgb(234, 246, 255) };
            // Approved five-badge process banner as a transparent PNG.
            string heroPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "592Pro_Hero.png");
            if (File.Exists(heroPath))
            {
                using (Bitmap heroImage = new Bitmap(heroPath))
                    banner.BackgroundImage = new Bitmap(heroImage);
                banner.BackgroundImageLayout = ImageLayout.Stretch;
            }
            else
            {
                banner.Paint += (sender, e) =>
                {
                    using (System.Drawing.Drawing2D.LinearGradientBrush glow = new System.Drawing.Drawing2D.LinearGradientBrush(
                        banner.ClientRectangle, Color.FromArgb(232, 245, 255), Color.FromArgb(159, 208, 247),
                        System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                        e.Graphics.FillRectangle(glow, banner.ClientRectangle);
                };
            }
            banner.Paint += BorderPaint;
            Label title = new Label
            {
                Text = "California Withholding", Left = 28, Top = 20, Width = 650,
                Height = 48, BackColor = Color.Transparent, ForeColor = navy,
                Font = new Font("Segoe UI", 25F, FontStyle.Bold)
            };
            banner.Controls.Add(title);
            Label dashboard = new Label
            {
                Text = "Dashboard", Left = 28, Top = 68, Width = 500, Height = 44,
                BackColor = Color.Transparent, ForeColor = navy,
                Font = new Font("Segoe UI", 24F, FontStyle.Bold)
            };
            banner.Controls.Add(dashboard);
            Label description = new Label
            {
                Text = "Import one Excel workbook, review withholding agent and payees,\nprint DEMO PDFs or create registered FTB SWIFT CSV files.",
                Left = 30, Top = 126, Width = 610, Height = 49, BackColor = Color.Transparent,
                ForeColor = muted, Font = new Font("Segoe UI", 10.2F)
            };
            banner.Controls.Add(description);
            Button getStarted = Btn("Get Started  →", (s, e) => Import(), true);
            getStarted.Left = 30; getStarted.Top = 185; getStarted.Width = 165; getStarted.Height = 34;
            banner.Controls.Add(getStarted);
            AnnualLicenseStatus startStatus = License.Current;
            Label licenseStatus = new Label
            {
                Text = startStatus.Display, Left = 211, Top = 192, Width = 480,
                Height = 27, BackColor = Color.FromArgb(237, 247, 255),
                ForeColor = startStatus.IsBlocked ? Color.FromArgb(181, 61, 48) : navy,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            };
            banner.Controls.Add(licenseStatus);
            banner.Resize += (s, e) =>
            {
                // The title takes 57% of the banner width, clamped to 250..650. For example, a
                // 900px banner gives 513px; a 1400px banner gives 798, which is capped at 650.
                title.Width = Math.Min(650, Math.Max(250, banner.ClientSize.Width * 57 / 100));
                description.Width = Math.Min(610, Math.Max(250, banner.ClientSize.Width * 56 / 100));
            };
            return banner;
        }
        /// <summary>
        /// Summary card with a symbol, title, large value and caption. On resize the three labels
        /// widen to the card width minus 86, with a floor of 65.
        /// </summary>
        private Panel Metric(string title, string value, string subtitle, string symbol, Color symbolColor)
        {
            Panel card = WhiteCard();
            card.Dock = DockStyle.Fill; card.Margin = new Padding(5);
            card.BackColor = Color.FromArgb(231, 243, 255);
            Label icon = new Label
            {
                Text = symbol, Left = 15, Top = 23, Width = 47, Height = 47,
                TextAlign = ContentAlignment.MiddleCenter, ForeColor = symbolColor,
                BackColor = Color.FromArgb(247, 251, 255),
                Font = new Font("Segoe UI Symbol", 18F, FontStyle.Bold)
            };
            card.Controls.Add(icon);
            Label heading = new Label
            { Text = title, Left = 74, Top = 14, Height = 22, Width = 218, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = navy };
            card.Controls.Add(heading);
            Label metric = new Label
            { Text = value, Left = 74, Top = 37, Height = 34, Width = 230, Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = navy, AutoEllipsis = true };
            card.Controls.Add(metric);
            Label comment = new Label
            { Text = subtitle, Left = 74, Top = 74, Height = 21, Width = 230, Font = new Font("Segoe UI", 8.2F), ForeColor = muted };
            card.Controls.Add(comment);
            card.Resize += (s, e) =>
            {
                heading.Width = Math.Max(65, card.Width - 86);
                metric.Width = Math.Max(65, card.Width - 86);
                comment.Width = Math.Max(65, card.Width - 86);
            };
            return card;
        }
        /// <summary>
        /// Builds its own scrolling panel instead of calling Page, so the dashboard has no heading
        /// row, but it disposes the old content the same way. The layout has a fixed height of 773,
        /// the sum of its rows (240 + 116 + 206 + 211), so the outer panel scrolls vertically when
        /// the window is shorter.
        /// </summary>
        private void Dashboard()
        {
            while (mainContent.Controls.Count > 0) mainContent.Controls[0].Dispose();
            Panel scroll = new Panel
            {
                Dock = DockStyle.Fill, AutoScroll = true, BackColor = soft,
                Padding = new Padding(10, 8, 10, 8)
            };
            mainContent.Controls.Add(scroll);
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 773, ColumnCount = 1, RowCount = 4,
                Margin = Padding.Empty, Padding = Padding.Empty, BackColor = soft
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 240F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 116F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 206F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 211F));
            scroll.Controls.Add(layout);
            layout.Controls.Add(Hero(), 0, 0);

            TableLayoutPanel metrics = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty
            };
            for (int i = 0; i < 4; i++) metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            // DataTable.Select() with no filter returns current rows only. Payees marked deleted
            // but not yet committed are therefore left out of this count, as they are in the other
            // counts in this class.
            metrics.Controls.Add(Metric("Total Payees", data.Payees.Select().Length.ToString(), "Payees in current client", "●", blue), 0, 0);
            metrics.Controls.Add(Metric("Total Income", Model.Sum(data.Payees, "Total Income").ToString("C2"), "Total CA source income", "$", green), 1, 0);
            metrics.Controls.Add(Metric("Tax Withheld", Model.Sum(data.Payees, "Tax Withheld").ToString("C2"), "Amount imported", "▦", Color.FromArgb(104, 74, 177)), 2, 0);
            // The full validation runs again each time the dashboard is built, so this count
            // reflects the latest edits.
            int reviewCount = Model.Validate(data.Agent, data.Payees).Count;
            metrics.Controls.Add(Metric("Review Items", reviewCount.ToString(), "Items needing attention", "!", Color.FromArgb(214, 107, 19)), 3, 0);
            layout.Controls.Add(metrics, 0, 1);

            TableLayoutPanel actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, Margin = Padding.Empty
            };
            for (int i = 0; i < 5; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            actions.Controls.Add(ActionTile("X", "Import Excel", "Import agent and payees from one workbook.", "Import Excel", Color.FromArgb(20, 143, 86), (s, e) => Import()), 0, 0);
            actions.Controls.Add(ActionTile("ID", "Withholding Agent", "Manage agent identification and address.", "Manage Agent", blue, (s, e) => ShowPage("Withholding Agent")), 1, 0);
            actions.Controls.Add(ActionTile("▤", "Payees", "Add, edit and review payee records.", "Manage Payees", Color.FromArgb(44, 112, 191), (s, e) => ShowPage("Payees")), 2, 0);
            actions.Controls.Add(ActionTile("✓", "Validate", "Check for missing and invalid data.", "Validate Data", green, (s, e) => ShowPage("Validation")), 3, 0);
            actions.Controls.Add(ActionTile("PDF", "Print All Forms", "592, 592-B duplex, and 592-V in one click.", "Generate 3 PDFs", blue, (s, e) => GenerateForms()), 4, 0);
            layout.Controls.Add(actions, 0, 2);

            TableLayoutPanel bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 51F));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49F));
            Panel recent = WhiteCard();
            recent.Dock = DockStyle.Fill;
            recent.Controls.Add(new Label
            {
                Text = "CURRENT CLIENT & RECENT WORKBOOKS", Left = 17, Top = 13,
                Width = 440, Height = 27, ForeColor = navy, Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            });
            Label currentName = new Label
            {
                Text = "Client: " + Model.AgentName(data.Agent), Left = 17, Top = 43,
                Width = 460, Height = 25, ForeColor = muted,
                Font = new Font("Segoe UI", 9.3F), AutoEllipsis = true
            };
            recent.Controls.Add(currentName);
            // At most the first two recent files are shown, at y=75 and y=104, leaving room above
            // the Open Workbook button at y=163.
            List<string> files = RecentFiles.Get();
            int y = 75;
            if (files.Count == 0)
            {
                recent.Controls.Add(new Label
                {
                    Text = "No recent workbooks yet. Import or save a client to begin.",
                    Left = 17, Top = y, Width = 520, Height = 29, ForeColor = muted
                });
            }
            else
            {
                foreach (string item in files.Take(2))
                {
                    string path = item;
                    LinkLabel link = new LinkLabel
                    {
                        Text = "▣  " + Path.GetFileName(item), Left = 17, Top = y, Width = 420,
                        Height = 22, LinkColor = deepBlue, Font = new Font("Segoe UI", 9F),
                        AutoEllipsis = true
                    };
                    // The load rebuilds the Dashboard and disposes this link, so it runs after the
                    // link's own click, mouse-up included, has finished.
                    link.Click += (s, e) => BeginInvoke((Action)(() => LoadWorkbook(path)));
                    recent.Controls.Add(link);
                    y += 29;
                }
            }
            Button select = Btn("Open Workbook...", (s, e) => Import(), false);
            select.Left = 17; select.Top = 163; select.Width = 180;
            recent.Controls.Add(select);
            recent.Resize += (s, e) =>
            {
                currentName.Width = Math.Max(150, recent.Width - 38);
                // Only the client name and the recent-file links widen with the card. Other labels
                // keep their fixed widths.
                foreach (Control c in recent.Controls) if (c is LinkLabel) c.Width = Math.Max(150, recent.Width - 38);
            };
            bottom.Controls.Add(recent, 0, 0);

            Panel workflow = WhiteCard();
            workflow.Dock = DockStyle.Fill;
            workflow.Controls.Add(new Label
            {
                Text = "HOW 592PRO WORKS", Left = 17, Top = 13,
                Width = 350, Height = 26, ForeColor = navy,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            });
            string[] steps = new[]
            {
                "1    Import client workbook with both tabs",
                "2    Review withholding agent and payees",
                "3    Validate required client information",
                "4    Generate Form 592, 592-B duplex, and 592-V",
                "5    Validate and create FTB SWIFT 1023S CSV"
            };
            int stepY = 42;
            foreach (string step in steps)
            {
                workflow.Controls.Add(new Label
                {
                    Text = step, Left = 18, Top = stepY, Width = 485,
                    Height = 27, ForeColor = muted,
                    Font = new Font("Segoe UI", 9.1F)
                });
                stepY += 29;
            }
            bottom.Controls.Add(workflow, 1, 0);
            layout.Controls.Add(bottom, 0, 3);
            // The layout width follows the scroll panel minus 16, with a 790 minimum. Narrower
            // windows get a horizontal scrollbar instead of squeezed tiles.
            scroll.Resize += (s, e) => layout.Width = Math.Max(790, scroll.ClientSize.Width - 16);
            layout.Width = Math.Max(790, scroll.ClientSize.Width - 16);
        }
        /// <summary>
        /// Builds the filing-period selector. A Tax Year that is unparsable or outside 2000..2100
        /// is replaced with a fixed default, and the fourth item names the following year. Inside
        /// the handler, changed is the Action parameter, which hides the bool field of the same
        /// name. The callback runs only when the stored code actually changes.
        /// </summary>
        private ComboBox FilingPeriodPicker(int x, int y, int width, Action changed)
        {
            int year;
            if (!int.TryParse(data.Agent["Tax Year"], out year) || year < 2000 || year > 2100) year = 2026;
            ComboBox picker = new ComboBox { Left = x, Top = y, Width = width, Height = 31, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F) };
            picker.Items.AddRange(new object[]
            {
                "1st period — April 15, " + year,
                "2nd period — June 15, " + year,
                "3rd period — September 15, " + year,
                "4th period — January 15, " + (year + 1)
            });
            // The initial selection is set before the handler is attached, so opening a page does
            // not mark the client as edited. An unknown or blank stored code leaves the index at
            // -1, and the handler's early return covers that case.
            picker.SelectedIndex = Array.IndexOf(FilingCodes, data.Agent[FilingDueKey]);
            picker.SelectedIndexChanged += (sender, e) =>
            {
                if (picker.SelectedIndex < 0) return;
                string code = FilingCodes[picker.SelectedIndex];
                if (data.Agent[FilingDueKey] != code)
                {
                    data.Agent[FilingDueKey] = code;
                    SetChanged();
                    if (changed != null) changed();
                }
            };
            return picker;
        }
        // Form 592 income types A-H, stored as a comma-separated list of
        // letters; other entries in the stored value are ignored.
        private void AddIncomeTypeChoices(FlowLayoutPanel parent, string field)
        {
            // Fixed 672x224 box that holds two columns of four check boxes under a heading and a
            // note.
            Panel box = new Panel { Width = 672, Height = 224, Margin = new Padding(7, 3, 13, 7), BackColor = Color.FromArgb(235, 246, 255) };
            box.Controls.Add(new Label
            {
                Text = "Form 592 — Types of Income (select all that apply)",
                Left = 10, Top = 8, Width = 635, Height = 24,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = navy
            });
            box.Controls.Add(new Label
            {
                Text = "The program checks these boxes on Forms 592 and 592-V.",
                Left = 10, Top = 32, Width = 610, Height = 22, ForeColor = muted
            });
            // Reads the stored value loosely: it is upper-cased, split on commas, semicolons,
            // spaces and pipes, and only single letters A-H are kept. For example, "a; C,x, HH"
            // gives {A, C}: "x" is outside A-H and "HH" is two characters.
            HashSet<char> existing = new HashSet<char>();
            foreach (string part in (data.Agent[field] ?? "").ToUpperInvariant().Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries))
                if (part.Length == 1 && part[0] >= 'A' && part[0] <= 'H') existing.Add(part[0]);
            List<CheckBox> checkBoxes = new List<CheckBox>();
            for (int i = 0; i < IncomeDescriptions.Length; i++)
            {
                // Box i goes to column i / 4 and row i % 4. For example, i = 5 (F) lands at left
                // 10 + 327 = 337 and top 64 + 36 = 100.
                CheckBox choice = new CheckBox
                {
                    AutoSize = false, Left = 10 + (i / 4) * 327, Top = 64 + (i % 4) * 36,
                    Width = 315, Height = 33, Text = IncomeDescriptions[i],
                    Font = new Font("Segoe UI", 8.5F), ForeColor = navy,
                    Checked = existing.Contains((char)('A' + i)), FlatStyle = FlatStyle.Standard
                };
                checkBoxes.Add(choice); box.Controls.Add(choice);
                choice.CheckedChanged += (s, e) =>
                {
                    // Rebuilds the value from every box in A-H order, joined by ", ", so the click
                    // order does not matter. Checking C and then A stores "A, C". A loosely
                    // formatted stored value is rewritten in this form only when a box is toggled.
                    string combined = string.Join(", ", checkBoxes.Select((c, index) => c.Checked ? ((char)('A' + index)).ToString() : null).Where(code => !string.IsNullOrEmpty(code)).ToArray());
                    if (data.Agent[field] != combined) { data.Agent[field] = combined; SetChanged(); }
                };
            }
            parent.Controls.Add(box);
            agentEditors[field] = box;
        }
        /// <summary>
        /// Adds one editor per label in Model.AgentLabels order. The income-type field gets check
        /// boxes, the due-date field a picker, the two yes/no fields a check box, and every other
        /// label a text box. agentEditors is cleared first so it never points at controls from the
        /// disposed previous page.
        /// </summary>
        private void AgentPage()
        {
            agentEditors.Clear();
            Panel outer = Page("Withholding agent", "Information your client used to send separately by email is now kept with their payees.");
            Panel panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new Padding(18) };
            outer.Controls.Add(panel);
            panel.BringToFront();
            // Fixed 1600px height with wrapping, inside an auto-scrolling white panel, so boxes
            // past the visible area are reached by scrolling the outer panel.
            FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = false, Dock = DockStyle.Top, Height = 1600, Padding = new Padding(8) };
            panel.Controls.Add(layout);
            foreach (string k in Model.AgentLabels)
            {
                if (k == IncomeField) { AddIncomeTypeChoices(layout, k); continue; }
                Panel box = new Panel { Width = 320, Height = 80, Margin = new Padding(7, 3, 13, 1) };
                // Removes the hint suffixes from the two long labels so they fit the 305px
                // caption.
                string shortLabel = k.Replace(" (04-15 / 06-15 / 09-15 / 01-15)", "").Replace(" (letters A-H separated by commas)", "");
                Label label = new Label { Text = shortLabel, Top = 6, Left = 0, Width = 305, Height = 26, ForeColor = navy, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
                box.Controls.Add(label);
                if (k == FilingDueKey)
                {
                    Control picker = FilingPeriodPicker(0, 33, 300, null);
                    box.Controls.Add(picker); agentEditors[k] = picker;
                }
                else if (k == "Filing Type (original / amended)" || k == "Prior Year Distribution (yes / no)")
                {
                    // Amended is checked when the stored value equals "amended" ignoring case.
                    // Prior year is checked for yes, 1, true, y or x. Toggling writes
                    // "amended"/"original" or "yes"/"no", so the stored value is normalised only
                    // when the user changes it.
                    bool isAmended = k == "Filing Type (original / amended)";
                    string key = k;
                    CheckBox choice = new CheckBox
                    {
                        Left = 2, Top = 32, Width = 296, Height = 27,
                        Text = isAmended ? "Amended return" : "Prior year distribution",
                        Checked = isAmended
                            ? string.Equals(data.Agent[k], "amended", StringComparison.OrdinalIgnoreCase)
                            : string.Equals(data.Agent[k], "yes", StringComparison.OrdinalIgnoreCase) || data.Agent[k] == "1" || string.Equals(data.Agent[k], "true", StringComparison.OrdinalIgnoreCase) || string.Equals(data.Agent[k], "y", StringComparison.OrdinalIgnoreCase) || string.Equals(data.Agent[k], "x", StringComparison.OrdinalIgnoreCase),
                        Font = new Font("Segoe UI", 10F)
                    };
                    choice.CheckedChanged += (s, e) => { data.Agent[key] = isAmended ? (choice.Checked ? "amended" : "original") : (choice.Checked ? "yes" : "no"); SetChanged(); };
                    box.Controls.Add(choice); agentEditors[k] = choice;
                }
                else
                {
                    TextBox entry = new TextBox { Top = 33, Left = 0, Width = 300, Text = data.Agent[k], Font = new Font("Segoe UI", 10F), BorderStyle = BorderStyle.FixedSingle };
                    string key = k;
                    // Every keystroke is written to the dictionary and marks the client edited. A
                    // Tax Year edit also re-reads the license status for the top bar.
                    entry.TextChanged += (s, e) => { data.Agent[key] = entry.Text; SetChanged(); if (key == "Tax Year") UpdateLicense(); };
                    box.Controls.Add(entry); agentEditors[k] = entry;
                }
                layout.Controls.Add(box);
            }
        }
        /// <summary>
        /// Three rows: a 54px toolbar, a 38px count line, and the grid. The grid is bound straight
        /// to data.Payees, so cell edits go into the table with no separate save step.
        /// </summary>
        private void PayeesPage()
        {
            Panel outer = Page("Payees", "Review, add, edit or delete payees. All 20 original 592Pro import fields are available.");
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(239, 248, 255), Padding = new Padding(12),
                RowCount = 3, ColumnCount = 1
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            outer.Controls.Add(layout);
            FlowLayoutPanel toolbar = Horizontal(); toolbar.Dock = DockStyle.Fill;
            layout.Controls.Add(toolbar, 0, 0);
            toolbar.Controls.Add(Btn("+ Add Payee", (s, e) =>
            {
                // Commits any cell still being edited before a row is appended, so a typed value
                // is not lost when the current cell moves.
                if (grid != null) grid.EndEdit();
                DataRow row = data.Payees.NewRow();
                data.Payees.Rows.Add(row);
                SetChanged(); UpdatePayeeCount();
                if (grid != null && grid.Rows.Count > 0)
                {
                    // The payee just appended is looked up by its data row, because a sorted grid
                    // shows it at its sorted place. Math.Max keeps the index at 0 when the grid
                    // does not show it.
                    int target = Math.Max(0, GridRowIndex(row));
                    grid.CurrentCell = grid.Rows[target].Cells[0];
                    grid.BeginEdit(true);
                }
            }, true));
            toolbar.Controls.Add(Btn("Delete Selected", (s, e) => DeleteSelected(), false));
            toolbar.Controls.Add(Btn("Import Excel", (s, e) => Import(), false));
            toolbar.Controls.Add(Btn("Validate", (s, e) => ShowPage("Validation"), false));
            payeeCount = new Label
            {
                Text = "", Top = 8, Height = 24, Width = 900, ForeColor = muted,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            layout.Controls.Add(payeeCount, 0, 1);
            // Columns come only from Model.PayeeHeaders because AutoGenerateColumns is off.
            // AllowUserToAddRows adds the trailing placeholder row, which other code skips through
            // IsNewRow checks.
            grid = new DataGridView
            {
                Dock = DockStyle.Fill, AutoGenerateColumns = false, BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle, RowHeadersWidth = 34,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                AllowUserToAddRows = true, AllowUserToDeleteRows = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true, ColumnHeadersHeight = 40,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false,
                EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
                ScrollBars = ScrollBars.Both,
                AllowUserToResizeColumns = true,
                GridColor = Color.FromArgb(207, 226, 242)
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(202, 228, 250);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = navy;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(202, 228, 250);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = navy;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(206, 233, 255);
            grid.DefaultCellStyle.SelectionForeColor = navy;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(239, 248, 255);
            foreach (string header in Model.PayeeHeaders)
            {
                DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn
                {
                    Name = header, HeaderText = header, DataPropertyName = header,
                    SortMode = DataGridViewColumnSortMode.Automatic,
                    Width = header.Length > 12 ? 158 : 126,
                    MinimumWidth = 75,
                    ValueType = typeof(string)
                };
                if (header == "Business Name" || header == "Address") column.Width = 195;
                if (header == "Total Income" || header == "Tax Withheld") column.Width = 145;
                // 592-B requires an income category for every payee. Keep this
                // column beside payee identity and make the requirement visible.
                if (header == "Income Type")
                {
                    column.HeaderText = "Income Type (592-B)";
                    column.ToolTipText = "Required for each payee. Examples: Independent Contractor, Rent or Royalty, Trust, Estate, or A-H. Do not guess a category.";
                    column.Width = 198;
                    column.DefaultCellStyle.BackColor = Color.FromArgb(255, 250, 217);
                }
                grid.Columns.Add(column);
            }
            // Moves Income Type to display position 1 next to the first column without changing
            // the bound order. This lookup requires PayeeHeaders to contain a column named "Income
            // Type".
            grid.Columns["Income Type"].DisplayIndex = 1;
            // DataSource is set after the columns exist, so each column binds through its
            // DataPropertyName.
            grid.DataSource = data.Payees;
            grid.CellValueChanged += (s, e) => { SetChanged(); UpdatePayeeCount(); };
            grid.RowsRemoved += (s, e) => UpdatePayeeCount();
            // Stops the grid's default error dialog for a value it cannot store, and puts the
            // message in the count label. The next UpdatePayeeCount overwrites that message.
            grid.DataError += (s, e) =>
            {
                e.ThrowException = false;
                if (e.Exception != null && payeeCount != null)
                    payeeCount.Text = "Please check the value in the selected payee field: " + e.Exception.Message;
            };
            // Deletion with the Delete key goes through this event; the toolbar button uses
            // DeleteSelected.
            grid.UserDeletedRow += (s, e) => { SetChanged(); UpdatePayeeCount(); };
            layout.Controls.Add(grid, 0, 2);
            UpdatePayeeCount();
        }
        /// <summary>
        /// Counts current rows only, excluding rows marked deleted. It skips the update when the
        /// label belongs to a page that has been disposed.
        /// </summary>
        private void UpdatePayeeCount()
        {
            if (payeeCount != null && !payeeCount.IsDisposed)
                payeeCount.Text = data.Payees.Select().Length + " payee(s)  •  Income Type is required for each 592-B  •  Scroll right for all other fields";
        }
        /// <summary>
        /// Collects the bound rows behind the selection, skipping the placeholder row, and removes
        /// duplicates before asking for confirmation. DataRowView.Delete marks committed rows as
        /// deleted, and they stay in the table until changes are accepted. This is why every count
        /// uses Select().
        /// </summary>
        private void DeleteSelected()
        {
            if (grid == null || grid.IsDisposed) return;
            grid.EndEdit();
            List<DataRowView> rows = grid.SelectedRows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow && r.DataBoundItem is DataRowView)
                .Select(r => (DataRowView)r.DataBoundItem).Distinct().ToList();
            if (rows.Count == 0)
            {
                MessageBox.Show(this, "Select one or more payee rows first.", "No payees selected");
                return;
            }
            if (MessageBox.Show(this, "Delete " + rows.Count + " selected payee(s)?", "Confirm delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            foreach (DataRowView row in rows) row.Delete();
            SetChanged();
            UpdatePayeeCount();
        }
        /// <summary>
        /// Self-check that builds the real Payees page on the current data and confirms each
        /// PayeeHeaders column is bound under its own name. It then adds one payee and deletes it.
        /// The count checks expect exactly one row after the add and none after the delete, so they
        /// hold only when the client starts with no payees.
        /// </summary>
        internal void SmokeTestPayees()
        {
            ShowPage("Payees");
            if (grid == null || grid.Columns.Count != Model.PayeeHeaders.Length) throw new InvalidOperationException("Payee grid must have all 20 bound columns.");
            foreach (string header in Model.PayeeHeaders) if (grid.Columns[header] == null || grid.Columns[header].DataPropertyName != header) throw new InvalidOperationException("Payee field missing: " + header);
            DataRow row = data.Payees.NewRow();
            row["Business Name"] = "TEST ONLY";
            row["Total Income"] = "1200.00";
            data.Payees.Rows.Add(row);
            if (data.Payees.Select().Length != 1) throw new InvalidOperationException("Add payee failed.");
            // The row was added in this session, so Delete drops it entirely instead of leaving a
            // deleted row behind.
            row.Delete();
            if (data.Payees.Select().Length != 0) throw new InvalidOperationException("Delete payee failed.");
        }
        /// <summary>
        /// Shows the count of Model.Validate messages and lists them. An empty list gets a single
        /// reminder line, so the list box is never blank.
        /// </summary>
        private void ValidationPage()
        {
            Panel outer = Page("Review & validation", "Find incomplete client information before exporting to the filing program.");
            List<string> issues = Model.Validate(data.Agent, data.Payees);
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            outer.Controls.Add(layout);

            Panel summary = WhiteCard();
            summary.Dock = DockStyle.Fill;
            summary.Controls.Add(new Label
            {
                Text = issues.Count == 0 ? "No intake-level issues found" : issues.Count + " item(s) require review",
                Font = new Font("Segoe UI", 17F, FontStyle.Bold),
                ForeColor = issues.Count == 0 ? green : Color.FromArgb(171, 96, 24),
                Left = 22, Top = 15, AutoSize = true
            });
            summary.Controls.Add(new Label
            {
                Text = "Intake review only — check current-year FTB instructions and filing requirements.",
                Left = 22, Top = 58, AutoSize = true, ForeColor = muted
            });
            layout.Controls.Add(summary, 0, 0);

            Panel details = WhiteCard();
            details.Dock = DockStyle.Fill;
            details.Controls.Add(new Label
            {
                Text = "Items to review", Left = 22, Top = 16,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = navy, AutoSize = true
            });
            ListBox list = new ListBox
            {
                Left = 20, Top = 56, Width = 840, Height = 400,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                IntegralHeight = false, BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10F), HorizontalScrollbar = true
            };
            list.Items.AddRange(issues.Count == 0 ? new List<string> { "No intake warnings. Confirm the official 592Pro filing requirements before submitting." }.ToArray() : issues.ToArray());
            details.Controls.Add(list);
            // Keeps the list 40px narrower and 72px shorter than the card, with floors of 200 and
            // 100.
            details.Resize += (s, e) => { list.Width = Math.Max(200, details.ClientSize.Width - 40); list.Height = Math.Max(100, details.ClientSize.Height - 72); };
            layout.Controls.Add(details, 0, 1);
        }
        /// <summary>
        /// Static page with two cards. Import and template buttons are on top; the
        /// complete-workbook export, legacy payee export and PDF generation are below. All of them
        /// call the same methods as the top bar.
        /// </summary>
        private void ImportExportPage()
        {
            Panel outer = Page("Import & export", "One workbook for withholding agent and payees, with a clean filing handoff.");
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 228F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            outer.Controls.Add(layout);

            Panel input = WhiteCard();
            input.Dock = DockStyle.Fill;
            input.Controls.Add(new Label { Text = "Import client workbook", Left = 20, Top = 17, ForeColor = navy, Font = new Font("Segoe UI", 15F, FontStyle.Bold), AutoSize = true });
            input.Controls.Add(new Label { Text = "Load the Withholding Agent and Payees tabs together. Supported: .xlsx, .csv, and legacy .xls (Microsoft Excel required for .xls).", Left = 20, Top = 58, Width = 850, Height = 40, ForeColor = muted });
            FlowLayoutPanel buttons = Horizontal(); buttons.Left = 20; buttons.Top = 111; buttons.Width = 825;
            buttons.Controls.Add(Btn("Import Workbook", (s, e) => Import(), true));
            buttons.Controls.Add(Btn("Open Client Template", (s, e) => OpenTemplate(), false));
            buttons.Controls.Add(Btn("New Client", (s, e) => NewClient(), false));
            input.Controls.Add(buttons);
            input.Controls.Add(new Label { Text = "For SSNs and EINs, request encrypted transfer or a secure client portal — not plain email.", Left = 20, Top = 172, Width = 820, Height = 25, ForeColor = Color.FromArgb(135, 89, 43) });
            layout.Controls.Add(input, 0, 0);

            Panel output = WhiteCard();
            output.Dock = DockStyle.Fill;
            output.Controls.Add(new Label { Text = "Export & filing handoff", Left = 20, Top = 17, Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = navy, AutoSize = true });
            output.Controls.Add(new Label { Text = "Save a complete client workbook for repeat use, or export the 20 original payee columns for your existing 592Pro program.", Left = 20, Top = 58, Width = 830, Height = 42, ForeColor = muted });
            FlowLayoutPanel exports = Horizontal(); exports.Left = 20; exports.Top = 109; exports.Width = 900;
            exports.Controls.Add(Btn("Save Complete Workbook", (s, e) => Export(false), true));
            exports.Controls.Add(Btn("Export Legacy Payees", (s, e) => Export(true), false));
            exports.Controls.Add(Btn("Generate All 3 PDFs", (s, e) => GenerateForms(), false));
            output.Controls.Add(exports);
            output.Controls.Add(new Label { Text = "Printable review PDFs are available under Print 592 Forms. Electronic SWIFT filing is performed by manually uploading the validated CSV through FTB SWIFT.", Left = 20, Top = 172, Width = 850, Height = 65, ForeColor = muted });
            layout.Controls.Add(output, 0, 1);
        }
        /// <summary>
        /// Describes the three output files and offers the filing-period picker without a callback.
        /// GenerateForms shows its own dialog with the code, so a change made here is picked up
        /// there.
        /// </summary>
        private void PrintFormsPage()
        {
            Panel outer = Page("Print 592 forms", "One button creates three files for the current client — including duplex 592-B mailing pages.");
            Panel card = WhiteCard();
            card.Dock = DockStyle.Top; card.Height = 415;
            outer.Controls.Add(card);
            card.Controls.Add(new Label { Text = "Generate all three PDFs at once", Left = 24, Top = 19, Width = 740, Height = 38, Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = navy });
            string[] lines = new[]
            {
                "Form 592.pdf — withholding statement plus four payees per schedule page",
                "Form 592-B_Duplex.pdf — mailing addresses on page 1, statement on page 2 for each payee",
                "Form 592-V.pdf — payment voucher, with balance calculated from imported amounts"
            };
            for (int i = 0; i < lines.Length; i++)
                card.Controls.Add(new Label { Text = lines[i], Left = 29, Top = 77 + i * 39, Width = 850, Height = 29, Font = new Font("Segoe UI", 10F), ForeColor = deepBlue });
            card.Controls.Add(new Label { Text = "Filing period / due date", Left = 29, Top = 203, Width = 225, Height = 28, ForeColor = navy, Font = new Font("Segoe UI", 10F, FontStyle.Bold) });
            card.Controls.Add(FilingPeriodPicker(258, 199, 315, null));
            Button generate = Btn("Generate All 3 PDFs", (s, e) => GenerateForms(), true);
            generate.Left = 29; generate.Top = 261; generate.Width = 205; generate.Height = 39;
            card.Controls.Add(generate);
            card.Controls.Add(new Label { Text = "Select the correct filing period before printing the three PDFs.\n592-B: Choose reference-aligned tri-fold or bi-fold in Generate; custom offsets supported.\nDuplex printing: flip on LONG edge, actual size. Test mailing windows.\nReview all PDFs before mailing. This program does not transmit the CSV.", Left = 29, Top = 322, Width = 880, Height = 75, ForeColor = muted });
        }
        // FTB handoff pages. These do not attempt to automate the upload
        // portal; they produce the flat CSV and supply built-in checks.
        internal static string ExcelColumn(int index)
        {
            // Converts a zero-based column index to spreadsheet letters by adding one and counting
            // in bijective base 26. For example, 0 gives A, 13 gives N, and 25 gives Z. For 26,
            // the index becomes 27, which gives 'A' with a remainder of 1, then another 'A',
            // producing AA.
            string result = "";
            index++;
            while (index > 0) { result = (char)('A' + ((index - 1) % 26)) + result; index = (index - 1) / 26; }
            return result;
        }
        /// <summary>
        /// Guesses which CSV column a validation message is about. Headers are tried longest first,
        /// so a header that begins with a shorter header is not claimed by the shorter one. A
        /// header counts when the message starts with it followed by a space or colon.
        /// </summary>
        private static string IssueField(string text)
        {
            foreach (string header in Ftb1023S.Headers.OrderByDescending(x => x.Length))
            {
                if (text.StartsWith(header + " ", StringComparison.OrdinalIgnoreCase) || text.StartsWith(header + ":", StringComparison.OrdinalIgnoreCase) || text.IndexOf(header + " must", StringComparison.OrdinalIgnoreCase) == 0) return header;
            }
            // Keyword fallbacks are tried in order, and the first hit wins. "taxpayer ID type" is
            // tested before the plain "taxpayer ID", and any message containing "name" is claimed
            // before the due-date, amended and foreign-address tests. A message matching nothing
            // is reported as General.
            if (text.IndexOf("income type", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("income code", StringComparison.OrdinalIgnoreCase) >= 0) return "Income Type";
            if (text.IndexOf("taxpayer ID type", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("TIN type", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("multiple taxpayer ID", StringComparison.OrdinalIgnoreCase) >= 0) return "ID Type";
            if (text.IndexOf("taxpayer ID", StringComparison.OrdinalIgnoreCase) >= 0) return "ID Number";
            if (text.IndexOf("business and individual names", StringComparison.OrdinalIgnoreCase) >= 0) return "Other Name Line 1";
            if (text.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0) return "Other Name Line 1";
            if (text.IndexOf("Due Date Code", StringComparison.OrdinalIgnoreCase) >= 0) return "Domestic Quarter";
            if (text.IndexOf("amended", StringComparison.OrdinalIgnoreCase) >= 0) return "Filing Type";
            if (text.IndexOf("foreign address", StringComparison.OrdinalIgnoreCase) >= 0) return "Country";
            if (text.IndexOf("CSV has unsupported", StringComparison.OrdinalIgnoreCase) >= 0) return "All fields";
            return "General";
        }
        /// <summary>
        /// Maps a CSV column to the editor that feeds it: an agent dictionary label when agent is
        /// true, otherwise a payee column. The four ID-type flag columns share one label, "TIN type
        /// flags (N-Q)". Unmapped names pass through unchanged.
        /// </summary>
        private static string SourceField(string csvField, bool agent)
        {
            if (csvField == "ID Number") return agent ? "Agent Tax ID Number" : "TIN";
            if (csvField == "ID Type") return agent ? "Agent ID Type" : "TIN type flags (N-Q)";
            if (csvField == "Other Name Line 1" || csvField == "Other Name Line 2") return agent ? "Agent Business Name" : "Business Name";
            if (csvField == "First Name") return agent ? "Agent First Name" : "First";
            if (csvField == "Last Name") return agent ? "Agent Last Name" : "Last";
            if (csvField == "MI") return agent ? "Agent Middle Initial" : "Initial";
            if (csvField == "Address Line 1") return agent ? "Agent Address Line 1" : "Address";
            if (csvField == "Address Line 2") return agent ? "Agent Address Line 2" : "Address";
            if (csvField == "City") return agent ? "Agent City" : "City";
            if (csvField == "State") return agent ? "Agent State" : "State";
            // The agent has one ZIP field for both CSV parts, while payees have separate Zip5 and
            // Zip4 columns.
            if (csvField == "ZIP 5" || csvField == "ZIP 4") return agent ? "Agent ZIP / Postal Code" : (csvField == "ZIP 5" ? "Zip5" : "Zip4");
            if (csvField == "Country") return agent ? "Agent Country" : "Country";
            if (csvField == "Taxable Year") return "Tax Year";
            if (csvField == "Domestic Quarter") return FilingDueKey;
            if (csvField == "Filing Type") return "Filing Type (original / amended)";
            if (csvField == "Income Subject to Withholding") return "Total Income";
            if (csvField == "Amount Withheld") return "Tax Withheld";
            if (csvField == "Amount Withheld by Another Entity") return "Form 592 Line 5 Withheld by Another Entity";
            if (csvField == "Prior Payments") return "Form 592 Line 4 Prior Payments";
            if (csvField == "Income Type") return "Income Type";
            return csvField;
        }
        // Reads the current in-memory value, not merely the column header.
        // FTB CSV rows and source schemas are deliberately not one-to-one:
        // for example, split agent business names have no separate Excel
        // columns. Never display a blank value if the row itself is available.
        private string CsvEnteredValue(CsvIssue issue, Ftb1023S.ValidationResult validation)
        {
            // Finds the value to show in several steps, each tried only while the value is still
            // blank. First it reads three agent fields and four payee columns directly, or lists
            // the set flags. Next comes the matching cell of the generated CSV record, then the
            // agent dictionary, then the payee column with the issue's field name. Finally, three
            // legacy income codes are annotated.
            string value = "";
            if (issue.PayeeIndex == -1 && issue.Field == "Agent Tax ID Number") value = AgentValue("Agent Tax ID Number");
            else if (issue.PayeeIndex == -1 && issue.Field == FilingDueKey) value = AgentValue(FilingDueKey);
            else if (issue.PayeeIndex == -1 && issue.Field == "Tax Year") value = AgentValue("Tax Year");
            else if (issue.PayeeIndex >= 0)
            {
                // PayeeIndex indexes Model.CurrentRows, which skips payees deleted but not yet
                // committed, matching the counts used elsewhere.
                DataRow[] payeeRows = Model.CurrentRows(data.Payees);
                if (issue.PayeeIndex < payeeRows.Length)
                {
                    DataRow row = payeeRows[issue.PayeeIndex];
                    if (issue.Field == "Income Type" || issue.Field == "TIN" || issue.Field == "Total Income" || issue.Field == "Tax Withheld")
                        value = Convert.ToString(row[issue.Field]);
                    else if (issue.Field == "TIN type flags (N-Q)")
                        value = string.Join(", ", new[] { "SSN or ITIN", "FEIN", "CA Corp NO", "SOS File No" }.Where(f => Convert.ToString(row[f]).Trim() == "1"));
                }
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                // Look at the exact CSV cell for the current generated file.
                int dataRowIndex = issue.PayeeIndex == -1 ? 0 : issue.PayeeIndex + 1;
                int csvFieldIndex = Array.IndexOf(Ftb1023S.Headers, issue.CsvField);
                if (dataRowIndex >= 0 && dataRowIndex < validation.Records.Count && csvFieldIndex >= 0)
                    value = validation.Records[dataRowIndex][csvFieldIndex] ?? "";
            }
            // For agent fields without a direct read, such as the business name split across two
            // CSV columns, this falls back to the full dictionary value when the CSV cell is
            // blank.
            if (string.IsNullOrWhiteSpace(value) && issue.PayeeIndex == -1) value = AgentValue(issue.Field);
            if (string.IsNullOrWhiteSpace(value) && issue.PayeeIndex >= 0)
            {
                DataRow[] payeeRows = Model.CurrentRows(data.Payees);
                if (issue.PayeeIndex < payeeRows.Length && payeeRows[issue.PayeeIndex].Table.Columns.Contains(issue.Field))
                    value = Convert.ToString(payeeRows[issue.PayeeIndex][issue.Field]);
            }
            value = (value ?? "").Trim();
            // These annotations apply only to the Income Type column, so the same digit in another
            // field is shown unchanged.
            if (value == "1" && issue.CsvField == "Income Type") return "1 (old code: Entertainment)";
            if (value == "3" && issue.CsvField == "Income Type") return "3 (unverified old code)";
            if (value == "9" && issue.CsvField == "Income Type") return "9 (unverified old code)";
            return value.Length == 0 ? "(blank)" : value;
        }
        /// <summary>
        /// Returns an empty string for a missing key or a null value, so callers can test with
        /// IsNullOrWhiteSpace alone.
        /// </summary>
        private string AgentValue(string key)
        {
            string result;
            return data.Agent.TryGetValue(key, out result) ? (result ?? "") : "";
        }
        // The payee grid's row for a payee, or -1. Once the grid is sorted it differs from the
        // payee's position in the table.
        private int GridRowIndex(DataRow row) { foreach (DataGridViewRow r in grid.Rows) if (r.DataBoundItem is DataRowView && ((DataRowView)r.DataBoundItem).Row == row) return r.Index; return -1; }
        private string CsvRecordName(CsvIssue issue)
        {
            // PayeeIndex -1 means the agent record, -2 means a file-level message, and 0 or above
            // is a payee position in Model.CurrentRows.
            if (issue.PayeeIndex == -1) return "Agent: " + Model.AgentName(data.Agent);
            if (issue.PayeeIndex < 0) return "File / all records";
            DataRow[] payeeRows = Model.CurrentRows(data.Payees);
            // An index past the current payee rows still gets a 1-based number, without a name.
            if (issue.PayeeIndex >= payeeRows.Length) return "Payee " + (issue.PayeeIndex + 1);
            DataRow row = payeeRows[issue.PayeeIndex];
            string name = Convert.ToString(row["Business Name"]).Trim();
            // Falls back from the business name to first plus last name, then to "(unnamed)".
            if (name.Length == 0) name = (Convert.ToString(row["First"]) + " " + Convert.ToString(row["Last"])).Trim();
            return "Payee " + (issue.PayeeIndex + 1) + ": " + (name.Length == 0 ? "(unnamed)" : name);
        }
        /// <summary>
        /// Turns a raw message into fix-it advice. The first matching phrase wins, so the order
        /// matters. The two legacy-code checks come before the general Income Type text, and
        /// "missing" comes before the due-date check, so a missing due-date code gets the
        /// missing-value advice. Unmatched messages are shown as they are.
        /// </summary>
        private static string ExplainCsvIssue(CsvIssue issue, string detail)
        {
            if (detail.IndexOf("legacy income type 1", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The imported value 1 is an old code for Entertainment. The current FTB CSV does not accept Entertainment as an income type. Review the actual payment and choose the correct permitted category in Payees; do not guess.";
            if (detail.IndexOf("legacy income code", StringComparison.OrdinalIgnoreCase) >= 0)
                return "This imported number is an old income-type code with no verified FTB mapping. Review the payment and replace it with the appropriate full income-type description in Payees.";
            if (detail.IndexOf("Income Type", StringComparison.OrdinalIgnoreCase) >= 0)
                return "This income category is not accepted for this CSV. Open the payee's Income Type and select the applicable current FTB category. Do not change the category solely to bypass the check.";
            if (detail.IndexOf("all identical digits", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The tax ID looks like a placeholder because every digit is the same. Enter the withholding agent's actual taxpayer ID before filing.";
            if (detail.IndexOf("Other Name Line 2", StringComparison.OrdinalIgnoreCase) >= 0 && detail.IndexOf("characters", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Part of the business name contains punctuation the FTB CSV does not allow (for example, parentheses). Review the full business name and remove unsupported punctuation without changing its identity.";
            if (detail.IndexOf("business-name field", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The business name contains unsupported characters. Edit the name so the CSV uses permitted letters, numbers, spaces, ampersands, or hyphens.";
            if (detail.IndexOf("must contain digits only", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Only digits can appear in this FTB field. Check the entered number and remove punctuation or other characters.";
            if (detail.IndexOf("missing", StringComparison.OrdinalIgnoreCase) >= 0)
                return "A required value is blank. Open the record and enter the missing information. " + detail;
            if (detail.IndexOf("Due Date Code", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Choose the correct filing period using the filing period / due date selector.";
            return detail;
        }
        /// <summary>
        /// Parses the message prefix to find the record. "Payee N:" sets PayeeIndex to N - 1 and
        /// the CSV row to N + 2, so "Payee 1:" gives index 0 and row 3. "Agent:" sets -1 and row 2.
        /// Anything else is file-level (-2). The fields are filled in dependency order:
        /// EnteredValue needs PayeeIndex, CsvField and Field to be set first.
        /// </summary>
        private CsvIssue LocateCsvIssue(string severity, string original, Ftb1023S.ValidationResult validation)
        {
            CsvIssue result = new CsvIssue { Severity = severity, Description = original };
            string detail = original;
            Match payee = Regex.Match(original, @"^Payee (\d+):\s*(.*)$");
            if (payee.Success)
            {
                result.PayeeIndex = int.Parse(payee.Groups[1].Value) - 1;
                result.CsvRow = (result.PayeeIndex + 3).ToString();
                detail = payee.Groups[2].Value;
            }
            else if (original.StartsWith("Agent:", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(6) removes the six characters of "Agent:".
                result.PayeeIndex = -1; result.CsvRow = "2"; detail = original.Substring(6).Trim();
            }
            else { result.PayeeIndex = -2; result.CsvRow = "—"; }
            result.Source = CsvRecordName(result);
            result.CsvField = IssueField(detail);
            result.Field = SourceField(result.CsvField, result.PayeeIndex == -1);
            if (result.PayeeIndex >= 0)
            {
                // The Payees sheet row is PayeeIndex + 2, and the column comes from the field's
                // position in PayeeHeaders. For example, payee 4 with a field at header index 2
                // gives Payees!C5. The flags pseudo-field spans N to Q, and a field not in
                // PayeeHeaders names only the row.
                int index = Array.IndexOf(Model.PayeeHeaders, result.Field);
                result.Excel = result.Field == "TIN type flags (N-Q)" ? "Payees!N" + (result.PayeeIndex + 2) + ":Q" + (result.PayeeIndex + 2)
                    : (index >= 0 ? "Payees!" + ExcelColumn(index) + (result.PayeeIndex + 2) : "Payees!row " + (result.PayeeIndex + 2));
            }
            else if (result.PayeeIndex == -1)
            {
                // Agent label k is placed at column B, row k + 2, so the first label maps to B2. A
                // field not among AgentLabels names only the sheet.
                int labelIndex = Array.IndexOf(Model.AgentLabels, result.Field);
                result.Excel = labelIndex >= 0 ? "Withholding Agent!B" + (labelIndex + 2) : "Withholding Agent";
            }
            else result.Excel = "Review file";
            result.EnteredValue = CsvEnteredValue(result, validation);
            result.Explanation = ExplainCsvIssue(result, detail);
            // The stored description is the message with its "Payee N:" or "Agent:" prefix
            // removed.
            result.Description = detail;
            return result;
        }
        /// <summary>
        /// One row of the issues grid. PayeeIndex is -1 for the agent record, -2 for a file-level
        /// message, and 0 or more for a position in Model.CurrentRows.
        /// </summary>
        private sealed class CsvIssue
        {
            public string Severity; public string Source; public string Field; public string CsvField; public string Excel; public string CsvRow; public string EnteredValue; public string Explanation; public string Description; public int PayeeIndex;
        }
        /// <summary>
        /// Builds the CSV page: a picker whose change re-runs the local check, create and check
        /// buttons, a summary line, and the issues grid. A help card is docked above. Docked
        /// controls are laid out in z-order, so BringToFront here sets the card's place relative to
        /// the help card. The final refresh fills the grid once both controls exist.
        /// </summary>
        private void FtbCsvPage()
        {
            Panel outer = Page("Create FTB SWIFT CSV", "Create your CSV first, then check it with your separate FTB validator. This software does not upload the file.");
            Panel card = WhiteCard();
            card.Dock = DockStyle.Top; card.Height = 560;
            outer.Controls.Add(card);
            card.Controls.Add(new Label { Text = "California FTB · CSV export", Left = 24, Top = 15, Width = 900, Height = 36, Font = new Font("Segoe UI", 17F, FontStyle.Bold), ForeColor = navy });
            card.Controls.Add(new Label { Text = "CSV creation requires active annual registration. Local validation is available in DEMO mode.", Left = 25, Top = 56, Width = 950, Height = 34, ForeColor = muted });
            card.Controls.Add(new Label { Text = "Filing period / due date", Left = 25, Top = 104, Width = 210, Height = 27, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = navy });
            card.Controls.Add(FilingPeriodPicker(245, 99, 324, () => RefreshFtbCsvValidation()));
            Button create = Btn("Create CSV File", (s, e) => CreateFtbCsv(), true);
            create.Left = 25; create.Top = 151; create.Width = 200; create.Height = 38;
            card.Controls.Add(create);
            Button check = Btn("Check for Issues", (s, e) => RefreshFtbCsvValidation(), false);
            check.Left = 237; check.Top = 151; check.Width = 175; check.Height = 38;
            card.Controls.Add(check);
            csvSummary = new Label { Left = 25, Top = 207, Width = 950, Height = 30, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = navy };
            card.Controls.Add(csvSummary);
            card.Controls.Add(new Label { Text = "See the entered text and how to fix it · double-click an issue to edit the record", Left = 25, Top = 244, Width = 990, Height = 26, ForeColor = navy, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            csvIssues = new DataGridView
            {
                Left = 25, Top = 277, Width = 900, Height = 247,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackgroundColor = Color.White, ReadOnly = true,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BorderStyle = BorderStyle.FixedSingle, ScrollBars = ScrollBars.Both,
                EnableHeadersVisualStyles = false
            };
            csvIssues.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(202, 228, 250);
            csvIssues.ColumnHeadersDefaultCellStyle.ForeColor = navy;
            csvIssues.DefaultCellStyle.SelectionBackColor = Color.FromArgb(206, 233, 255);
            csvIssues.DefaultCellStyle.SelectionForeColor = navy;
            csvIssues.Columns.Add(new DataGridViewTextBoxColumn { Name = "Severity", HeaderText = "Status", Width = 70 });
            csvIssues.Columns.Add(new DataGridViewTextBoxColumn { Name = "Source", HeaderText = "Agent / payee", Width = 222 });
            csvIssues.Columns.Add(new DataGridViewTextBoxColumn { Name = "Field", HeaderText = "Field to edit", Width = 145 });
            csvIssues.Columns.Add(new DataGridViewTextBoxColumn { Name = "EnteredValue", HeaderText = "Entered value", Width = 210 });
            csvIssues.Columns.Add(new DataGridViewTextBoxColumn { Name = "Issue", HeaderText = "What is wrong / how to fix it", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 335 });
            csvIssues.Columns.Add(new DataGridViewTextBoxColumn { Name = "Excel", HeaderText = "Source cell (optional)", Width = 140 });
            csvIssues.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            csvIssues.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
            csvIssues.RowTemplate.MinimumHeight = 36;
            csvIssues.ShowCellToolTips = true;
            // Ignores the header row (index -1) and any row whose Tag is not an issue.
            csvIssues.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0 && csvIssues.Rows[e.RowIndex].Tag is CsvIssue) GoToCsvIssue((CsvIssue)csvIssues.Rows[e.RowIndex].Tag); };
            card.Controls.Add(csvIssues);
            card.Resize += (s, e) =>
            {
                // The grid and summary track the card width minus 50, with floors of 550 and 400.
                // Only the grid is anchored, so both widths are set here.
                csvIssues.Width = Math.Max(550, card.ClientSize.Width - 50);
                csvSummary.Width = Math.Max(400, card.ClientSize.Width - 50);
            };
            Panel help = WhiteCard();
            help.Dock = DockStyle.Top; help.Height = 134;
            outer.Controls.Add(help);
            card.BringToFront();
            help.Controls.Add(new Label
            {
                Text = "Your filing process", Left = 25, Top = 14, Width = 900, Height = 29,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = navy
            });
            help.Controls.Add(new Label
            {
                Text = "1. Register CA-592 to enable CSV creation. Only registered users can save a SWIFT CSV.\n2. Run the CSV in the FTB SWIFT Validator, correct any errors, and regenerate.\n3. Upload manually only after the validator accepts it. No automatic submission occurs.",
                Left = 25, Top = 48, Width = 970, Height = 78, ForeColor = muted
            });
            // RefreshFtbCsvValidation returns at once while csvSummary or csvIssues is missing, so
            // this call must come after both are created.
            RefreshFtbCsvValidation();
        }
        // Checks that local CSV issues show the entered value and record name
        // for payee and agent fields, using sample data.
        internal void SmokeTestCsvIssueValues()
        {
            // Replaces data with a sample case and restores the saved case in the finally block,
            // even when a check throws. Each First call throws if the validator does not produce
            // the expected message. The method then checks three things: the entered value and
            // payee name for a legacy income code, the entered ID for the identical-digits
            // message, and the full agent business name for the split-name message.
            ClientCase savedData = data;
            try
            {
                data = new ClientCase();
                data.Agent["Tax Year"] = "2026";
                data.Agent["Due Date Code (04-15 / 06-15 / 09-15 / 01-15)"] = "06-15";
                data.Agent["Agent Business Name"] = "Pacific Valley Services LLC (SAMPLE)";
                data.Agent["Agent Tax ID Number"] = "000000000";
                data.Agent["Agent ID Type"] = "FEIN";
                data.Agent["Agent Address Line 1"] = "100 Example Plaza";
                data.Agent["Agent City"] = "Sacramento";
                data.Agent["Agent State"] = "CA";
                data.Agent["Agent ZIP / Postal Code"] = "95814";
                DataRow row = data.Payees.NewRow();
                row["Business Name"] = "Example Payee";
                row["TIN"] = "123456789";
                row["FEIN"] = "1";
                row["Address"] = "20 Test Street";
                row["City"] = "Sacramento";
                row["State"] = "CA";
                row["Zip5"] = "95814";
                row["Total Income"] = "100.00";
                row["Tax Withheld"] = "7.00";
                row["Income Type"] = "1";
                data.Payees.Rows.Add(row);
                Ftb1023S.ValidationResult validation = Ftb1023S.Validate(data);
                string typeError = validation.Errors.First(x => x.IndexOf("legacy income type 1", StringComparison.OrdinalIgnoreCase) >= 0);
                CsvIssue typeCase = LocateCsvIssue("ERROR", typeError, validation);
                if (typeCase.EnteredValue != "1 (old code: Entertainment)" || !typeCase.Source.Contains("Example Payee") || typeCase.Field != "Income Type" || !typeCase.Explanation.Contains("Entertainment"))
                    throw new InvalidOperationException("Income-type error did not show the entered value and payee name.");
                string identicalIdError = validation.Errors.First(x => x.IndexOf("all identical digits", StringComparison.OrdinalIgnoreCase) >= 0);
                CsvIssue idCase = LocateCsvIssue("ERROR", identicalIdError, validation);
                if (idCase.EnteredValue != "000000000" || idCase.Field != "Agent Tax ID Number")
                    throw new InvalidOperationException("Agent ID error did not show the entered ID.");
                string splitBusinessError = validation.Errors.First(x => x.IndexOf("Other Name Line 2", StringComparison.OrdinalIgnoreCase) >= 0 && x.IndexOf("characters", StringComparison.OrdinalIgnoreCase) >= 0);
                CsvIssue splitBusinessCase = LocateCsvIssue("ERROR", splitBusinessError, validation);
                if (!splitBusinessCase.EnteredValue.Contains("(SAMPLE)") || splitBusinessCase.Field != "Agent Business Name")
                    throw new InvalidOperationException("Split agent business-name error did not show the actual field value.");
            }
            finally { data = savedData; }
        }
        /// <summary>
        /// Opens the editor behind an issue. For a payee it rebuilds the Payees page, finds the
        /// grid row from the data row, selects the field's cell, scrolls to it and starts editing.
        /// The flags pseudo-field opens its first flag column. If the row or column is not found,
        /// the Payees page is simply left open.
        /// </summary>
        private void GoToCsvIssue(CsvIssue issue)
        {
            if (issue.PayeeIndex >= 0)
            {
                ShowPage("Payees");
                // ShowPage rebuilds the grid, so its rows are looked up again here. The payee's
                // grid row is found from its data row, because a sorted grid shows the payees in
                // another order; the placeholder new row is never targeted.
                DataRow[] payeeRows = Model.CurrentRows(data.Payees);
                int index = grid != null && issue.PayeeIndex < payeeRows.Length ? GridRowIndex(payeeRows[issue.PayeeIndex]) : -1;
                if (index >= 0)
                {
                    string field = issue.Field;
                    if (field.StartsWith("TIN type flags")) field = "SSN or ITIN";
                    if (grid.Columns.Contains(field))
                    {
                        grid.ClearSelection();
                        grid.CurrentCell = grid.Rows[index].Cells[field];
                        grid.FirstDisplayedScrollingRowIndex = index;
                        grid.Focus(); grid.BeginEdit(true);
                        return;
                    }
                }
            }
            else if (issue.PayeeIndex == -1)
            {
                // Rebuilds the agent page, then walks up from the editor to the nearest
                // auto-scrolling panel and scrolls the editor's box into view. A text box also
                // gets its text selected. File-level issues return to the CSV page.
                ShowPage("Withholding Agent");
                Control editor;
                if (agentEditors.TryGetValue(issue.Field, out editor) && editor != null)
                {
                    Control probe = editor.Parent;
                    while (probe != null && !(probe is Panel && ((Panel)probe).AutoScroll)) probe = probe.Parent;
                    ScrollableControl scroller = probe as ScrollableControl;
                    if (scroller != null) scroller.ScrollControlIntoView(editor.Parent);
                    editor.Focus(); TextBox text = editor as TextBox; if (text != null) text.SelectAll();
                }
            }
            else ShowPage("FTB CSV");
        }
        private void RefreshFtbCsvValidation()
        {
            // Does nothing when the CSV page is not the one built last, because its summary and
            // grid are then missing or disposed.
            if (csvSummary == null || csvSummary.IsDisposed || csvIssues == null || csvIssues.IsDisposed) return;
            Ftb1023S.ValidationResult validation = Ftb1023S.Validate(data);
            // Errors are listed before warnings, and each message goes through LocateCsvIssue with
            // the same validation result, so entered values come from the same generated records.
            List<CsvIssue> all = validation.Errors.Select(x => LocateCsvIssue("ERROR", x, validation)).Concat(validation.Warnings.Select(x => LocateCsvIssue("WARNING", x, validation))).ToList();
            csvSummary.Text = validation.Errors.Count == 0
                ? "LOCAL CHECK: " + data.Payees.Select().Length + " payees · " + validation.Warnings.Count + " warnings. External validation still required."
                : "LOCAL CHECK: " + validation.Errors.Count + " errors, " + validation.Warnings.Count + " warnings. You can still create a CSV for review.";
            csvSummary.ForeColor = validation.Errors.Count == 0 ? green : Color.FromArgb(180, 59, 43);
            csvIssues.Rows.Clear();
            foreach (CsvIssue issue in all)
            {
                // Each row keeps its CsvIssue in Tag for the double-click handler. The source cell
                // tooltip also shows the CSV row number, which has no column of its own.
                int row = csvIssues.Rows.Add(issue.Severity, issue.Source, issue.Field, issue.EnteredValue, issue.Explanation, issue.Excel);
                csvIssues.Rows[row].Tag = issue;
                csvIssues.Rows[row].Cells["EnteredValue"].ToolTipText = issue.EnteredValue;
                csvIssues.Rows[row].Cells["Issue"].ToolTipText = issue.Explanation;
                csvIssues.Rows[row].Cells["Excel"].ToolTipText = "Excel: " + issue.Excel + " | CSV row: " + issue.CsvRow;
                if (issue.Severity == "ERROR") csvIssues.Rows[row].DefaultCellStyle.ForeColor = Color.FromArgb(165, 53, 39);
            }
        }
        /// <summary>
        /// License check first, then the save dialog. CreateReviewFile writes the file and returns
        /// its validation. The page is then refreshed, and an issue report is written next to the
        /// file. Any exception is shown in a message box and nothing else changes.
        /// </summary>
        private void CreateFtbCsv()
        {
            if (!RequireCsvLicense()) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "FTB SWIFT CSV (*.csv)|*.csv";
                dialog.DefaultExt = "csv"; dialog.FileName = Ftb1023S.SuggestFileName(data);
                dialog.Title = "Create CSV to review with your external FTB Validator";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Ftb1023S.ValidationResult validation = Ftb1023S.CreateReviewFile(data, dialog.FileName);
                    RefreshFtbCsvValidation();
                    string issueReport = Ftb1023S.CreateIssueReport(dialog.FileName, validation);
                    string status = validation.Errors.Count == 0 && validation.Warnings.Count == 0
                        ? "No issues found by local checks. FTB validation is still required."
                        : validation.Errors.Count + " local error(s), " + validation.Warnings.Count + " warning(s) logged.\nIssues report: " + issueReport + "\nDouble-click an issue in 592Pro to edit its source field.";
                    MessageBox.Show(this, "CSV file created:\n" + dialog.FileName + "\n\n" + status + "\n\nRun the file through the official FTB SWIFT Validator before uploading.\nThis software has not filed or uploaded anything.", "CSV ready for external validation", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception error)
                {
                    MessageBox.Show(this, error.Message, "Unable to create CSV", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        /// <summary>
        /// Opens the options dialog with the current year and code. A changed due code is written
        /// back and marks the client edited before validation, so the printed forms use it. At most
        /// 12 blocking errors are listed, followed by "..." when more exist, before switching to
        /// the validation page.
        /// </summary>
        private void GenerateForms()
        {
            using (FormsDialog options = new FormsDialog(data.Agent["Tax Year"], data.Agent[FilingDueKey]))
            {
                if (options.ShowDialog(this) != DialogResult.OK) return;
                if (data.Agent[FilingDueKey] != options.SelectedDueCode)
                {
                    data.Agent[FilingDueKey] = options.SelectedDueCode;
                    SetChanged();
                }
                List<string> errors = FormPacket.ValidateForPrint(data);
                if (errors.Count > 0)
                {
                    MessageBox.Show(this, "Please correct these issues before printing:\n\n" + string.Join("\n", errors.Take(12).ToArray()) + (errors.Count > 12 ? "\n..." : ""), "Cannot generate forms", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    ShowPage("Validation"); return;
                }
                Cursor = Cursors.WaitCursor;
                try
                {
                    // The registration state is read before generation so the message describes
                    // the watermark that was applied.
                    bool demo = !License.IsRegistered;
                    string[] output = FormPacket.Generate(data, options.Options);
                    // The 592-B page count is two per current payee. For example, five payees give
                    // ten pages.
                    MessageBox.Show(this, "All three files were generated successfully:" + (demo ? "\nDEMO MODE: All pages have a DEMO watermark. CSV export is locked until registration.\n" : "\nREGISTERED: PDFs have no DEMO watermark.\n") +
                        "\n• Form_592.pdf\n• Form_592-B_Duplex.pdf\n• Form_592-V.pdf\n\n592-B has " + data.Payees.Select().Length * 2 + " pages (address FIRST, form SECOND for each payee).\n\nReview each payee's income category on 592-B, especially if Excel contains older numeric codes.\nReview amounts and address placement. Follow current FTB mailing instructions.\nThe printed 2025 footer is also present in the official 2026 PDFs.",
                        "Three PDFs created", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Opens the folder of the first generated file.
                    Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(output[0]) + "\"");
                }
                catch (Exception error)
                {
                    MessageBox.Show(this, error.Message, "Unable to create PDFs", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { Cursor = Cursors.Default; }
            }
        }
        /// <summary>
        /// Every edit path calls this to set the flag and update the status line.
        /// </summary>
        private void SetChanged() { changed = true; fileLabel.Text = "Client edited — changes not saved"; }
        /// <summary>
        /// Prompts only when there are unsaved changes; otherwise it returns true at once.
        /// </summary>
        private bool ConfirmLeave() { return !changed || MessageBox.Show(this, "There are unsaved changes. Continue without saving?", "Unsaved client", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes; }
        /// <summary>
        /// Starts an empty case after confirmation. The flag is cleared because the new case has
        /// nothing to lose.
        /// </summary>
        private void NewClient()
        {
            if (!ConfirmLeave()) return;
            data = new ClientCase(); changed = false; fileLabel.Text = "New client — unsaved"; ShowPage("Dashboard");
        }
        private void Import()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Import 592Pro client workbook";
                dialog.Filter = "Excel workbook (*.xlsx)|*.xlsx|Excel 97-2003 (Excel required) (*.xls)|*.xls|CSV payees (*.csv)|*.csv|All supported|*.xlsx;*.xls;*.csv";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                LoadWorkbook(dialog.FileName);
            }
        }
        /// <summary>
        /// Imports into a separate case first, so a file that fails to load leaves the current
        /// client untouched. It asks before replacing only when the current client has payees or an
        /// agent business name. Choosing No abandons the import entirely.
        /// </summary>
        private void LoadWorkbook(string path)
        {
            try
            {
                ClientCase incoming = ExcelIO.Import(path);
                if (data.Payees.Select().Length > 0 || data.Agent["Agent Business Name"].Length > 0)
                {
                    if (MessageBox.Show(this, "Replace current client information with the imported workbook?\nChoose No to keep the current data; payees will not be duplicated.", "Replace current client?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                }
                // The file counts as having agent data when any agent label without a default
                // value is non-empty. Labels listed in Model.Defaults are ignored, so defaults
                // alone do not count.
                bool foundAgent = Model.AgentLabels.Any(k => !Model.Defaults.ContainsKey(k) && incoming.Agent[k].Length > 0);
                // A payee-only import may keep the current agent details. If the
                // incoming workbook contains an agent tab, it replaces them.
                if (!foundAgent && data.Agent["Agent Business Name"].Length > 0)
                {
                    // Keeping the agent copies the current dictionary into the incoming case, with
                    // case-insensitive keys.
                    if (MessageBox.Show(this, "No Withholding Agent tab was found. Keep your current agent details?", "Agent information", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        incoming.Agent = new Dictionary<string, string>(data.Agent, StringComparer.OrdinalIgnoreCase);
                }
                data = incoming;
                data.Path = path;
                // An import counts as unsaved, so leaving or closing asks until a complete
                // workbook is saved.
                changed = true;
                fileLabel.Text = "Imported " + Path.GetFileName(path) + " — review before saving";
                RecentFiles.Add(path);
                ShowPage("Dashboard");
                MessageBox.Show(this, "Imported " + data.Payees.Select().Length + " payee(s)" + (foundAgent ? " and withholding agent information." : ". Complete the Withholding Agent page if necessary."), "Import complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "Import could not be completed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// A legacy export needs at least one current payee. A complete export is allowed with
        /// none.
        /// </summary>
        private void Export(bool legacy)
        {
            if (data.Payees.Select().Length == 0 && legacy)
            {
                MessageBox.Show(this, "Add or import payees before exporting.", "No payees", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Excel workbook (*.xlsx)|*.xlsx"; dialog.DefaultExt = "xlsx";
                dialog.FileName = legacy ? "592Pro_Legacy_Payee_Import.xlsx" : "592Pro_Complete_Client_Intake.xlsx";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    ExcelIO.Export(dialog.FileName, data, legacy);
                    // The changed flag is cleared only after a complete export succeeds; a failed
                    // write, or a legacy file without the agent data, leaves it set.
                    if (!legacy) { changed = false; fileLabel.Text = "Saved: " + dialog.FileName; }
                    RecentFiles.Add(dialog.FileName);
                    MessageBox.Show(this, legacy ? "Legacy 20-column payee workbook created.\n\nAgent information is not present in the legacy-only file." :
                        "Complete client workbook saved with agent and payee tabs.\n\nThis file contains unencrypted taxpayer information: store and transmit securely.",
                        "Export complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception error)
                {
                    MessageBox.Show(this, error.Message, "Could not save workbook", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        /// <summary>
        /// Opens the template beside the executable through the shell, using its associated
        /// application. A missing file or a launch error is reported in a message box.
        /// </summary>
        private void OpenTemplate()
        {
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "592Pro_Client_Intake_Template.xlsx");
            if (!File.Exists(template)) { MessageBox.Show(this, "Client template not found alongside the program.", "Missing template"); return; }
            try { Process.Start(new ProcessStartInfo(template) { UseShellExecute = true }); }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Could not open template"); }
        }
        /// <summary>
        /// Shows registration modally, then refreshes the top-bar status and rebuilds the current
        /// page so any license text on it is redrawn.
        /// </summary>
        private void Register()
        {
            using (RegisterDialog dialog = new RegisterDialog(SelectedTaxYear()))
                dialog.ShowDialog(this);
            UpdateLicense();
            ShowPage(current);
        }
        private void About()
        {
            using (AboutDialog dialog = new AboutDialog()) dialog.ShowDialog(this);
        }
    }
}
