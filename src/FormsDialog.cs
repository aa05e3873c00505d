/*
 * Shows a fixed-size modal dialog that collects the output folder, the filing period, how Form 592
 * was submitted, the 592-B fold style and four mailing-address offsets before three PDFs are
 * generated. Nothing is handed back until the Generate button passes its checks. It then copies
 * the control values into Options and SelectedDueCode and closes with DialogResult.OK, so a caller
 * reads those two public fields only after ShowDialog returns OK. Picking a fold preset overwrites
 * the four offset boxes, so presets and manual edits share the same controls.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LormeLix
{
    public sealed class FormsDialog : Form
    {
        /// <summary>
        /// Filled only by the Generate handler; before that it keeps whatever a fresh
        /// FormPacketOptions holds.
        /// </summary>
        public FormPacketOptions Options = new FormPacketOptions();
        /// <summary>
        /// Stays empty until Generate succeeds, then holds one entry of DueCodes.
        /// </summary>
        public string SelectedDueCode = "";
        /// <summary>
        /// Month-day codes in the same order as the filingPeriod items, so a combo index maps
        /// straight to a code and a code maps back to an index.
        /// </summary>
        static readonly string[] DueCodes = {"04-15","06-15","09-15","01-15"};
        TextBox folder;
        ComboBox submission, fold, filingPeriod;
        NumericUpDown sendX, sendY, receiveX, receiveY;

        public FormsDialog(string taxYear, string selectedDue)
        {
            Text = "Generate 592, 592-B Duplex and 592-V";
            Size = new Size(690, 725); MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; Font = new Font("Segoe UI", 9.5f); BackColor = Color.White;
            Controls.Add(new Label{Text="Generate all three PDF files",Left=25,Top=22,Width=615,Height=38,Font=new Font("Segoe UI",18,FontStyle.Bold),ForeColor=Color.FromArgb(18,57,112)});
            Controls.Add(new Label{Text="Form 592 (with all payees)   |   Form 592-B (duplex for each payee)   |   Form 592-V",Left=27,Top=67,Width=624,Height=25,ForeColor=Color.FromArgb(67,91,121)});
            Controls.Add(new Label{Text="Save PDFs in this folder",Left=27,Top=111,AutoSize=true});
            folder = new TextBox{Left=27,Top=139,Width=520,Text=Environment.GetFolderPath(Environment.SpecialFolder.Personal)};Controls.Add(folder);
            Button browse=new Button{Text="Browse...",Left=555,Top=135,Width=99,Height=31}; browse.Click+=delegate{using(FolderBrowserDialog d=new FolderBrowserDialog()){d.Description="Choose where to save three Form 592 PDFs";d.SelectedPath=folder.Text;if(d.ShowDialog(this)==DialogResult.OK)folder.Text=d.SelectedPath;}}; Controls.Add(browse);
            // Falls back to 2026 when the year is not a number or lies outside 2000–2100. The
            // fourth period uses the following year, so 2026 shows January 15, 2027.
            int year; if(!int.TryParse(taxYear,out year)||year<2000||year>2100)year=2026;
            Controls.Add(new Label{Text="Filing period / Form 592 due date",Left=27,Top=191,Width=345,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Color.FromArgb(18,57,112)});
            filingPeriod=new ComboBox{Left=27,Top=215,Width=341,DropDownStyle=ComboBoxStyle.DropDownList};
            filingPeriod.Items.AddRange(new object[]{"1st period — April 15, "+year,"2nd period — June 15, "+year,"3rd period — September 15, "+year,"4th period — January 15, "+(year+1)});
            // A selectedDue not found in DueCodes gives -1, which leaves the list with no
            // selection, and Generate refuses to run until the user picks one.
            filingPeriod.SelectedIndex=Array.IndexOf(DueCodes,selectedDue);Controls.Add(filingPeriod);
            Controls.Add(new Label{Text="How was Form 592 submitted?",Left=27,Top=263,AutoSize=true});
            // Defaults to Electronic; the chosen item's text itself becomes Options.PaymentMethod.
            submission=new ComboBox{Left=27,Top=289,Width=185,DropDownStyle=ComboBoxStyle.DropDownList};submission.Items.AddRange(new object[]{"Paper","Electronic"});submission.SelectedIndex=1;Controls.Add(submission);
            Controls.Add(new Label{Text="592-B front-page mailing format",Left=260,Top=263,AutoSize=true});
            // Index 0 is tri-fold, 1 is bi-fold and 2 is custom; the handler below and the TriFold
            // flag both depend on these positions.
            fold=new ComboBox{Left=260,Top=289,Width=242,DropDownStyle=ComboBoxStyle.DropDownList};fold.Items.AddRange(new object[]{"Tri-fold (1042-S reference positions)","Bi-fold (adjustable envelope positions)","Custom offsets"});fold.SelectedIndex=0;Controls.Add(fold);
            GroupBox pos=new GroupBox{Text="Mailing address placement (inches from upper-left of paper)",Left=27,Top=337,Width=626,Height=170,ForeColor=Color.FromArgb(18,57,112)};Controls.Add(pos);
            pos.Controls.Add(new Label{Text="Return / withholding agent",Left=20,Top=35,Width=245,Height=23});pos.Controls.Add(new Label{Text="Recipient / payee",Left=324,Top=35,Width=245,Height=23});
            pos.Controls.Add(new Label{Text="Left",Left=20,Top=72,Width=39,Height=19});pos.Controls.Add(new Label{Text="Top",Left=148,Top=72,Width=37,Height=19});pos.Controls.Add(new Label{Text="Left",Left=324,Top=72,Width=39,Height=19});pos.Controls.Add(new Label{Text="Top",Left=452,Top=72,Width=37,Height=19});
            // X boxes go up to 8 and Y boxes up to 11, in inches. The starting values equal the
            // tri-fold preset, so they agree with the default fold selection.
            sendX=new NumericUpDown{Left=61,Top=68,Width=80,Minimum=0,Maximum=8,DecimalPlaces=3,Increment=.005M,Value=1.047M};pos.Controls.Add(sendX);
            sendY=new NumericUpDown{Left=184,Top=68,Width=80,Minimum=0,Maximum=11,DecimalPlaces=3,Increment=.005M,Value=.423M};pos.Controls.Add(sendY);
            receiveX=new NumericUpDown{Left=365,Top=68,Width=80,Minimum=0,Maximum=8,DecimalPlaces=3,Increment=.005M,Value=1.047M};pos.Controls.Add(receiveX);
            receiveY=new NumericUpDown{Left=488,Top=68,Width=80,Minimum=0,Maximum=11,DecimalPlaces=3,Increment=.005M,Value=2.217M};pos.Controls.Add(receiveY);
            pos.Controls.Add(new Label{Text="592-B: PAGE 1 = MAILING ADDRESSES; PAGE 2 = FORM; repeat for every payee.\nTri-fold preset matches supplied 1042-S address offsets; bi-fold has a separate preset.\nDuplex: LONG edge, actual size (100%). Test your specific envelope windows.",Left=19,Top=103,Width=590,Height=57,ForeColor=Color.FromArgb(80,99,121)});
            // Index 0 and 1 load fixed offsets, while Custom sets nothing and keeps the values
            // already in the boxes. Every preset value must stay within the boxes' Minimum and
            // Maximum, because NumericUpDown throws on an out-of-range Value.
            fold.SelectedIndexChanged+=delegate{if(fold.SelectedIndex==0){sendX.Value=1.047M;sendY.Value=.423M;receiveX.Value=1.047M;receiveY.Value=2.217M;} if(fold.SelectedIndex==1){sendX.Value=.72M;sendY.Value=3.10M;receiveX.Value=.93M;receiveY.Value=4.05M;}};
            Controls.Add(new Label{Text="Form artwork comes from the original 592Pro project; the FTB 2026 files\nalso display 2025 revision labels in their footers. Confirm amounts, page\nalignment, and current filing instructions before mailing.",Left=27,Top=529,Width=624,Height=66,ForeColor=Color.FromArgb(137,86,38)});
            Button cancel=new Button{Text="Cancel",Left=389,Top=610,Width=110,Height=36}; cancel.Click+=delegate{Close();}; Controls.Add(cancel);
            Button go=new Button{Text="Generate 3 PDFs",Left=512,Top=610,Width=141,Height=36,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(19,104,210),ForeColor=Color.White};
            // Enter triggers Generate and Esc triggers Cancel.
            Controls.Add(go); AcceptButton=go; CancelButton=cancel;
            go.Click+=delegate
            {
                // The folder is checked before the period. Each failure shows a message and
                // returns, leaving the dialog open and Options untouched.
                if(!Directory.Exists(folder.Text)){MessageBox.Show(this,"Select an existing output folder.","592Pro");return;}
                if(filingPeriod.SelectedIndex<0){MessageBox.Show(this,"Select the filing period / due date before generating the PDFs.","Filing period required",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
                SelectedDueCode=DueCodes[filingPeriod.SelectedIndex];
                // TriFold is true for both tri-fold and Custom; only the bi-fold choice clears it.
                Options.Folder=folder.Text;Options.PaymentMethod=Convert.ToString(submission.SelectedItem);Options.TriFold=fold.SelectedIndex!=1;
                Options.ReturnX=sendX.Value;Options.ReturnY=sendY.Value;Options.RecipientX=receiveX.Value;Options.RecipientY=receiveY.Value;
                // DialogResult is set to OK before Close so the caller can tell success apart; the
                // Cancel path only closes.
                DialogResult=DialogResult.OK; Close();
            };
        }
        /// <summary>
        /// Builds a two-decimal box limited to 0–11 with a 0.05 step and adds it to the form
        /// itself, not to the placement group box.
        /// </summary>
        NumericUpDown Num(int x,int y,decimal value)
        {
            NumericUpDown n=new NumericUpDown{Left=x,Top=y,Width=88,DecimalPlaces=2,Minimum=0,Maximum=11,Increment=.05M,Value=value};Controls.Add(n);return n;
        }
    }
}
