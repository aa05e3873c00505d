/*
 * Drives the main window through its pages by clicking labelled buttons. Tests check the dashboard
 * figures, the unsaved-changes prompt, the agent, payee, validation, import-export and CSV pages,
 * and the registration and about dialogs. Helpers find a control by its label text and reach its
 * siblings by position, and Load puts a ClientCase straight into the form's private "data" field
 * by reflection, bypassing import. Each form is opened and disposed inside a using block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LormeLix.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Assumes that each metric label shares a parent whose third child shows the value; a
        /// change in that layout breaks these lookups.
        /// </summary>
        static string Metric(MainForm form, string title) { return Ui.Find<Label>(form, title).Parent.Controls[2].Text; }

        /// <summary>
        /// Takes the editor to be the second child of the label's parent.
        /// </summary>
        static Control Editor(MainForm form, string label) { return Ui.Find<Label>(form, label).Parent.Controls[1]; }

        /// <summary>
        /// Sets the field directly, so no import message is shown. If the field is renamed,
        /// GetField returns null and the SetValue call throws a NullReferenceException.
        /// </summary>
        static void Load(MainForm form, ClientCase client)
        {
            typeof(MainForm).GetField("data", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, client);
        }

        [Fact]
        public void StartShowsTheDashboardOfTheClient()
        {
            using (MainForm form = Ui.Open())
            {
                Assert.NotNull(Ui.Find<Label>(form, "CURRENT CLIENT & RECENT WORKBOOKS"));
                Assert.Equal("0", Metric(form, "Total Payees"));
                Assert.Equal("$0.00", Metric(form, "Total Income"));
                // A new client is expected to show as many review items as Model.Validate finds
                // for the default agent and payee data.
                Assert.Equal(Model.Validate(Model.NewAgent(), Model.NewPayees()).Count.ToString(), Metric(form, "Review Items"));
                foreach (string tile in new[] { "Import Excel", "Manage Agent", "Manage Payees", "Validate Data", "Generate 3 PDFs" }) Assert.NotNull(Ui.Find<Button>(form, tile));
            }
        }

        [Fact]
        public void RecentWorkbookLinkImportsTheClient()
        {
            string path = Sample.TempFile(".xlsx");
            ExcelIO.Export(path, Sample.Client(2), false);
            try
            {
                // The exported sample file is added to the recent list so that a link to it
                // appears on the dashboard.
                RecentFiles.Add(path);
                using (MainForm form = Ui.Open())
                {
                    List<string> seen = Ui.Answering(DialogResult.OK, () => Ui.Click(form, "▣  " + Path.GetFileName(path)));
                    Assert.Equal(new[] { "Import complete" }, seen);
                    Assert.Equal("Pacific Valley Services LLC", Ui.Client(form).Agent["Agent Business Name"]);
                    Assert.Equal("2", Metric(form, "Total Payees"));
                    // These are the totals of the two sample payees; "0" review items means the
                    // sample passes validation.
                    Assert.Equal("$2,001.00", Metric(form, "Total Income"));
                    Assert.Equal("$130.44", Metric(form, "Tax Withheld"));
                    Assert.Equal("0", Metric(form, "Review Items"));
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void NewClientAsksBeforeDroppingUnsavedChanges()
        {
            using (MainForm form = Ui.Open())
            {
                Ui.Click(form, "Withholding Agent");
                Editor(form, "Agent Business Name").Text = "Unsaved Agent";
                // Answering No keeps the edited client, and Yes replaces it with a new one; once
                // nothing has been edited, "+ New" prompts for nothing.
                Assert.Equal(new[] { "Unsaved client" }, Ui.Answering(DialogResult.No, () => Ui.Click(form, "+ New")));
                Assert.Equal("Unsaved Agent", Ui.Client(form).Agent["Agent Business Name"]);
                Assert.Equal(new[] { "Unsaved client" }, Ui.Answering(DialogResult.Yes, () => Ui.Click(form, "+ New")));
                Assert.Equal(Model.NewAgent(), Ui.Client(form).Agent);
                Assert.NotNull(Ui.Find<Label>(form, "New client — unsaved"));
                Assert.Empty(Ui.Answering(DialogResult.No, () => Ui.Click(form, "+ New")));
            }
        }

        [Fact]
        public void AgentPageEditsEveryKindOfField()
        {
            using (MainForm form = Ui.Open())
            {
                Ui.Click(form, "Withholding Agent");
                Dictionary<string, string> agent = Ui.Client(form).Agent;
                Editor(form, "Agent City").Text = "Fresno";
                ((ComboBox)Editor(form, "Due Date Code")).SelectedIndex = 2;
                ((CheckBox)Editor(form, "Filing Type (original / amended)")).Checked = true;
                ((CheckBox)Editor(form, "Prior Year Distribution (yes / no)")).Checked = true;
                // Although C is ticked before A, the stored list is expected as "A, C".
                Ui.Find<CheckBox>(form, "C  Rents or Royalties").Checked = true;
                Ui.Find<CheckBox>(form, "A  Payments to Independent Contractors").Checked = true;
                // The editor labels are shorter than the agent keys they write: "Due Date Code"
                // writes the key that lists the four codes, and index 2 gives "09-15".
                Assert.Equal(new[] { "Fresno", "09-15", "amended", "yes", "A, C" }, new[] { "Agent City", "Due Date Code (04-15 / 06-15 / 09-15 / 01-15)", "Filing Type (original / amended)", "Prior Year Distribution (yes / no)", "Form 592 Income Types (letters A-H separated by commas)" }.Select(k => agent[k]));
                Assert.NotNull(Ui.Find<Label>(form, "Client edited — changes not saved"));
            }
        }

        [Fact]
        public void PayeesPageAddsEditsAndDeletesSelected()
        {
            using (MainForm form = Ui.Open())
            {
                // Loaded without import, the single sample payee is row 0, so the added payee
                // becomes row 1.
                Load(form, Sample.Client(1));
                Ui.Click(form, "Payees");
                DataGridView grid = Ui.All(form).OfType<DataGridView>().Single();
                Assert.Equal(Model.PayeeHeaders, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.DataPropertyName));
                Ui.Click(form, "+ Add Payee");
                Assert.Equal(1, grid.CurrentCell.RowIndex);
                // The edit goes through the grid's active editing control, and EndEdit commits it
                // to the bound DataTable.
                grid.EditingControl.Text = "Edited Payee";
                grid.EndEdit();
                Assert.Equal(new object[] { "Payee Number 1", "Edited Payee" }, Ui.Client(form).Payees.Select().Select(r => r["Business Name"]));
                grid.ClearSelection();
                grid.Rows[0].Selected = true;
                // After a Yes to the confirmation, only the selected first row is deleted.
                Assert.Equal(new[] { "Confirm delete" }, Ui.Answering(DialogResult.Yes, () => Ui.Click(form, "Delete Selected")));
                Assert.Equal("Edited Payee", Ui.Client(form).Payees.Select().Single()["Business Name"]);
                Assert.StartsWith("1 payee(s)", Ui.All(form).OfType<Label>().Single(l => l.Text.Contains("payee(s)")).Text);
            }
        }

        [Fact]
        public void ValidatePageListsTheItemsToReview()
        {
            using (MainForm form = Ui.Open())
            {
                Ui.Click(form, "Validate");
                List<string> issues = Model.Validate(Model.NewAgent(), Model.NewPayees());
                // The list box items must match the Model.Validate output item for item and in the
                // same order.
                Assert.Equal(issues, Ui.All(form).OfType<ListBox>().Single().Items.Cast<string>());
                Assert.NotNull(Ui.Find<Label>(form, issues.Count + " item(s) require review"));
            }
        }

        [Fact]
        public void SidebarReachesTheImportExportPage()
        {
            string path = Sample.TempFile(".xlsx");
            using (MainForm form = Ui.Open())
            {
                Ui.Click(form, "Import & Export");
                Button template = Ui.Find<Button>(form, "Open Client Template");
                // The sidebar button of the current page is shown in bold.
                Assert.True(Ui.Find<Button>(form, "Import & Export").Font.Bold);
                Assert.NotNull(template);
                // A new client has no payees, so the legacy export stops at a message before any
                // Save As dialog.
                Assert.Equal(new[] { "No payees" }, Ui.Answering(DialogResult.OK, () => Ui.Click(form, "Export Legacy Payees")));
                // A page's controls are disposed when another page replaces it.
                Load(form, Sample.Client(1));
                Ui.Click(form, "Withholding Agent");
                Assert.True(template.IsDisposed);
                // The legacy workbook holds no agent data, so an agent edit stays unsaved after it.
                Editor(form, "Agent City").Text = "Fresno";
                Ui.Click(form, "Import & Export");
                try
                {
                    // The Save As dialog is answered with path, and the completion message
                    // follows.
                    Assert.Equal(new[] { "Save As", "Export complete" }, Ui.Answering(DialogResult.OK, () => Ui.Click(form, "Export Legacy Payees"), Ui.SaveAs(path)));
                    Assert.True(File.Exists(path));
                }
                finally { File.Delete(path); }
                // The Agent City edit is still pending, so "+ New" prompts again.
                Assert.Equal(new[] { "Unsaved client" }, Ui.Answering(DialogResult.No, () => Ui.Click(form, "+ New")));
            }
        }

        [Fact]
        public void CsvPageShowsEachIssueWithItsEnteredValueAndOpensItsEditor()
        {
            ClientCase client = Sample.Client(2);
            // An agent tax ID of all zeros and an income type of "1" each produce an issue row.
            client.Agent["Agent Tax ID Number"] = "000000000";
            client.Payees.Rows[1]["Income Type"] = "1";
            using (MainForm form = Ui.Open())
            {
                Load(form, client);
                // The payee grid is sorted so that the grid's row order differs from the payee order.
                Ui.Click(form, "Payees");
                DataGridView sorted = Ui.All(form).OfType<DataGridView>().Single();
                sorted.Sort(sorted.Columns["Business Name"], System.ComponentModel.ListSortDirection.Descending);
                Ui.Click(form, "Create FTB SWIFT CSV");
                DataGridView issues = Ui.All(form).OfType<DataGridView>().Single();
                string[][] rows = issues.Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray()).ToArray();
                string[] income = rows.Single(r => r[2] == "Income Type");
                // The checked cells are the severity, owner, entered value and location.
                // "Payees!T3" is column T on sheet row 3, which holds payee 2 after the header
                // row.
                Assert.Equal(new[] { "ERROR", "Payee 2: Payee Number 2", "1 (old code: Entertainment)", "Payees!T3" }, new[] { income[0], income[1], income[3], income[5] });
                Assert.Contains("Entertainment", income[4]);
                string[] id = rows.Single(r => r[2] == "Agent Tax ID Number");
                // "Withholding Agent!B8" is the value cell on row 8, which is agent label index 6.
                Assert.Equal(new[] { "000000000", "Withholding Agent!B8" }, new[] { id[3], id[5] });

                // OnCellDoubleClick is protected, so it is called by reflection to stand in for a
                // double-click on the Income Type issue row.
                MethodInfo doubleClick = typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
                doubleClick.Invoke(issues, new object[] { new DataGridViewCellEventArgs(0, rows.ToList().IndexOf(income)) });
                DataGridView payees = Ui.All(form).OfType<DataGridView>().Single();
                Assert.Equal("Income Type", payees.CurrentCell.OwningColumn.Name);
                // The row reached must be the second DataRow even though the grid was sorted by
                // name in descending order, so navigation must follow the row itself, not the grid
                // index.
                Assert.Same(client.Payees.Rows[1], ((System.Data.DataRowView)payees.CurrentRow.DataBoundItem).Row);
            }
        }

        [Fact]
        public void CreateCsvStopsAtTheLicenceCheckWhileUnregistered()
        {
            using (MainForm form = Ui.Open())
            {
                Load(form, Sample.Client(1));
                Ui.Click(form, "Create FTB SWIFT CSV");
                // While the program is unregistered, "Create CSV File" stops at the registration
                // prompt, and No declines it.
                Assert.Equal(new[] { "CSV export requires registration" }, Ui.Answering(DialogResult.No, () => Ui.Click(form, "Create CSV File")));
            }
        }

        [Fact]
        public void RegisterAndAboutLinksOpenTheirDialogs()
        {
            using (MainForm form = Ui.Open())
            {
                Assert.Equal(new[] { "CA-592 Registration" }, Ui.Answering(DialogResult.Cancel, () => Ui.Click(form, "Register Software")));
                Assert.Equal(new[] { "About 592Pro Desktop" }, Ui.Answering(DialogResult.Cancel, () => Ui.Click(form, "About")));
                // The DEMO MODE label is present while the program is unregistered.
                Assert.NotNull(Ui.Find<Label>(form, "DEMO MODE"));
            }
        }

        [Fact]
        public void RegisterDialogRefusesAnInvalidPasscode()
        {
            // The licence file is expected under the temp folder, and the File.Exists check
            // further down looks for it there.
            Assert.StartsWith(Path.GetTempPath(), License.LicenseFile);
            using (RegisterDialog dialog = new RegisterDialog(2026))
            {
                dialog.Show();
                Assert.NotNull(Ui.All(dialog).OfType<TextBox>().SingleOrDefault(t => t.ReadOnly && t.Text == License.MachineId));
                Assert.NotNull(Ui.Find<Label>(dialog, License.CurrentForYear(2026).Display));
                // An invalid passcode must be refused with a message and must leave no licence
                // file behind.
                Ui.All(dialog).OfType<TextBox>().Last().Text = "CA52-S26-ABCDEF-GHJK-LMNP-QRS";
                Assert.Equal(new[] { "Registration not accepted" }, Ui.Answering(DialogResult.OK, () => Ui.Click(dialog, "Register")));
                Assert.False(File.Exists(License.LicenseFile));
            }
            using (AboutDialog about = new AboutDialog())
            {
                about.Show();
                // The About dialog must show the display text of the current licence.
                Assert.NotNull(Ui.Find<Label>(about, "License: " + License.Current.Display));
            }
        }
    }
}
