/*
 * A Windows CE form that converts amounts between currencies using rates stored in a one-table
 * DataSet keyed by currency symbol. Each rate is relative to a base currency: the base row holds
 * 1, and a row holding 0 has no fetched rate yet. Rates come from the WebServiceX
 * CurrencyConvertor, whose currency argument is found through a name-to-index table built by
 * reflection over WebServiceX.Currency. The table is saved to an XML file in a Personal or Privat
 * folder. The constructor picks that file, and Form1_Load fills the currency list, binds three
 * views and then reads the file.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Web;
using System.Net;
using System.IO;
using System.Reflection;
using System.Security;
using Microsoft.WindowsCE.Forms;
using System.Windows;

namespace SmartCurrency {
	public class Form1 : System.Windows.Forms.Form {
		
		/// <summary>
		/// Holds the single Currency table; the three views, the load and save handlers and the
		/// convert handler all work on it.
		/// </summary>
		private DataSet ds;

		// constants
		private const string CURRENCY = "Currency";
		private const string SYMBOL = "Sym";
		private const string RATE = "Rate";

		/// <summary>
		/// Maps each three-letter WebServiceX.Currency field name to its position among those
		/// fields; getCurrency casts that position back to the enum.
		/// </summary>
		private Hashtable ht;

		// folder for my currency preferences
		private string currencyXmlFile;
		/// <summary>
		/// Preferred storage folder; checkPrivateFolders falls back to the Privat folder only if
		/// this one is absent and that one exists.
		/// </summary>
		private static readonly string folderPersonal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Personal");
		private static readonly string folderPrivat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Privat");
		private const string currencyStore = @"CurrencyRates.xml";

		// message box headers (titles)
		private const string unavailableWS = "Web Service unavailable"; 
		private const string baseNotSet = "Base currency unknown";
		private const string baseDeleted = "Base currency deleted";
		private const string attentionPlease = "Attention please";
		private const string attentionInitialize = "Initializing list";
		private const string applicationError = "Application error";
		private const string fileError = "File error";
		private const string wrongFormat = "Wrong format";

		// message box text
		private const string messageCheckNetwork = "Please check your network connectivity!";
		private const string checkCheckBoxWS = "Web Service access is disabled. Do you want to go online and check the corresponding Check-Box?";
		private const string messageBaseCurrency = "Please select your preferred base currency";
		private const string messageBaseDeleted = "Please select a new base currency and update your preferences";
		private const string messageCurrencyExists = "The currency you selected, already exists in your preferences";
		private const string messageCreatePreferences = "In order to use this tool, please create your currency prefences";
		private const string messageUpdatePreferences = "Update your preferences!";
		private const string messageMyPreferences = "My preferences (selected currencies)";
		private const string messageCheckYourInput = "Please note, the input should consist of digits";
		private const string messageCheckYourInput2 = "The input provided is too large";
		
		/// <summary>
		/// Three separate views over the same table, so the From combo, the To combo and the list
		/// box each keep their own current position instead of sharing one.
		/// </summary>
		private DataView viewFrom;
		private DataView viewTo;
		private DataView viewBox;

		/// <summary>
		/// The storage path is resolved before the table exists. The Symbol primary key is what
		/// lets Rows.Contains find a currency and makes a duplicate add throw ConstraintException.
		/// </summary>
		public Form1() {
			InitializeComponent();
			checkPrivateFolders();

			ds = new DataSet("MyCurrency");
			DataTable table = new DataTable(CURRENCY);
			table.Columns.Add(SYMBOL, typeof(string));
			table.Columns.Add(RATE, typeof(double));
			DataColumn[] keys = new DataColumn[1];
			keys[0] = table.Columns[SYMBOL];
			table.PrimaryKey = keys;
			ds.Tables.Add(table);
		}
		
#region "designer code"

		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox comboBoxCurr;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.ListBox listBoxCurr;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button buttonSave;
		private System.Windows.Forms.CheckBox checkBoxWS;
		private System.Windows.Forms.TextBox textBoxBase;
		private System.Windows.Forms.Button buttonBase;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.ComboBox comboBoxFrom;
		private System.Windows.Forms.ComboBox comboBoxTo;
		private System.Windows.Forms.TextBox textBoxValue;
		private System.Windows.Forms.TextBox textBoxResult;
		private System.Windows.Forms.Button buttonConvert;
		private System.Windows.Forms.CheckBox checkBoxOff;
		private Microsoft.WindowsCE.Forms.InputPanel inputPanel1;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Button buttonRemove;
		private System.Windows.Forms.PictureBox pictureBoxWarning;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Button buttonClear;

		private System.Windows.Forms.MainMenu mainMenu1;

		protected override void Dispose( bool disposing ) {
			base.Dispose( disposing );
		}

		/// <summary>
		/// Designer layout. Note that both From and To combos route SelectedValueChanged to
		/// comboBoxTo_SelectedValueChanged.
		/// </summary>
		private void InitializeComponent() {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.label7 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.checkBoxOff = new System.Windows.Forms.CheckBox();
			this.buttonConvert = new System.Windows.Forms.Button();
			this.textBoxResult = new System.Windows.Forms.TextBox();
			this.textBoxValue = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.comboBoxTo = new System.Windows.Forms.ComboBox();
			this.comboBoxFrom = new System.Windows.Forms.ComboBox();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.pictureBoxWarning = new System.Windows.Forms.PictureBox();
			this.buttonRemove = new System.Windows.Forms.Button();
			this.buttonBase = new System.Windows.Forms.Button();
			this.textBoxBase = new System.Windows.Forms.TextBox();
			this.checkBoxWS = new System.Windows.Forms.CheckBox();
			this.buttonSave = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.listBoxCurr = new System.Windows.Forms.ListBox();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.comboBoxCurr = new System.Windows.Forms.ComboBox();
			this.inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
			this.buttonClear = new System.Windows.Forms.Button();
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(240, 272);
			this.tabControl1.GotFocus += new System.EventHandler(this.tabControl1_GotFocus);
			this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.buttonClear);
			this.tabPage1.Controls.Add(this.pictureBox1);
			this.tabPage1.Controls.Add(this.label7);
			this.tabPage1.Controls.Add(this.label6);
			this.tabPage1.Controls.Add(this.checkBoxOff);
			this.tabPage1.Controls.Add(this.buttonConvert);
			this.tabPage1.Controls.Add(this.textBoxResult);
			this.tabPage1.Controls.Add(this.textBoxValue);
			this.tabPage1.Controls.Add(this.label5);
			this.tabPage1.Controls.Add(this.label4);
			this.tabPage1.Controls.Add(this.comboBoxTo);
			this.tabPage1.Controls.Add(this.comboBoxFrom);
			this.tabPage1.Location = new System.Drawing.Point(4, 4);
			this.tabPage1.Size = new System.Drawing.Size(232, 246);
			this.tabPage1.Text = "Conversion";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(208, 4);
			this.pictureBox1.Size = new System.Drawing.Size(16, 16);
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(116, 56);
			this.label7.Size = new System.Drawing.Size(48, 16);
			this.label7.Text = "Result:";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(116, 8);
			this.label6.Size = new System.Drawing.Size(72, 16);
			this.label6.Text = "Input: ";
			// 
			// checkBoxOff
			// 
			this.checkBoxOff.Checked = true;
			this.checkBoxOff.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxOff.Location = new System.Drawing.Point(12, 104);
			this.checkBoxOff.Size = new System.Drawing.Size(96, 16);
			this.checkBoxOff.Text = "Stay offline";
			// 
			// buttonConvert
			// 
			this.buttonConvert.Location = new System.Drawing.Point(116, 96);
			this.buttonConvert.Size = new System.Drawing.Size(64, 24);
			this.buttonConvert.Text = "Convert";
			this.buttonConvert.Click += new System.EventHandler(this.buttonConvert_Click);
			// 
			// textBoxResult
			// 
			this.textBoxResult.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
			this.textBoxResult.Location = new System.Drawing.Point(116, 72);
			this.textBoxResult.ReadOnly = true;
			this.textBoxResult.Size = new System.Drawing.Size(96, 20);
			this.textBoxResult.Text = "";
			// 
			// textBoxValue
			// 
			this.textBoxValue.Location = new System.Drawing.Point(116, 24);
			this.textBoxValue.Size = new System.Drawing.Size(96, 20);
			this.textBoxValue.Text = "";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(12, 56);
			this.label5.Size = new System.Drawing.Size(80, 16);
			this.label5.Text = "To:";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(12, 8);
			this.label4.Size = new System.Drawing.Size(100, 16);
			this.label4.Text = "From:";
			// 
			// comboBoxTo
			// 
			this.comboBoxTo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxTo.Location = new System.Drawing.Point(12, 72);
			this.comboBoxTo.Size = new System.Drawing.Size(100, 21);
			this.comboBoxTo.SelectedValueChanged += new System.EventHandler(this.comboBoxTo_SelectedValueChanged);
			// 
			// comboBoxFrom
			// 
			this.comboBoxFrom.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxFrom.Location = new System.Drawing.Point(12, 24);
			this.comboBoxFrom.Size = new System.Drawing.Size(100, 21);
			this.comboBoxFrom.SelectedValueChanged += new System.EventHandler(this.comboBoxTo_SelectedValueChanged);
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.pictureBoxWarning);
			this.tabPage2.Controls.Add(this.buttonRemove);
			this.tabPage2.Controls.Add(this.buttonBase);
			this.tabPage2.Controls.Add(this.textBoxBase);
			this.tabPage2.Controls.Add(this.checkBoxWS);
			this.tabPage2.Controls.Add(this.buttonSave);
			this.tabPage2.Controls.Add(this.label2);
			this.tabPage2.Controls.Add(this.listBoxCurr);
			this.tabPage2.Controls.Add(this.buttonAdd);
			this.tabPage2.Controls.Add(this.label1);
			this.tabPage2.Controls.Add(this.comboBoxCurr);
			this.tabPage2.Location = new System.Drawing.Point(4, 4);
			this.tabPage2.Size = new System.Drawing.Size(232, 246);
			this.tabPage2.Text = "Options";
			// 
			// pictureBoxWarning
			// 
			this.pictureBoxWarning.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxWarning.Image")));
			this.pictureBoxWarning.Location = new System.Drawing.Point(208, 96);
			this.pictureBoxWarning.Size = new System.Drawing.Size(16, 16);
			this.pictureBoxWarning.Visible = false;
			// 
			// buttonRemove
			// 
			this.buttonRemove.Location = new System.Drawing.Point(108, 140);
			this.buttonRemove.Size = new System.Drawing.Size(68, 20);
			this.buttonRemove.Text = "Remove";
			this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
			// 
			// buttonBase
			// 
			this.buttonBase.Location = new System.Drawing.Point(108, 116);
			this.buttonBase.Size = new System.Drawing.Size(68, 20);
			this.buttonBase.Text = "Set base";
			this.buttonBase.Click += new System.EventHandler(this.buttonBase_Click);
			// 
			// textBoxBase
			// 
			this.textBoxBase.Location = new System.Drawing.Point(180, 116);
			this.textBoxBase.Size = new System.Drawing.Size(44, 20);
			this.textBoxBase.Text = "";
			// 
			// checkBoxWS
			// 
			this.checkBoxWS.Location = new System.Drawing.Point(112, 68);
			this.checkBoxWS.Size = new System.Drawing.Size(112, 20);
			this.checkBoxWS.Text = "Use Web Service";
			// 
			// buttonSave
			// 
			this.buttonSave.Location = new System.Drawing.Point(108, 92);
			this.buttonSave.Size = new System.Drawing.Size(92, 20);
			this.buttonSave.Text = "Update list";
			this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular);
			this.label2.Location = new System.Drawing.Point(8, 48);
			this.label2.Size = new System.Drawing.Size(216, 20);
			this.label2.Text = messageMyPreferences;
			// 
			// listBoxCurr
			// 
			this.listBoxCurr.Location = new System.Drawing.Point(8, 68);
			this.listBoxCurr.Size = new System.Drawing.Size(96, 93);
			// 
			// buttonAdd
			// 
			this.buttonAdd.Location = new System.Drawing.Point(108, 20);
			this.buttonAdd.Size = new System.Drawing.Size(68, 20);
			this.buttonAdd.Text = "Add";
			this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular);
			this.label1.Location = new System.Drawing.Point(8, 4);
			this.label1.Size = new System.Drawing.Size(136, 16);
			this.label1.Text = "All available currencies";
			// 
			// comboBoxCurr
			// 
			this.comboBoxCurr.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxCurr.Location = new System.Drawing.Point(8, 20);
			this.comboBoxCurr.Size = new System.Drawing.Size(96, 21);
			this.comboBoxCurr.GotFocus += new System.EventHandler(this.comboBoxCurr_GotFocus);
			// 
			// inputPanel1
			// 
			this.inputPanel1.EnabledChanged += new System.EventHandler(this.inputPanel1_EnabledChanged);
			// 
			// buttonClear
			// 
			this.buttonClear.Location = new System.Drawing.Point(184, 48);
			this.buttonClear.Size = new System.Drawing.Size(28, 20);
			this.buttonClear.Text = "C";
			this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
			// 
			// Form1
			// 
			this.Controls.Add(this.tabControl1);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Text = "Currency ";
			this.GotFocus += new System.EventHandler(this.Form1_GotFocus);
			this.Load += new System.EventHandler(this.Form1_Load);

		}
		#endregion

		static void Main() {
			Application.Run( new Form1() );
		}

		/// <summary>
		/// Adds the chosen currency. Its rate is 1 if it is the base, fetched from the service if
		/// web access is checked and a base is set, and otherwise 0 with the warning raised.
		/// </summary>
		private void buttonAdd_Click(object sender, System.EventArgs e) {
			
			WebServiceX.CurrencyConvertor service = new WebServiceX.CurrencyConvertor();
			DataRow newCurrency = ds.Tables[CURRENCY].NewRow();
			
			//first, initialize the symbol, its a key
			newCurrency[SYMBOL] = comboBoxCurr.SelectedItem.ToString();

			// check whether it exists
			if(!ds.Tables[CURRENCY].Rows.Contains(newCurrency[SYMBOL])) {
				//get the conversion rate from the XML Web Service
				if((checkBoxWS.Checked) && (textBoxBase.Text.Length != 0)) {
					if(comboBoxCurr.SelectedItem.ToString()==textBoxBase.Text) {
						newCurrency[RATE] = 1;
					}
					else {
						try {
							// Asks the service for the rate from the base currency to the new one,
							// passing both through getCurrency.
							newCurrency[RATE] = service.ConversionRate(getCurrency(textBoxBase.Text), getCurrency(comboBoxCurr.SelectedItem.ToString()));
						}
						catch(WebException) {
							MessageBox.Show(messageCheckNetwork, unavailableWS, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
							raiseAttention(true);
							// A rate of 0 marks the row as not yet fetched; Form1_Load re-raises
							// the warning for such rows.
							newCurrency[RATE] = 0;
						}
					}
				}
				else {
					raiseAttention(true);
					newCurrency[RATE] = 0;	
				}
				try {
					ds.Tables[CURRENCY].Rows.Add(newCurrency);
					// When this is the first row, the base field is filled from the list box's
					// current text.
					if(ds.Tables[CURRENCY].Rows.Count==1) textBoxBase.Text = listBoxCurr.Text;
				} 
				catch(ConstraintException) {
					MessageBox.Show(messageCurrencyExists, attentionPlease, MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);
				}
			}
			else {
				MessageBox.Show(messageCurrencyExists, attentionPlease, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			}
			
			// Hides the soft input panel after the Options-page action.
			inputPanel1.Enabled = false;
		}

		/// <summary>
		/// getCurrency depends on ht, so the available currencies are built first. The views are
		/// bound before ReadXml so the loaded rows show up in the combos.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e) {
			initializeAvailableCurrencies();
			//create databinding
			initializeViews();

			if(File.Exists(currencyXmlFile)) {
				try {
					ds.ReadXml(currencyXmlFile);
				}
				catch(SecurityException se) {
					MessageBox.Show(se.Message, applicationError, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
					this.Close();
				}
				if(ds.Tables[CURRENCY].Rows.Count>0) {
					int i=0;
					foreach(DataRow row in ds.Tables[CURRENCY].Rows) {
						// i counts rows in table order and selects the same index in the From
						// combo, which relies on the unsorted view keeping that order. For
						// example, rows EUR 1 and USD 1.08 make EUR the base and select From index
						// 0. If several rows hold 1, the last one wins.
						if(Convert.ToDouble(row[RATE])==1) {
							// this is the base currency
							textBoxBase.Text = row[SYMBOL].ToString();
							comboBoxFrom.SelectedItem = comboBoxFrom.Items[i];
						}
						else if(Convert.ToDouble(row[RATE])==0) {
							// an attention is raised since at least one new currency has been added into the list
							// but the rate was not updated because the web service was not accessed
							raiseAttention(true);
						}
						i = i +1;
					}
					// Needs at least one row, which the Count check above guarantees.
					comboBoxTo.SelectedItem = comboBoxTo.Items[0];
					this.tabControl1.SelectedIndex = 0; 
				}
				else {
					// The file exists but holds no rows, so the user is sent to create
					// preferences, the same as when there is no file.
					activateOptionsPage();
				}
			}
			else {
				activateOptionsPage();
			}
		}
		private void activateOptionsPage() {
			this.tabControl1.SelectedIndex = 1;
			MessageBox.Show(messageCreatePreferences, attentionInitialize, 
				MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
		}
		/// <summary>
		/// true shows the "update preferences" label and the warning icon; false restores the
		/// normal label.
		/// </summary>
		private void raiseAttention(bool activate) {
			label2.Text = activate ? messageUpdatePreferences : messageMyPreferences;
			label2.ForeColor = activate ? Color.DarkCyan : SystemColors.ControlText;
			pictureBoxWarning.Visible = activate;
		}
		private void initializeAvailableCurrencies() {
			// 164 is only an initial capacity; both collections grow as needed.
			ArrayList sortedCurrency = new ArrayList(164);
			this.ht = new Hashtable(164);
					
			Cursor.Current = Cursors.WaitCursor;
		
			comboBoxCurr.Items.Clear();
			Type t = typeof(WebServiceX.Currency);
			int i=0;
			FieldInfo[] info = t.GetFields();
			foreach(FieldInfo fi in info) {
				String name = fi.Name;
				// Only three-letter names are kept. The index i follows field order, while the
				// combo shows the names sorted, so combo position and ht index differ.
				if(name.Length == 3) {
					sortedCurrency.Add(name);
					ht.Add(name, i);
					i = i + 1;
				}
			}

			sortedCurrency.Sort();
			
			for(int k = 0; k < sortedCurrency.Count; k++) {
				comboBoxCurr.Items.Add(sortedCurrency[k]);
			}
			// Requires at least one three-letter field, or Items[0] throws.
			comboBoxCurr.SelectedItem = comboBoxCurr.Items[0];
			comboBoxCurr.Refresh();
			Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Uses an existing Personal folder, then an existing Privat folder, and otherwise creates
		/// Personal. On an IO or access error it shows the message and closes the form, leaving
		/// currencyXmlFile unset.
		/// </summary>
		private void checkPrivateFolders() {
			try {
				if(Directory.Exists(folderPersonal)) 
					currencyXmlFile = Path.Combine(folderPersonal, currencyStore);
				else if(Directory.Exists(folderPrivat)) 
					currencyXmlFile = Path.Combine(folderPrivat, currencyStore);
				else {
					Directory.CreateDirectory(folderPersonal);
					currencyXmlFile = Path.Combine(folderPersonal, currencyStore);
				}
			} catch(IOException ioe) {
				MessageBox.Show(ioe.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				this.Close();
			}
			catch(UnauthorizedAccessException uae) {
				MessageBox.Show(uae.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				this.Close();
			}
		}

		private void initializeViews() {
			this.viewFrom = new DataView(ds.Tables[CURRENCY]);
			this.viewTo = new DataView(ds.Tables[CURRENCY]);
			this.viewBox = new DataView(ds.Tables[CURRENCY]);

			// Items are cleared before binding because a data-bound list cannot also hold manual
			// items. ValueMember Rate makes SelectedValue return the stored rate as a double,
			// which buttonConvert_Click relies on.
			comboBoxFrom.Items.Clear();
			comboBoxFrom.DataSource = this.viewFrom;
			comboBoxFrom.DisplayMember = SYMBOL;
			comboBoxFrom.ValueMember = RATE;
		
			comboBoxTo.Items.Clear();
			comboBoxTo.DataSource = this.viewTo;
			comboBoxTo.DisplayMember = SYMBOL;
			comboBoxTo.ValueMember = RATE;

			listBoxCurr.Items.Clear();
			listBoxCurr.DataSource = this.viewBox;
			listBoxCurr.DisplayMember = SYMBOL;
			listBoxCurr.ValueMember = RATE;
		}

		/// <summary>
		/// A symbol not in ht falls back to 0 cast to the enum.
		/// </summary>
		private WebServiceX.Currency getCurrency(string symbol) {
			int val = 0;
			if(ht.Contains(symbol)) val = (int)ht[symbol];
			return (WebServiceX.Currency)val;
		}

		/// <summary>
		/// Recomputes all rates against the current base and saves them. The prompt's Yes enables
		/// the web service and fetches rates. No saves without fetching, so only the base row
		/// changes (to 1). Cancel aborts.
		/// </summary>
		private void buttonSave_Click(object sender, System.EventArgs e) {
			bool webServiceFlag = false;

			if(textBoxBase.Text.Length == 0) {
				MessageBox.Show(messageBaseCurrency, baseNotSet, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
				return;
			}
			if(!checkBoxWS.Checked) {
				DialogResult res = MessageBox.Show(checkCheckBoxWS, unavailableWS, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				if(res == DialogResult.Cancel) return;
				if(res == DialogResult.Yes) {
					checkBoxWS.Checked = true;
					webServiceFlag = true;
				}
			}
			else webServiceFlag = true;

			Cursor.Current = Cursors.WaitCursor;
			try {
				WebServiceX.CurrencyConvertor service = new WebServiceX.CurrencyConvertor();
				foreach(DataRow row in ds.Tables[CURRENCY].Rows) {
					if(row[SYMBOL].ToString()==textBoxBase.Text) {
						row[RATE]=1;
					}
					else {
						if(webServiceFlag) {
							// Each non-base row gets the rate from the base to itself; the base
							// row is set to 1 above without a call.
							row[RATE] = service.ConversionRate(getCurrency(textBoxBase.Text), getCurrency(row[SYMBOL].ToString()));
						}
					}
				}
				// The file is written only after the loop, so a WebException partway through
				// leaves earlier rows updated in memory but nothing saved.
				ds.WriteXml(currencyXmlFile);
				// The warning stays on when rates were not fetched.
				raiseAttention(!webServiceFlag);
			} 
			catch(WebException) {
				MessageBox.Show(messageCheckNetwork, unavailableWS, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
			catch(IOException ioe) {
				MessageBox.Show(ioe.Message, fileError, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
			catch(SecurityException se) {
				MessageBox.Show(se.Message, applicationError, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				this.Close();
			}
			Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Changing an existing base raises the warning because stored rates stay relative to the
		/// old base until "Update list" is pressed.
		/// </summary>
		private void buttonBase_Click(object sender, System.EventArgs e) {
			if(textBoxBase.Text.Length>0 && listBoxCurr.Text.Length>0) raiseAttention(true);
			textBoxBase.Text = listBoxCurr.Text;
		}

		/// <summary>
		/// The soft input panel is shown on the Conversion tab for typing amounts and hidden on
		/// Options.
		/// </summary>
		private void tabControl1_SelectedIndexChanged(object sender, System.EventArgs e) {
			switch(tabControl1.SelectedIndex) {
				case 0:
					inputPanel1.Enabled = true;
					textBoxValue.Focus();
					break;
				case 1:
					inputPanel1.Enabled = false;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Empty input only refocuses the box. With "Stay offline" checked, the stored rates are
		/// used. Otherwise both rates are fetched against the base, the file is saved, and errors
		/// are reported without stopping the calculation below.
		/// </summary>
		private void buttonConvert_Click(object sender, System.EventArgs e) {
			if(textBoxValue.Text.Length>0) {
				double val = 0;
				try {
					val = Convert.ToDouble(textBoxValue.Text);
				}
				catch(FormatException) {
					MessageBox.Show(messageCheckYourInput, wrongFormat, MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
					textBoxValue.SelectAll();
					return;
				}
				catch(OverflowException oe) {
					MessageBox.Show(oe.Message, wrongFormat, MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
					textBoxValue.SelectAll();
					return;
				}
				
				double formValue1 = 1;
				double formValue2 = 0;
				
				if(checkBoxOff.Checked) {
					// SelectedValue is the bound Rate column, unboxed as a double.
					formValue1 = (double)comboBoxFrom.SelectedValue;
					formValue2 = (double)comboBoxTo.SelectedValue;
				}
				else {
					Cursor.Current = Cursors.WaitCursor;
					try {
						// The positions are saved because assigning SelectedValue below selects
						// whichever item has that rate.
						int x1 = comboBoxFrom.SelectedIndex;
						int x2 = comboBoxTo.SelectedIndex;
						WebServiceX.CurrencyConvertor service = new WebServiceX.CurrencyConvertor();
						if(comboBoxFrom.Text==textBoxBase.Text) {
							formValue1 = 1;
						}
						else formValue1 = service.ConversionRate(getCurrency(textBoxBase.Text), getCurrency(comboBoxFrom.Text));
							
						if(comboBoxTo.Text==textBoxBase.Text) {
							formValue2 = 1;
						}
						else formValue2 = service.ConversionRate(getCurrency(textBoxBase.Text), getCurrency(comboBoxTo.Text));

						comboBoxTo.SelectedValue = formValue2;
						comboBoxTo.SelectedIndex = x2;
						comboBoxFrom.SelectedValue = formValue1;
						comboBoxFrom.SelectedIndex = x1;
						
						ds.WriteXml(currencyXmlFile);
					}
					catch(WebException) {
						MessageBox.Show(messageCheckNetwork, unavailableWS, MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
					}
					catch(IOException ioe) {
						MessageBox.Show(ioe.Message, fileError, MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
					}
					catch(SecurityException se) {
						MessageBox.Show(se.Message, applicationError, MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
					}
					Cursor.Current = Cursors.Default;
				}
				// Both rates are per one unit of base, so the amount is divided by the From rate
				// and multiplied by the To rate. With base EUR, USD 1.10 and GBP 0.85, 100 USD
				// gives 100 × (1/1.10) × 0.85 = 77.27. After a caught error, any rate not fetched
				// keeps its start value: 1 for From, 0 for To.
				double result = val * (1/formValue1) * formValue2;
				textBoxResult.Text = Math.Round(result, 2).ToString();
			}
			textBoxValue.Focus();
		}

		/// <summary>
		/// Removes by list box index, which matches the table row only because viewBox is unsorted.
		/// Removing the base clears the base field and asks for a new one.
		/// </summary>
		private void buttonRemove_Click(object sender, System.EventArgs e) {
			if(listBoxCurr.SelectedIndex < 0) return;
			if(textBoxBase.Text == listBoxCurr.Text) {
				textBoxBase.Text = "";
				MessageBox.Show(messageBaseDeleted, baseDeleted, MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);
			}
			ds.Tables[CURRENCY].Rows.RemoveAt(listBoxCurr.SelectedIndex);
		}

		/// <summary>
		/// Shrinks the tab control by the panel's height while the panel is shown, so the panel
		/// does not cover the controls.
		/// </summary>
		private void inputPanel1_EnabledChanged(object sender, System.EventArgs e) {
			int height = this.Bounds.Height;
			this.tabControl1.Height = inputPanel1.Enabled ? height-inputPanel1.Bounds.Height : height;
		}

		/// <summary>
		/// Shared by both conversion combos; it returns focus to the amount box after a currency
		/// change on the Conversion tab.
		/// </summary>
		private void comboBoxTo_SelectedValueChanged(object sender, System.EventArgs e) {
			if(tabControl1.SelectedIndex==0) textBoxValue.Focus();
		}

		private void tabControl1_GotFocus(object sender, System.EventArgs e) {
			if(tabControl1.SelectedIndex == 0) {
				inputPanel1.Enabled = true;
				textBoxValue.Focus();
			}
		}

		/// <summary>
		/// Re-applies the panel state for the current tab whenever the form regains focus.
		/// </summary>
		private void Form1_GotFocus(object sender, System.EventArgs e) {
			if(tabControl1.SelectedIndex == 0) {
				inputPanel1.Enabled = true;
				textBoxValue.Focus();
			}
			else inputPanel1.Enabled = false;
		}

		private void comboBoxCurr_GotFocus(object sender, System.EventArgs e) {
			inputPanel1.Enabled = true;
		}

		/// <summary>
		/// Clears input and result, then reopens the panel for the next amount.
		/// </summary>
		private void buttonClear_Click(object sender, System.EventArgs e) {
			this.textBoxValue.Text = "";
			this.textBoxResult.Text = "";
			inputPanel1.Enabled = true;
			textBoxValue.Focus();
		}
	}
}
