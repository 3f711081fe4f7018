/*
 * Dialog that installs a licence. The user either types a key into the masked box or, leaving it
 * empty or incomplete, gives an e-mail address and accepts the terms to request a demo key. That
 * demo key is put into the key box and checked the same way. The licence file for a valid key is
 * fetched, saved and loaded through Config. OK closes the dialog with DialogResult.OK, and every
 * failure path resets DialogResult to None so the dialog stays open.
 */
using IxreVia.Utilities;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace IxreVia.Forms
{
    public class LicenceLoadForm : Form
    {
        private IContainer components;
        private Label label2;
        private Panel panel1;
        private Panel panel2;
        private Button button2;
        private Button button1;
        private Panel panel3;
        private MaskedTextBox textBox1;
        private Label label1;
        private TextBox textBox2;
        private Label label3;
        private CheckBox checkBox1;
        private LinkLabel linkLabel1;

        public LicenceLoadForm()
        {
            InitializeComponent();
            Logger.Debug(GetType().Name, "Przygotowano okno zmiany klucza licencji");
        }

        private void button1_Click(object sender, EventArgs e)
        {
            APIResult result;

            // The demo path is taken whenever the mask is not filled. A partly typed key with an
            // empty e-mail box therefore gets the prompt asking for a key or an e-mail.
            if (string.IsNullOrWhiteSpace(textBox1.Text) || textBox1.MaskCompleted == false)
            {
                if (string.IsNullOrWhiteSpace(textBox2.Text))
                {
                    MessageBox.Show("Proszę wprowadzić prawidłowy klucz licencji lub adres e-mail w celu utworzenia nowej licencji DEMO.", "Licencja", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    DialogResult = DialogResult.None;
                    return;
                }

                if (checkBox1.Checked == false)
                {
                    MessageBox.Show("Akceptacja regulamin sklepu internetowego programu jest wymagana w celu wygenerowania nowej licencji.", "Licencja", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    DialogResult = DialogResult.None;
                    return;
                }

                result = API.GenerateDemo(textBox2.Text);

                if (result.Status == "OK")
                {
                    // The demo key is written into the masked box, so the MaskCompleted check
                    // below also validates it before the licence is fetched.
                    textBox1.Text = (string)result.Result;
                }
                else
                {
                    DialogResult = DialogResult.None;
                    // Only whether Result2 is null is checked. If it is set, the message becomes a
                    // yes/no question, and on yes Result is opened with Process.Start.
                    if (result.Result2 != null)
                    {
                        if (DialogResult.Yes == MessageBox.Show(result.Message, "Licencja", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                        {
                            try
                            {
                                Process.Start((string)result.Result);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(GetType().Name, ex);
                            }
                        }
                    }
                    else
                        MessageBox.Show(result.Message, "Licencja", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                    return;
                }
            }

            if (textBox1.MaskCompleted == false)
            {
                MessageBox.Show("Proszę wprowadzić prawidłowy klucz licencji.", "Licencja", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                DialogResult = DialogResult.None;
                return;
            }

            Logger.Info(GetType().Name, "Sprawdzanie klucza licencji");
            // The mask's ">" upper-cases typed letters, and the key is lowered again before it is
            // sent.
            result = API.GetLicenceFile(textBox1.Text.ToLower());

            if (result.Status == "OK")
            {
                // The licence text is saved before LoadLicence(true) runs. The message that
                // follows reads Licence.Type and Licence.Validity.
                Config.SaveLicence((string)result.Result);
                Config.LoadLicence(true);

                Logger.Info(GetType().Name, "Wczytano licencję " + Licence.Type.ToUpper() + " ważną do " + Licence.Validity);
                MessageBox.Show("Wczytano licencję " + Licence.Type.ToUpper() + " ważną do " + Licence.Validity, "Licencja", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                Logger.Info(GetType().Name, result.Message);
                DialogResult = DialogResult.None;
                MessageBox.Show(result.Message, "Licencja", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void textBox1_Click(object sender, EventArgs e)
        {
            // Moves the caret to the start on click, so typing fills the mask from its first
            // position.
            textBox1.Select(0, 0);
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start(App.URL + "/download");
            }
            catch (Exception ex)
            {
                Logger.Error(GetType().Name, ex);
            }
        }

        /// <summary>
        /// Wired to linkLabel1; opens the terms page with the system's default handler, and a
        /// failure to start it is only logged.
        /// </summary>
        private void LinkLabel1_LinkClicked_1(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start("https://shop.example/regulamin");
            }
            catch (Exception ex)
            {
                Logger.Error(GetType().Name, ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LicenceLoadForm));
            this.label2 = new Label();
            this.panel1 = new Panel();
            this.panel2 = new Panel();
            this.button2 = new Button();
            this.button1 = new Button();
            this.panel3 = new Panel();
            this.label1 = new Label();
            this.textBox1 = new MaskedTextBox();
            this.label3 = new Label();
            this.textBox2 = new TextBox();
            this.checkBox1 = new CheckBox();
            this.linkLabel1 = new LinkLabel();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.Dock = DockStyle.Top;
            this.label2.Location = new Point(15, 15);
            this.label2.Name = "label2";
            this.label2.Size = new Size(521, 17);
            this.label2.TabIndex = 1;
            this.label2.Text = "Wprowadź klucz licencji:";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.panel2);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 194);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(551, 55);
            this.panel1.TabIndex = 2;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.button2);
            this.panel2.Controls.Add(this.button1);
            this.panel2.Dock = DockStyle.Right;
            this.panel2.Location = new Point(360, 0);
            this.panel2.Name = "panel2";
            this.panel2.Padding = new Padding(15);
            this.panel2.Size = new Size(191, 55);
            this.panel2.TabIndex = 0;
            // 
            // button2
            // 
            this.button2.DialogResult = DialogResult.Cancel;
            this.button2.Dock = DockStyle.Right;
            this.button2.Location = new Point(101, 15);
            this.button2.Name = "button2";
            this.button2.Size = new Size(75, 25);
            this.button2.TabIndex = 1;
            this.button2.Text = "Anuluj";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // button1
            // 
            this.button1.DialogResult = DialogResult.OK;
            this.button1.Dock = DockStyle.Left;
            this.button1.Location = new Point(15, 15);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 25);
            this.button1.TabIndex = 0;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.linkLabel1);
            this.panel3.Controls.Add(this.checkBox1);
            this.panel3.Controls.Add(this.textBox2);
            this.panel3.Controls.Add(this.label3);
            this.panel3.Controls.Add(this.label1);
            this.panel3.Controls.Add(this.textBox1);
            this.panel3.Controls.Add(this.label2);
            this.panel3.Dock = DockStyle.Fill;
            this.panel3.Location = new Point(0, 0);
            this.panel3.Name = "panel3";
            this.panel3.Padding = new Padding(15, 15, 15, 0);
            this.panel3.Size = new Size(551, 194);
            this.panel3.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(15, 67);
            this.label1.Name = "label1";
            this.label1.Size = new Size(125, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Nie masz klucza licencji?";
            // 
            // textBox1
            // 
            this.textBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.textBox1.Location = new Point(18, 35);
            this.textBox1.Mask = ">AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA";
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(515, 20);
            this.textBox1.TabIndex = 7;
            this.textBox1.Click += new EventHandler(this.textBox1_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(15, 88);
            this.label3.Name = "label3";
            this.label3.Size = new Size(321, 13);
            this.label3.TabIndex = 9;
            this.label3.Text = "Podaj swój adres e-mail, aby uzyskać licencję DEMO na 1 miesiąc:";
            // 
            // textBox2
            // 
            this.textBox2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.textBox2.Location = new Point(18, 104);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new Size(518, 20);
            this.textBox2.TabIndex = 10;
            // 
            // checkBox1
            // 
            this.checkBox1.CheckAlign = ContentAlignment.TopLeft;
            this.checkBox1.Location = new Point(18, 130);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new Size(518, 44);
            this.checkBox1.TabIndex = 11;
            this.checkBox1.Text = resources.GetString("checkBox1.Text");
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new Point(33, 173);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new Size(95, 13);
            this.linkLabel1.TabIndex = 12;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Regulamin serwisu";
            this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.LinkLabel1_LinkClicked_1);
            // 
            // LicenceLoadForm
            // 
            this.AcceptButton = this.button1;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.button2;
            this.ClientSize = new Size(551, 249);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "LicenceLoadForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Licencja";
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
