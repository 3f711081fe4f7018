/*
 * A modal Windows Forms dialog edits the connector's settings, which the InvoiceSystem holds as
 * string parameters under the InvoiceSystemOptimaConnector key constants. Initialize must run
 * before the dialog is shown: it keeps the InvoiceSystem and copies each stored value, or a
 * default, into its text box or check box. OkButton_Click writes every control back under the same
 * key, and the OK button's DialogResult then closes the dialog. Cancel has no handler, so closing
 * with it leaves all parameters as they were.
 */
using IxreVia.Database.Models.BillingSystem;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RenneNix
{
    /// <summary>
    /// Configuration of the Optima connector: the SQL Server connection, where orders go, and the
    /// document, contractor, warehouse and attribute options. OK sets them on the InvoiceSystem.
    /// </summary>
    public class InvoiceSystemOptimaForm : Form
    {
        /// <summary>
        /// Never assigned in InitializeComponent, so it stays null and Dispose skips it.
        /// </summary>
        private IContainer components;
        private Label label1;
        private TextBox DataSourceTextBox;
        private Label label2;
        private TextBox InitialCatalogTextBox;
        private Label label3;
        private TextBox UserIDTextBox;
        private Label label4;
        /// <summary>
        /// Masked on screen by UseSystemPasswordChar, but OK passes its Text to SetParameterValue
        /// unchanged, like every other box.
        /// </summary>
        private TextBox PasswordTextBox;
        private Label label5;
        private TextBox ConfigCatalogTextBox;
        private Label label6;
        private TextBox XmlPathTextBox;
        private Label label7;
        private TextBox DocumentTypeTextBox;
        private Label label8;
        private TextBox SeriaTextBox;
        private Label label9;
        private TextBox StorehouseTextBox;
        private Label label10;
        private TextBox OperatorTextBox;
        private Label label11;
        private TextBox StationTextBox;
        private Label label12;
        /// <summary>
        /// Initialize fills this with a fixed non-empty code when no value is stored, unlike most
        /// boxes, which default to an empty string.
        /// </summary>
        private TextBox DefaultContractorCodeTextBox;
        private Label label13;
        private TextBox NewContractorGroupTextBox;
        private Label label14;
        private TextBox NewContrAttrTextBox;
        private Label label15;
        private TextBox NewContrAttrValueTextBox;
        private Label label16;
        private TextBox DocAttrCollectionPointTextBox;
        private Label label17;
        private TextBox DocAttrShipmentMethodTextBox;
        private Label label18;
        private TextBox DocAttrShipmentMethodCodeTextBox;
        private Label label19;
        private TextBox NoticeTemplateTextBox;
        private Label label20;
        /// <summary>
        /// Holds the Accounts parameter as raw JSON text; the form neither parses nor checks it, so
        /// a typing error here is stored as typed.
        /// </summary>
        private TextBox AccountsTextBox;
        private CheckBox IntegratedSecurityCheckBox;
        private CheckBox SaveOrdersIntoXmlCheckBox;
        private CheckBox SaveOrdersIntoDbCheckBox;
        private CheckBox UnexportAuctionTitleAsDescriptionCheckBox;
        private CheckBox ExportReceiverAsBuyerCheckBox;
        private CheckBox UseContractorCodeCheckBox;
        private CheckBox UseLoginAsContractorCodeCheckBox;
        private CheckBox UsePluForCodeCheckBox;
        private CheckBox ReceiverRODetalCheckBox;
        /// <summary>
        /// DialogResult.OK closes the modal dialog once OkButton_Click has written the values; it
        /// is also the AcceptButton, so Enter triggers it.
        /// </summary>
        private Button OkButton;
        /// <summary>
        /// DialogResult.Cancel with no Click handler: Esc or this button close the dialog and
        /// discard edits.
        /// </summary>
        private Button CancelBtn;
        /// <summary>
        /// Public, unlike the other controls; it shows red text and Initialize empties it.
        /// </summary>
        public Label MessageLabel;
        /// <summary>
        /// Null until Initialize runs; OkButton_Click writes to this same instance, so clicking OK
        /// before Initialize would throw.
        /// </summary>
        private InvoiceSystem InvoiceSystem;

        /// <summary>
        /// Builds the controls only; no values are loaded until Initialize is called.
        /// </summary>
        public InvoiceSystemOptimaForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads each parameter with a fallback: "(local)" for the data source, "Yes" for
        /// integrated security and XML saving, "No" for the other flags, and an empty string for
        /// most text settings.
        /// </summary>
        public void Initialize(InvoiceSystem invoiceSystem)
        {
            InvoiceSystem = invoiceSystem;
            // "(local)" is the default used when no data source is stored yet.
            DataSourceTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_DATA_SOURCE, "(local)");
            InitialCatalogTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_INITIAL_CATALOG, "");
            UserIDTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_USER_ID, "");
            PasswordTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_PASSWORD, "");
            ConfigCatalogTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_CONFIG_CATALOG, "");
            XmlPathTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_XML_PATH, "");
            DocumentTypeTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_DOC_TYPE, "");
            SeriaTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_SERIA, "");
            StorehouseTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_STOREHOUSE, "");
            OperatorTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_OPERATOR, "");
            StationTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_STATION, "");
            DefaultContractorCodeTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_DEFAULT_CONTRACTOR_CODE, "!NIEOKREŚLONY!");
            NewContractorGroupTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_NEW_CONTRACTOR_GROUP, "");
            NewContrAttrTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_NEW_CONTR_ATTR, "");
            NewContrAttrValueTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_NEW_CONTR_ATTR_VALUE, "");
            DocAttrCollectionPointTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_DOC_ATTR_COLLECTION_POINT, "");
            DocAttrShipmentMethodTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_DOC_ATTR_SHIPMENT_METHOD, "");
            DocAttrShipmentMethodCodeTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_DOC_ATTR_SHIPMENT_METHOD_CODE, "");
            NoticeTemplateTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_NOTICE_TEMPLATE, "");
            // Loaded as raw text; whether it holds valid JSON is not checked here.
            AccountsTextBox.Text = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_ACCOUNTS, "");
            // A box is checked only when the stored value is exactly "Yes": a stored "yes" or
            // "True" leaves it unchecked, and pressing OK then writes "No", replacing the old
            // value.
            IntegratedSecurityCheckBox.Checked = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_INTEGRATED_SECURITY, "Yes") == "Yes";
            SaveOrdersIntoXmlCheckBox.Checked = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_SAVE_ORDERS_INTO_XML, "Yes") == "Yes";
            // Unlike XML saving, database saving defaults to off, so a fresh configuration checks
            // the XML box and leaves this one clear.
            SaveOrdersIntoDbCheckBox.Checked = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_SAVE_ORDERS_INTO_DB, "No") == "Yes";
            UnexportAuctionTitleAsDescriptionCheckBox.Checked = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_UNEXPORT_AUCTION_TITLE_AS_DESCRIPTION, "No") == "Yes";
            ExportReceiverAsBuyerCheckBox.Checked = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_EXPORT_RECEIVER_AS_BUYER, "No") == "Yes";
            UseContractorCodeCheckBox.Checked = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_USE_CONTRACTOR_CODE, "No") == "Yes";
            UseLoginAsContractorCodeCheckBox.Checked = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_USE_LOGIN_AS_CONTRACTOR_CODE, "No") == "Yes";
            UsePluForCodeCheckBox.Checked = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_USE_PLU_FOR_CODE, "No") == "Yes";
            ReceiverRODetalCheckBox.Checked = invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_RECEIVER_RO_DETAL, "No") == "Yes";
            // Clears any message left from an earlier display of this form instance.
            MessageLabel.Text = "";
        }

        /// <summary>
        /// Writes 20 text settings and 9 flags back under the keys Initialize read, in the same
        /// order. Text goes in untrimmed and unvalidated, and an emptied box is passed on as an
        /// empty string.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_DATA_SOURCE, DataSourceTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_INITIAL_CATALOG, InitialCatalogTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_USER_ID, UserIDTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_PASSWORD, PasswordTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_CONFIG_CATALOG, ConfigCatalogTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_XML_PATH, XmlPathTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_DOC_TYPE, DocumentTypeTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_SERIA, SeriaTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_STOREHOUSE, StorehouseTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_OPERATOR, OperatorTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_STATION, StationTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_DEFAULT_CONTRACTOR_CODE, DefaultContractorCodeTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_NEW_CONTRACTOR_GROUP, NewContractorGroupTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_NEW_CONTR_ATTR, NewContrAttrTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_NEW_CONTR_ATTR_VALUE, NewContrAttrValueTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_DOC_ATTR_COLLECTION_POINT, DocAttrCollectionPointTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_DOC_ATTR_SHIPMENT_METHOD, DocAttrShipmentMethodTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_DOC_ATTR_SHIPMENT_METHOD_CODE, DocAttrShipmentMethodCodeTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_NOTICE_TEMPLATE, NoticeTemplateTextBox.Text);
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_ACCOUNTS, AccountsTextBox.Text);
            // Flags are written only as "Yes" or "No", the pair Initialize reads back: "Yes"
            // checks the box next time and anything else leaves it clear.
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_INTEGRATED_SECURITY, IntegratedSecurityCheckBox.Checked ? "Yes" : "No");
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_SAVE_ORDERS_INTO_XML, SaveOrdersIntoXmlCheckBox.Checked ? "Yes" : "No");
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_SAVE_ORDERS_INTO_DB, SaveOrdersIntoDbCheckBox.Checked ? "Yes" : "No");
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_UNEXPORT_AUCTION_TITLE_AS_DESCRIPTION, UnexportAuctionTitleAsDescriptionCheckBox.Checked ? "Yes" : "No");
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_EXPORT_RECEIVER_AS_BUYER, ExportReceiverAsBuyerCheckBox.Checked ? "Yes" : "No");
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_USE_CONTRACTOR_CODE, UseContractorCodeCheckBox.Checked ? "Yes" : "No");
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_USE_LOGIN_AS_CONTRACTOR_CODE, UseLoginAsContractorCodeCheckBox.Checked ? "Yes" : "No");
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_USE_PLU_FOR_CODE, UsePluForCodeCheckBox.Checked ? "Yes" : "No");
            InvoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_RECEIVER_RO_DETAL, ReceiverRODetalCheckBox.Checked ? "Yes" : "No");
        }

        /// <summary>
        /// components is always null here, so only base.Dispose runs, and it releases the child
        /// controls added to Controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout with layout suspended. Labels sit at x=15 and text boxes at x=200, one
        /// row every 26 pixels: label1 is at y=18, so label20 is at 18 + 19×26 = 512. The check
        /// boxes form a second column at x=480, and the message label and buttons share the bottom
        /// row at y=545. Tab order follows creation, from 0 to 51. OK and Cancel are wired as the
        /// dialog's Enter and Esc buttons.
        /// </summary>
        private void InitializeComponent()
        {
            label1 = new Label();
            DataSourceTextBox = new TextBox();
            label2 = new Label();
            InitialCatalogTextBox = new TextBox();
            label3 = new Label();
            UserIDTextBox = new TextBox();
            label4 = new Label();
            PasswordTextBox = new TextBox();
            label5 = new Label();
            ConfigCatalogTextBox = new TextBox();
            label6 = new Label();
            XmlPathTextBox = new TextBox();
            label7 = new Label();
            DocumentTypeTextBox = new TextBox();
            label8 = new Label();
            SeriaTextBox = new TextBox();
            label9 = new Label();
            StorehouseTextBox = new TextBox();
            label10 = new Label();
            OperatorTextBox = new TextBox();
            label11 = new Label();
            StationTextBox = new TextBox();
            label12 = new Label();
            DefaultContractorCodeTextBox = new TextBox();
            label13 = new Label();
            NewContractorGroupTextBox = new TextBox();
            label14 = new Label();
            NewContrAttrTextBox = new TextBox();
            label15 = new Label();
            NewContrAttrValueTextBox = new TextBox();
            label16 = new Label();
            DocAttrCollectionPointTextBox = new TextBox();
            label17 = new Label();
            DocAttrShipmentMethodTextBox = new TextBox();
            label18 = new Label();
            DocAttrShipmentMethodCodeTextBox = new TextBox();
            label19 = new Label();
            NoticeTemplateTextBox = new TextBox();
            label20 = new Label();
            AccountsTextBox = new TextBox();
            IntegratedSecurityCheckBox = new CheckBox();
            SaveOrdersIntoXmlCheckBox = new CheckBox();
            SaveOrdersIntoDbCheckBox = new CheckBox();
            UnexportAuctionTitleAsDescriptionCheckBox = new CheckBox();
            ExportReceiverAsBuyerCheckBox = new CheckBox();
            UseContractorCodeCheckBox = new CheckBox();
            UseLoginAsContractorCodeCheckBox = new CheckBox();
            UsePluForCodeCheckBox = new CheckBox();
            ReceiverRODetalCheckBox = new CheckBox();
            OkButton = new Button();
            CancelBtn = new Button();
            MessageLabel = new Label();
            SuspendLayout();
            // 
            // label1
            // 
            label1.Location = new Point(15, 18);
            label1.Name = "label1";
            label1.Size = new Size(185, 13);
            label1.TabIndex = 0;
            label1.Text = "Serwer SQL (DataSource):";
            // 
            // DataSourceTextBox
            // 
            DataSourceTextBox.Location = new Point(200, 15);
            DataSourceTextBox.Name = "DataSourceTextBox";
            DataSourceTextBox.Size = new Size(260, 20);
            DataSourceTextBox.TabIndex = 1;
            // 
            // label2
            // 
            label2.Location = new Point(15, 44);
            label2.Name = "label2";
            label2.Size = new Size(185, 13);
            label2.TabIndex = 2;
            label2.Text = "Baza firmy (InitialCatalog):";
            // 
            // InitialCatalogTextBox
            // 
            InitialCatalogTextBox.Location = new Point(200, 41);
            InitialCatalogTextBox.Name = "InitialCatalogTextBox";
            InitialCatalogTextBox.Size = new Size(260, 20);
            InitialCatalogTextBox.TabIndex = 3;
            // 
            // label3
            // 
            label3.Location = new Point(15, 70);
            label3.Name = "label3";
            label3.Size = new Size(185, 13);
            label3.TabIndex = 4;
            label3.Text = "Użytkownik SQL:";
            // 
            // UserIDTextBox
            // 
            UserIDTextBox.Location = new Point(200, 67);
            UserIDTextBox.Name = "UserIDTextBox";
            UserIDTextBox.Size = new Size(260, 20);
            UserIDTextBox.TabIndex = 5;
            // 
            // label4
            // 
            label4.Location = new Point(15, 96);
            label4.Name = "label4";
            label4.Size = new Size(185, 13);
            label4.TabIndex = 6;
            label4.Text = "Hasło SQL:";
            // 
            // PasswordTextBox
            // 
            PasswordTextBox.Location = new Point(200, 93);
            PasswordTextBox.Name = "PasswordTextBox";
            PasswordTextBox.Size = new Size(260, 20);
            PasswordTextBox.TabIndex = 7;
            PasswordTextBox.UseSystemPasswordChar = true;
            // 
            // label5
            // 
            label5.Location = new Point(15, 122);
            label5.Name = "label5";
            label5.Size = new Size(185, 13);
            label5.TabIndex = 8;
            label5.Text = "Baza konfiguracyjna:";
            // 
            // ConfigCatalogTextBox
            // 
            ConfigCatalogTextBox.Location = new Point(200, 119);
            ConfigCatalogTextBox.Name = "ConfigCatalogTextBox";
            ConfigCatalogTextBox.Size = new Size(260, 20);
            ConfigCatalogTextBox.TabIndex = 9;
            // 
            // label6
            // 
            label6.Location = new Point(15, 148);
            label6.Name = "label6";
            label6.Size = new Size(185, 13);
            label6.TabIndex = 10;
            label6.Text = "Folder dla plików XML:";
            // 
            // XmlPathTextBox
            // 
            XmlPathTextBox.Location = new Point(200, 145);
            XmlPathTextBox.Name = "XmlPathTextBox";
            XmlPathTextBox.Size = new Size(260, 20);
            XmlPathTextBox.TabIndex = 11;
            // 
            // label7
            // 
            label7.Location = new Point(15, 174);
            label7.Name = "label7";
            label7.Size = new Size(185, 13);
            label7.TabIndex = 12;
            label7.Text = "Symbol dokumentu:";
            // 
            // DocumentTypeTextBox
            // 
            DocumentTypeTextBox.Location = new Point(200, 171);
            DocumentTypeTextBox.Name = "DocumentTypeTextBox";
            DocumentTypeTextBox.Size = new Size(260, 20);
            DocumentTypeTextBox.TabIndex = 13;
            // 
            // label8
            // 
            label8.Location = new Point(15, 200);
            label8.Name = "label8";
            label8.Size = new Size(185, 13);
            label8.TabIndex = 14;
            label8.Text = "Seria dokumentu:";
            // 
            // SeriaTextBox
            // 
            SeriaTextBox.Location = new Point(200, 197);
            SeriaTextBox.Name = "SeriaTextBox";
            SeriaTextBox.Size = new Size(260, 20);
            SeriaTextBox.TabIndex = 15;
            // 
            // label9
            // 
            label9.Location = new Point(15, 226);
            label9.Name = "label9";
            label9.Size = new Size(185, 13);
            label9.TabIndex = 16;
            label9.Text = "Symbol magazynu:";
            // 
            // StorehouseTextBox
            // 
            StorehouseTextBox.Location = new Point(200, 223);
            StorehouseTextBox.Name = "StorehouseTextBox";
            StorehouseTextBox.Size = new Size(260, 20);
            StorehouseTextBox.TabIndex = 17;
            // 
            // label10
            // 
            label10.Location = new Point(15, 252);
            label10.Name = "label10";
            label10.Size = new Size(185, 13);
            label10.TabIndex = 18;
            label10.Text = "Kod operatora:";
            // 
            // OperatorTextBox
            // 
            OperatorTextBox.Location = new Point(200, 249);
            OperatorTextBox.Name = "OperatorTextBox";
            OperatorTextBox.Size = new Size(260, 20);
            OperatorTextBox.TabIndex = 19;
            // 
            // label11
            // 
            label11.Location = new Point(15, 278);
            label11.Name = "label11";
            label11.Size = new Size(185, 13);
            label11.TabIndex = 20;
            label11.Text = "Nazwa stanowiska:";
            // 
            // StationTextBox
            // 
            StationTextBox.Location = new Point(200, 275);
            StationTextBox.Name = "StationTextBox";
            StationTextBox.Size = new Size(260, 20);
            StationTextBox.TabIndex = 21;
            // 
            // label12
            // 
            label12.Location = new Point(15, 304);
            label12.Name = "label12";
            label12.Size = new Size(185, 13);
            label12.TabIndex = 22;
            label12.Text = "Kod kontrahenta domyślnego:";
            // 
            // DefaultContractorCodeTextBox
            // 
            DefaultContractorCodeTextBox.Location = new Point(200, 301);
            DefaultContractorCodeTextBox.Name = "DefaultContractorCodeTextBox";
            DefaultContractorCodeTextBox.Size = new Size(260, 20);
            DefaultContractorCodeTextBox.TabIndex = 23;
            // 
            // label13
            // 
            label13.Location = new Point(15, 330);
            label13.Name = "label13";
            label13.Size = new Size(185, 13);
            label13.TabIndex = 24;
            label13.Text = "Grupa nowych kontrahentów:";
            // 
            // NewContractorGroupTextBox
            // 
            NewContractorGroupTextBox.Location = new Point(200, 327);
            NewContractorGroupTextBox.Name = "NewContractorGroupTextBox";
            NewContractorGroupTextBox.Size = new Size(260, 20);
            NewContractorGroupTextBox.TabIndex = 25;
            // 
            // label14
            // 
            label14.Location = new Point(15, 356);
            label14.Name = "label14";
            label14.Size = new Size(185, 13);
            label14.TabIndex = 26;
            label14.Text = "Atrybut nowego kontrahenta:";
            // 
            // NewContrAttrTextBox
            // 
            NewContrAttrTextBox.Location = new Point(200, 353);
            NewContrAttrTextBox.Name = "NewContrAttrTextBox";
            NewContrAttrTextBox.Size = new Size(260, 20);
            NewContrAttrTextBox.TabIndex = 27;
            // 
            // label15
            // 
            label15.Location = new Point(15, 382);
            label15.Name = "label15";
            label15.Size = new Size(185, 13);
            label15.TabIndex = 28;
            label15.Text = "Wartość atrybutu kontrahenta:";
            // 
            // NewContrAttrValueTextBox
            // 
            NewContrAttrValueTextBox.Location = new Point(200, 379);
            NewContrAttrValueTextBox.Name = "NewContrAttrValueTextBox";
            NewContrAttrValueTextBox.Size = new Size(260, 20);
            NewContrAttrValueTextBox.TabIndex = 29;
            // 
            // label16
            // 
            label16.Location = new Point(15, 408);
            label16.Name = "label16";
            label16.Size = new Size(185, 13);
            label16.TabIndex = 30;
            label16.Text = "Atrybut punktu odbioru:";
            // 
            // DocAttrCollectionPointTextBox
            // 
            DocAttrCollectionPointTextBox.Location = new Point(200, 405);
            DocAttrCollectionPointTextBox.Name = "DocAttrCollectionPointTextBox";
            DocAttrCollectionPointTextBox.Size = new Size(260, 20);
            DocAttrCollectionPointTextBox.TabIndex = 31;
            // 
            // label17
            // 
            label17.Location = new Point(15, 434);
            label17.Name = "label17";
            label17.Size = new Size(185, 13);
            label17.TabIndex = 32;
            label17.Text = "Atrybut sposobu dostawy:";
            // 
            // DocAttrShipmentMethodTextBox
            // 
            DocAttrShipmentMethodTextBox.Location = new Point(200, 431);
            DocAttrShipmentMethodTextBox.Name = "DocAttrShipmentMethodTextBox";
            DocAttrShipmentMethodTextBox.Size = new Size(260, 20);
            DocAttrShipmentMethodTextBox.TabIndex = 33;
            // 
            // label18
            // 
            label18.Location = new Point(15, 460);
            label18.Name = "label18";
            label18.Size = new Size(185, 13);
            label18.TabIndex = 34;
            label18.Text = "Atrybut kodu sposobu dostawy:";
            // 
            // DocAttrShipmentMethodCodeTextBox
            // 
            DocAttrShipmentMethodCodeTextBox.Location = new Point(200, 457);
            DocAttrShipmentMethodCodeTextBox.Name = "DocAttrShipmentMethodCodeTextBox";
            DocAttrShipmentMethodCodeTextBox.Size = new Size(260, 20);
            DocAttrShipmentMethodCodeTextBox.TabIndex = 35;
            // 
            // label19
            // 
            label19.Location = new Point(15, 486);
            label19.Name = "label19";
            label19.Size = new Size(185, 13);
            label19.TabIndex = 36;
            label19.Text = "Szablon opisu dokumentu:";
            // 
            // NoticeTemplateTextBox
            // 
            NoticeTemplateTextBox.Location = new Point(200, 483);
            NoticeTemplateTextBox.Name = "NoticeTemplateTextBox";
            NoticeTemplateTextBox.Size = new Size(260, 20);
            NoticeTemplateTextBox.TabIndex = 37;
            // 
            // label20
            // 
            label20.Location = new Point(15, 512);
            label20.Name = "label20";
            label20.Size = new Size(185, 13);
            label20.TabIndex = 38;
            label20.Text = "Konta (JSON):";
            // 
            // AccountsTextBox
            // 
            AccountsTextBox.Location = new Point(200, 509);
            AccountsTextBox.Name = "AccountsTextBox";
            AccountsTextBox.Size = new Size(260, 20);
            AccountsTextBox.TabIndex = 39;
            // 
            // IntegratedSecurityCheckBox
            // 
            IntegratedSecurityCheckBox.Location = new Point(480, 15);
            IntegratedSecurityCheckBox.Name = "IntegratedSecurityCheckBox";
            IntegratedSecurityCheckBox.Size = new Size(290, 20);
            IntegratedSecurityCheckBox.TabIndex = 40;
            IntegratedSecurityCheckBox.Text = "Logowanie zintegrowane (Windows)";
            IntegratedSecurityCheckBox.UseVisualStyleBackColor = true;
            // 
            // SaveOrdersIntoXmlCheckBox
            // 
            SaveOrdersIntoXmlCheckBox.Location = new Point(480, 41);
            SaveOrdersIntoXmlCheckBox.Name = "SaveOrdersIntoXmlCheckBox";
            SaveOrdersIntoXmlCheckBox.Size = new Size(290, 20);
            SaveOrdersIntoXmlCheckBox.TabIndex = 41;
            SaveOrdersIntoXmlCheckBox.Text = "Zapisuj zamówienia do plików XML";
            SaveOrdersIntoXmlCheckBox.UseVisualStyleBackColor = true;
            // 
            // SaveOrdersIntoDbCheckBox
            // 
            SaveOrdersIntoDbCheckBox.Location = new Point(480, 67);
            SaveOrdersIntoDbCheckBox.Name = "SaveOrdersIntoDbCheckBox";
            SaveOrdersIntoDbCheckBox.Size = new Size(290, 20);
            SaveOrdersIntoDbCheckBox.TabIndex = 42;
            SaveOrdersIntoDbCheckBox.Text = "Zapisuj zamówienia do bazy danych";
            SaveOrdersIntoDbCheckBox.UseVisualStyleBackColor = true;
            // 
            // UnexportAuctionTitleAsDescriptionCheckBox
            // 
            UnexportAuctionTitleAsDescriptionCheckBox.Location = new Point(480, 93);
            UnexportAuctionTitleAsDescriptionCheckBox.Name = "UnexportAuctionTitleAsDescriptionCheckBox";
            UnexportAuctionTitleAsDescriptionCheckBox.Size = new Size(290, 20);
            UnexportAuctionTitleAsDescriptionCheckBox.TabIndex = 43;
            UnexportAuctionTitleAsDescriptionCheckBox.Text = "Nie eksportuj tytułu aukcji jako opisu";
            UnexportAuctionTitleAsDescriptionCheckBox.UseVisualStyleBackColor = true;
            // 
            // ExportReceiverAsBuyerCheckBox
            // 
            ExportReceiverAsBuyerCheckBox.Location = new Point(480, 119);
            ExportReceiverAsBuyerCheckBox.Name = "ExportReceiverAsBuyerCheckBox";
            ExportReceiverAsBuyerCheckBox.Size = new Size(290, 20);
            ExportReceiverAsBuyerCheckBox.TabIndex = 44;
            ExportReceiverAsBuyerCheckBox.Text = "Eksportuj nabywcę jako odbiorcę";
            ExportReceiverAsBuyerCheckBox.UseVisualStyleBackColor = true;
            // 
            // UseContractorCodeCheckBox
            // 
            UseContractorCodeCheckBox.Location = new Point(480, 145);
            UseContractorCodeCheckBox.Name = "UseContractorCodeCheckBox";
            UseContractorCodeCheckBox.Size = new Size(290, 20);
            UseContractorCodeCheckBox.TabIndex = 45;
            UseContractorCodeCheckBox.Text = "Kod kontrahenta z nazwy";
            UseContractorCodeCheckBox.UseVisualStyleBackColor = true;
            // 
            // UseLoginAsContractorCodeCheckBox
            // 
            UseLoginAsContractorCodeCheckBox.Location = new Point(480, 171);
            UseLoginAsContractorCodeCheckBox.Name = "UseLoginAsContractorCodeCheckBox";
            UseLoginAsContractorCodeCheckBox.Size = new Size(290, 20);
            UseLoginAsContractorCodeCheckBox.TabIndex = 46;
            UseLoginAsContractorCodeCheckBox.Text = "Login Allegro jako kod kontrahenta";
            UseLoginAsContractorCodeCheckBox.UseVisualStyleBackColor = true;
            // 
            // UsePluForCodeCheckBox
            // 
            UsePluForCodeCheckBox.Location = new Point(480, 197);
            UsePluForCodeCheckBox.Name = "UsePluForCodeCheckBox";
            UsePluForCodeCheckBox.Size = new Size(290, 20);
            UsePluForCodeCheckBox.TabIndex = 47;
            UsePluForCodeCheckBox.Text = "Kod towaru z pola PLU";
            UsePluForCodeCheckBox.UseVisualStyleBackColor = true;
            // 
            // ReceiverRODetalCheckBox
            // 
            ReceiverRODetalCheckBox.Location = new Point(480, 223);
            ReceiverRODetalCheckBox.Name = "ReceiverRODetalCheckBox";
            ReceiverRODetalCheckBox.Size = new Size(290, 20);
            ReceiverRODetalCheckBox.TabIndex = 48;
            ReceiverRODetalCheckBox.Text = "Dane odbiorcy z zamówienia (RO detal)";
            ReceiverRODetalCheckBox.UseVisualStyleBackColor = true;
            // 
            // MessageLabel
            // 
            MessageLabel.ForeColor = Color.Red;
            MessageLabel.Location = new Point(15, 545);
            MessageLabel.Name = "MessageLabel";
            MessageLabel.Size = new Size(580, 26);
            MessageLabel.TabIndex = 49;
            MessageLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // OkButton
            // 
            OkButton.DialogResult = DialogResult.OK;
            OkButton.Location = new Point(614, 545);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(75, 26);
            OkButton.TabIndex = 50;
            OkButton.Text = "OK";
            OkButton.UseVisualStyleBackColor = true;
            OkButton.Click += new EventHandler(OkButton_Click);
            // 
            // CancelBtn
            // 
            CancelBtn.DialogResult = DialogResult.Cancel;
            CancelBtn.Location = new Point(695, 545);
            CancelBtn.Name = "CancelBtn";
            CancelBtn.Size = new Size(75, 26);
            CancelBtn.TabIndex = 51;
            CancelBtn.Text = "Anuluj";
            CancelBtn.UseVisualStyleBackColor = true;
            // 
            // InvoiceSystemOptimaForm
            // 
            AcceptButton = OkButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = CancelBtn;
            ClientSize = new Size(785, 585);
            Controls.Add(label1);
            Controls.Add(DataSourceTextBox);
            Controls.Add(label2);
            Controls.Add(InitialCatalogTextBox);
            Controls.Add(label3);
            Controls.Add(UserIDTextBox);
            Controls.Add(label4);
            Controls.Add(PasswordTextBox);
            Controls.Add(label5);
            Controls.Add(ConfigCatalogTextBox);
            Controls.Add(label6);
            Controls.Add(XmlPathTextBox);
            Controls.Add(label7);
            Controls.Add(DocumentTypeTextBox);
            Controls.Add(label8);
            Controls.Add(SeriaTextBox);
            Controls.Add(label9);
            Controls.Add(StorehouseTextBox);
            Controls.Add(label10);
            Controls.Add(OperatorTextBox);
            Controls.Add(label11);
            Controls.Add(StationTextBox);
            Controls.Add(label12);
            Controls.Add(DefaultContractorCodeTextBox);
            Controls.Add(label13);
            Controls.Add(NewContractorGroupTextBox);
            Controls.Add(label14);
            Controls.Add(NewContrAttrTextBox);
            Controls.Add(label15);
            Controls.Add(NewContrAttrValueTextBox);
            Controls.Add(label16);
            Controls.Add(DocAttrCollectionPointTextBox);
            Controls.Add(label17);
            Controls.Add(DocAttrShipmentMethodTextBox);
            Controls.Add(label18);
            Controls.Add(DocAttrShipmentMethodCodeTextBox);
            Controls.Add(label19);
            Controls.Add(NoticeTemplateTextBox);
            Controls.Add(label20);
            Controls.Add(AccountsTextBox);
            Controls.Add(IntegratedSecurityCheckBox);
            Controls.Add(SaveOrdersIntoXmlCheckBox);
            Controls.Add(SaveOrdersIntoDbCheckBox);
            Controls.Add(UnexportAuctionTitleAsDescriptionCheckBox);
            Controls.Add(ExportReceiverAsBuyerCheckBox);
            Controls.Add(UseContractorCodeCheckBox);
            Controls.Add(UseLoginAsContractorCodeCheckBox);
            Controls.Add(UsePluForCodeCheckBox);
            Controls.Add(ReceiverRODetalCheckBox);
            Controls.Add(MessageLabel);
            Controls.Add(OkButton);
            Controls.Add(CancelBtn);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "InvoiceSystemOptimaForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Konfiguracja połączenia z Comarch ERP Optima";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
