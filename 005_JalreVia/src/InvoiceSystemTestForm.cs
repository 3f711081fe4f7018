/*
 * A small fixed-size dialog that edits the "path" parameter of an InvoiceSystem. Initialize copies
 * the stored value into the text box, and the browse button can replace that text with a folder
 * picked from a dialog. OK writes the text back with SetParameterValue, so Initialize must be
 * called before OK is clicked.
 */
using IxreVia.Database.Models.BillingSystem;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JalreVia
{
    /// <summary>
    /// Configuration of the sample connector: the folder that receives the order files.
    /// </summary>
    public class InvoiceSystemTestForm : Form
    {
        private IContainer components;
        private Label label1;
        private TextBox PathTextBox;
        private Button BrowseButton;
        private Button OkButton;
        private Button CancelBtn;
        /// <summary>
        /// Set only by Initialize; OkButton_Click writes to it.
        /// </summary>
        private InvoiceSystem InvoiceSystem;

        public InvoiceSystemTestForm()
        {
            InitializeComponent();
        }

        public void Initialize(InvoiceSystem invoiceSystem)
        {
            InvoiceSystem = invoiceSystem;
            PathTextBox.Text = invoiceSystem.GetParameterValue("path", "");
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                // Opening the picker at the current text starts it in the folder already
                // configured. Cancelling the picker leaves the text as it was.
                dialog.SelectedPath = PathTextBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    PathTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Only OK stores the path; Cancel or closing the window leaves the parameter
            // unchanged. The button's DialogResult also closes the dialog when it is shown
            // modally.
            InvoiceSystem.SetParameterValue("path", PathTextBox.Text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            label1 = new Label();
            PathTextBox = new TextBox();
            BrowseButton = new Button();
            OkButton = new Button();
            CancelBtn = new Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(15, 15);
            label1.Name = "label1";
            label1.Size = new Size(190, 13);
            label1.TabIndex = 0;
            label1.Text = "Folder dla plików z zamówieniami:";
            // 
            // PathTextBox
            // 
            PathTextBox.Location = new Point(18, 34);
            PathTextBox.Name = "PathTextBox";
            PathTextBox.Size = new Size(380, 20);
            PathTextBox.TabIndex = 1;
            // 
            // BrowseButton
            // 
            BrowseButton.Location = new Point(404, 32);
            BrowseButton.Name = "BrowseButton";
            BrowseButton.Size = new Size(30, 23);
            BrowseButton.TabIndex = 2;
            BrowseButton.Text = "...";
            BrowseButton.UseVisualStyleBackColor = true;
            BrowseButton.Click += new EventHandler(BrowseButton_Click);
            // 
            // OkButton
            // 
            OkButton.DialogResult = DialogResult.OK;
            OkButton.Location = new Point(278, 70);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(75, 26);
            OkButton.TabIndex = 3;
            OkButton.Text = "OK";
            OkButton.UseVisualStyleBackColor = true;
            OkButton.Click += new EventHandler(OkButton_Click);
            // 
            // CancelBtn
            // 
            CancelBtn.DialogResult = DialogResult.Cancel;
            CancelBtn.Location = new Point(359, 70);
            CancelBtn.Name = "CancelBtn";
            CancelBtn.Size = new Size(75, 26);
            CancelBtn.TabIndex = 4;
            CancelBtn.Text = "Anuluj";
            CancelBtn.UseVisualStyleBackColor = true;
            // 
            // InvoiceSystemTestForm
            // 
            AcceptButton = OkButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = CancelBtn;
            ClientSize = new Size(450, 110);
            Controls.Add(label1);
            Controls.Add(PathTextBox);
            Controls.Add(BrowseButton);
            Controls.Add(OkButton);
            Controls.Add(CancelBtn);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "InvoiceSystemTestForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Konfiguracja łącznika testowego";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
