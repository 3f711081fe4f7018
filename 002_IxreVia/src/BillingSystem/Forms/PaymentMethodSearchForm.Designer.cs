using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System;
using IxreVia.BillingSystem.Models;

namespace IxreVia.BillingSystem.Forms
{
    public class PaymentMethodSearchForm : Form
    {
        private IContainer components;
        private Panel panel1;
        private Panel panel2;
        private Panel panel3;
        private Button CancelBtn;
        private Button OkButton;
        private ListView PaymentMethodListView;
        private Label label1;
        private ColumnHeader columnHeader1;
        private Label MessageLabel;
        private ColumnHeader columnHeader2;

        public PaymentMethodSearchForm()
        {
            InitializeComponent();
            Utilities.Logger.Debug(this.GetType().Name, "Przygotowano okno wyszukiwania form płatności");
        }

        public void Initialize(InvoiceSystemConnector invoiceSystemConnector)
        {
            PaymentMethodListView.Items.Clear();
            try
            {
                List<PaymentMethod> paymentMethods = invoiceSystemConnector.GetPaymentMethods();
                Utilities.Logger.Debug(this.GetType().Name, "Znaleziono " + paymentMethods.Count + " form płatności w systemie księgowym");
                foreach (PaymentMethod paymentMethod in paymentMethods)
                {
                    ListViewItem item = new ListViewItem(new string[] { paymentMethod.Name, paymentMethod.Code });
                    item.Tag = paymentMethod;
                    if (paymentMethod.Code == SelectedPaymentMethod.Code)
                    {
                        item.Selected = true;
                        item.Focused = true;
                    }
                    PaymentMethodListView.Items.Add(item);
                }
                MessageLabel.Text = "";
            }
            catch (Exception e) {
                MessageLabel.Text = e.Message;
                Utilities.Logger.Error(this.GetType().Name, e);
            }
        }

        public PaymentMethod SelectedPaymentMethod = new PaymentMethod();

        private void PaymentMethodListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (PaymentMethodListView.SelectedItems.Count > 0)
            {
                SelectedPaymentMethod = (PaymentMethod)PaymentMethodListView.SelectedItems[0].Tag;
            }
        }

        private void PaymentMethodListView_DoubleClick(object sender, EventArgs e)
        {
            if (PaymentMethodListView.SelectedItems.Count > 0)
            {
                DialogResult = DialogResult.OK;
            }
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
            panel1 = new Panel();
            PaymentMethodListView = new ListView();
            columnHeader1 = new ColumnHeader();
            columnHeader2 = new ColumnHeader();
            label1 = new Label();
            panel2 = new Panel();
            MessageLabel = new Label();
            panel3 = new Panel();
            CancelBtn = new Button();
            OkButton = new Button();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            panel3.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.Controls.Add(PaymentMethodListView);
            panel1.Controls.Add(label1);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Padding = new Padding(15);
            panel1.Size = new Size(518, 220);
            panel1.TabIndex = 0;
            // 
            // PaymentMethodListView
            // 
            PaymentMethodListView.Columns.AddRange(new ColumnHeader[] { columnHeader1, columnHeader2 });
            PaymentMethodListView.Dock = DockStyle.Fill;
            PaymentMethodListView.FullRowSelect = true;
            PaymentMethodListView.Location = new Point(15, 34);
            PaymentMethodListView.Name = "PaymentMethodListView";
            PaymentMethodListView.Size = new Size(488, 171);
            PaymentMethodListView.TabIndex = 1;
            PaymentMethodListView.UseCompatibleStateImageBehavior = false;
            PaymentMethodListView.View = View.Details;
            PaymentMethodListView.SelectedIndexChanged += new EventHandler(PaymentMethodListView_SelectedIndexChanged);
            PaymentMethodListView.DoubleClick += new EventHandler(PaymentMethodListView_DoubleClick);
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "Nazwa";
            columnHeader1.Width = 300;
            // 
            // columnHeader2
            // 
            columnHeader2.Text = "Kod";
            columnHeader2.Width = 100;
            // 
            // label1
            // 
            label1.Dock = DockStyle.Top;
            label1.Location = new Point(15, 15);
            label1.Name = "label1";
            label1.Size = new Size(488, 19);
            label1.TabIndex = 0;
            label1.Text = "Zaznacz formę płatności:";
            // 
            // panel2
            // 
            panel2.Controls.Add(MessageLabel);
            panel2.Controls.Add(panel3);
            panel2.Dock = DockStyle.Bottom;
            panel2.Location = new Point(0, 220);
            panel2.Name = "panel2";
            panel2.Padding = new Padding(15, 0, 15, 15);
            panel2.Size = new Size(518, 41);
            panel2.TabIndex = 1;
            // 
            // MessageLabel
            // 
            MessageLabel.Dock = DockStyle.Fill;
            MessageLabel.Location = new Point(15, 0);
            MessageLabel.Name = "MessageLabel";
            MessageLabel.Size = new Size(330, 26);
            MessageLabel.TabIndex = 1;
            MessageLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // panel3
            // 
            panel3.Controls.Add(CancelBtn);
            panel3.Controls.Add(OkButton);
            panel3.Dock = DockStyle.Right;
            panel3.Location = new Point(345, 0);
            panel3.Name = "panel3";
            panel3.Size = new Size(158, 26);
            panel3.TabIndex = 0;
            // 
            // CancelBtn
            // 
            CancelBtn.DialogResult = DialogResult.Cancel;
            CancelBtn.Dock = DockStyle.Right;
            CancelBtn.Location = new Point(83, 0);
            CancelBtn.Name = "CancelBtn";
            CancelBtn.Size = new Size(75, 26);
            CancelBtn.TabIndex = 1;
            CancelBtn.Text = "Anuluj";
            CancelBtn.UseVisualStyleBackColor = true;
            // 
            // OkButton
            // 
            OkButton.DialogResult = DialogResult.OK;
            OkButton.Dock = DockStyle.Left;
            OkButton.Location = new Point(0, 0);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(75, 26);
            OkButton.TabIndex = 0;
            OkButton.Text = "OK";
            OkButton.UseVisualStyleBackColor = true;
            // 
            // PaymentMethodSearchForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(518, 261);
            Controls.Add(panel1);
            Controls.Add(panel2);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "PaymentMethodSearchForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Wybierz formę płatności z systemu księgowego...";
            panel1.ResumeLayout(false);
            panel2.ResumeLayout(false);
            panel3.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
