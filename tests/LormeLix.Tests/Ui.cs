using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Forms are built on one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeLix.Tests
{
    /// <summary>Drives the program's forms as a user would: finds controls by their text, clicks them and answers the dialogs they open.</summary>
    static class Ui
    {
        public static MainForm Open()
        {
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            return All(root).OfType<T>().Where(c => c.Text == text && c.Visible).LastOrDefault();
        }

        public static void Click(Control root, string text)
        {
            Control c = Find<Control>(root, text);
            Assert.True(c != null, "No control '" + text + "'");
            if (c is Button) ((Button)c).PerformClick();
            else if (c is LinkLabel) { Mouse(c, 0x201); Mouse(c, 0x202); }
            else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        /// <summary>Sends c a left-button message (0x201 down, 0x202 up) at a point on its text, as a mouse click does.</summary>
        static void Mouse(Control c, int message)
        {
            Message m = Message.Create(c.Handle, message, (IntPtr)(message == 0x201 ? 1 : 0), (IntPtr)((c.Height / 2 << 16) | 4));
            typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { m });
        }

        public static ClientCase Client(MainForm form)
        {
            return (ClientCase)typeof(MainForm).GetField("data", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Runs the action; each modal window it opens is handed to handle (when given) and
        /// otherwise closed with answer. Returns the titles of the windows seen, in order.
        /// </summary>
        public static List<string> Answering(DialogResult answer, Action action, Func<Form, bool> handle = null)
        {
            List<string> seen = new List<string>();
            HashSet<Form> done = new HashSet<Form>();
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (!f.Modal || !f.Visible || done.Contains(f)) continue;
                        done.Add(f); seen.Add(f.Text);
                        if (handle == null || !handle(f)) f.DialogResult = answer;
                    }
                };
                timer.Start();
                action();
            }
            return seen;
        }

        /// <summary>Answers a Save As window by typing path as the file name and pressing Save.</summary>
        public static Func<Form, bool> SaveAs(string path)
        {
            return f =>
            {
                if (f.Text != "Save As") return false;
                All(f).OfType<ComboBox>().Single(c => c.Text.EndsWith(".xlsx")).Text = path;
                Find<Button>(f, "Save").PerformClick();
                return true;
            };
        }
    }
}

namespace LormeLix.Tests
{
    static class Sample
    {
        /// <summary>A client that passes every print and CSV check, with the given number of payees.</summary>
        public static ClientCase Client(int payees)
        {
            ClientCase c = new ClientCase();
            c.Agent["Due Date Code (04-15 / 06-15 / 09-15 / 01-15)"] = "04-15";
            c.Agent["Agent Business Name"] = "Pacific Valley Services LLC";
            c.Agent["Agent Tax ID Number"] = "123456789";
            c.Agent["Agent Address Line 1"] = "100 Example Plaza";
            c.Agent["Agent City"] = "Sacramento";
            c.Agent["Agent ZIP / Postal Code"] = "95814";
            for (int i = 1; i <= payees; i++)
            {
                System.Data.DataRow r = c.Payees.NewRow();
                r["Business Name"] = "Payee Number " + i; r["TIN"] = "98765432" + i; r["FEIN"] = "1";
                r["Address"] = i + " Main Street"; r["City"] = "Fresno"; r["State"] = "CA"; r["Zip5"] = "01234";
                r["Total Income"] = "1000.50"; r["Tax Withheld"] = "65.22"; r["Income Type"] = "Independent Contractor";
                c.Payees.Rows.Add(r);
            }
            return c;
        }

        public static string TempFile(string extension)
        {
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lormelix-test-" + Guid.NewGuid().ToString("N") + extension);
        }
    }
}
