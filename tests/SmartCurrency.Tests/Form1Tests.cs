/*
 * Drives the SmartCurrency window through its private controls and fields, reached by reflection,
 * against the CurrencyConvertor server that the Server fixture runs as a child mono process for
 * the whole class. The constructor deletes the saved preferences before each test, so each test
 * starts from a window with none unless it restarts the form itself. Message boxes are picked up
 * by a 50 ms timer, recorded as "caption: text" and closed with the reply field, and takeMessages
 * hands them over and clears them. clickWithoutServer stops the server for one click to reach the
 * network error path, then starts it again. Parallel test runs are off for the assembly, so no two
 * tests touch the preferences folder at once.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartCurrency.Tests {
	// the CurrencyConvertor server of stubs/, listening where the program's config points
	public class Server : IDisposable {
		/// <summary>
		/// The running mono child; Start replaces it and Stop ends it.
		/// </summary>
		private Process process;

		public Server() {
			// The tests delete and rewrite the Personal folder below the personal folder, so they
			// refuse to run unless that folder lies under the temporary path.
			if(!Environment.GetFolderPath(Environment.SpecialFolder.Personal).StartsWith(Path.GetTempPath())) {
				throw new InvalidOperationException("The tests write preferences: run them with HOME in a fresh temporary folder.");
			}
			Start();
		}

		public void Start() {
			ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CurrencyConvertor.exe"));
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			process = Process.Start(info);
			// The server writes its "listening at" line only after listener.Start, so waiting for
			// this line means requests can be answered when Start returns.
			process.StandardOutput.ReadLine();
		}

		public void Stop() {
			// Waiting for the exit makes sure the old process is gone before a later Start
			// launches a new one.
			process.Kill();
			process.WaitForExit();
		}

		public void Dispose() {
			Stop();
		}
	}

	/// <summary>
	/// xUnit builds a new instance for every test, so the constructor and Dispose wrap each test,
	/// while the one Server is shared by the class.
	/// </summary>
	public class Form1Tests : IClassFixture<Server>, IDisposable {
		private const string updatePreferences = "Update your preferences!";
		private const string checkNetwork = "Web Service unavailable: Please check your network connectivity!";
		/// <summary>
		/// The folder where the saved CurrencyRates.xml is expected.
		/// </summary>
		private static readonly string preferences = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Personal");
		private Server server;
		private Form1 form;
		private Timer timer;
		/// <summary>
		/// The "caption: text" lines of the answered message boxes, in order.
		/// </summary>
		private ArrayList messages = new ArrayList();
		/// <summary>
		/// The answer given to the next boxes; tests set Cancel, No or Yes before clicks that ask a
		/// question.
		/// </summary>
		private DialogResult reply = DialogResult.OK;

		public Form1Tests(Server server) {
			this.server = server;
			// Removing the folder makes every test begin with no saved preferences.
			if(Directory.Exists(preferences)) Directory.Delete(preferences, true);
		}

		public void Dispose() {
			if(form != null) form.Dispose();
			if(timer != null) timer.Dispose();
		}

		// a new window, as Main opens it; its message boxes are recorded and answered with reply
		private void start() {
			// Disposing the old window first lets a test call start again and see only what the
			// earlier window saved.
			if(form != null) form.Dispose();
			// One timer per test object; a Windows Forms timer keeps ticking while a modal box
			// runs its message loop, so boxes get answered even though the click has not returned.
			if(timer == null) {
				timer = new Timer();
				timer.Interval = 50;
				timer.Tick += new EventHandler(answer);
				timer.Start();
			}
			form = new Form1();
			form.Show();
		}

		private void answer(object sender, EventArgs e) {
			foreach(Form box in Application.OpenForms) {
				// A form counts as a message box only if it has a private msgbox_text field.
				FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if(text != null && box.Visible) {
					messages.Add(box.Text + ": " + text.GetValue(box));
					// Setting DialogResult closes the modal box and makes its call return reply.
					box.DialogResult = reply;
					// One box per tick; a box opened in answer to another is caught on a later
					// tick.
					return;
				}
			}
		}

		private string takeMessages() {
			// Several boxes come back as one "|"-joined string; none gives "".
			string all = String.Join("|", (string[])messages.ToArray(typeof(string)));
			messages.Clear();
			return all;
		}

		private object get(string name) {
			// A field name the form lacks makes GetField return null and this throws.
			return typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private string text(string name) {
			return ((Control)get(name)).Text;
		}

		private void click(string button) {
			((Button)get(button)).PerformClick();
		}

		private void clickWithoutServer(string button) {
			server.Stop();
			try {
				click(button);
			}
			finally {
				// The server restarts even when the click throws, so later tests still reach it.
				server.Start();
			}
		}

		/// <summary>
		/// Switches to the options tab (index 1), picks the code, then presses Add.
		/// </summary>
		private void add(string symbol) {
			((TabControl)get("tabControl1")).SelectedIndex = 1;
			((ComboBox)get("comboBoxCurr")).SelectedItem = symbol;
			click("buttonAdd");
		}

		private double rate(string symbol) {
			// Find uses the Currency table's primary key; a code that was never added gives null
			// and the indexer throws.
			return (double)((DataSet)get("ds")).Tables["Currency"].Rows.Find(symbol)["Rate"];
		}

		/// <summary>
		/// The indices select entries of From and To; -1 leaves them unselected.
		/// </summary>
		private void showConversion(int from, int to, string input) {
			((TabControl)get("tabControl1")).SelectedIndex = 0;
			((ComboBox)get("comboBoxFrom")).SelectedIndex = from;
			((ComboBox)get("comboBoxTo")).SelectedIndex = to;
			((TextBox)get("textBoxValue")).Text = input;
		}

		[Fact]
		public void StartWithoutPreferencesOpensOptions() {
			start();
			Assert.Equal("Initializing list: In order to use this tool, please create your currency prefences", takeMessages());
			Assert.Equal(1, ((TabControl)get("tabControl1")).SelectedIndex);
		}

		[Fact]
		public void OptionsListEveryCurrencySorted() {
			start();
			string[] codes = Enum.GetNames(typeof(WebServiceX.Currency));
			Array.Sort(codes, StringComparer.Ordinal);
			Assert.Equal(164, codes.Length);
			Assert.Equal(codes, (string[])new ArrayList(((ComboBox)get("comboBoxCurr")).Items).ToArray(typeof(string)));
		}

		[Fact]
		public void AddTakesRateFromServiceOnceBaseIsSet() {
			start();
			add("USD");
			Assert.Equal("USD", text("textBoxBase"));
			// While the web service box is unchecked, an added currency keeps rate 0 and the
			// warning shows.
			Assert.Equal(0.0, rate("USD"));
			Assert.Equal(updatePreferences, text("label2"));
			Assert.True(((PictureBox)get("pictureBoxWarning")).Visible);
			((CheckBox)get("checkBoxWS")).Checked = true;
			add("EUR");
			// With base USD and the service on, the rate comes from the server, compared to 10
			// decimal places.
			Assert.Equal(0.79, rate("EUR"), 10);
			takeMessages();
			add("EUR");
			Assert.Equal("Attention please: The currency you selected, already exists in your preferences", takeMessages());
			((ComboBox)get("comboBoxCurr")).SelectedItem = "GBP";
			clickWithoutServer("buttonAdd");
			Assert.Equal(checkNetwork, takeMessages());
			// With the server stopped, the network message appears, yet GBP is still added with
			// rate 0.
			Assert.Equal(0.0, rate("GBP"));
		}

		[Fact]
		public void SetBaseReplacesBaseAndRaisesWarning() {
			start();
			add("USD");
			add("EUR");
			((CheckBox)get("checkBoxWS")).Checked = true;
			// Saving with the service on clears the warning; choosing a new base raises it again.
			click("buttonSave");
			Assert.NotEqual(updatePreferences, text("label2"));
			((ListBox)get("listBoxCurr")).SelectedIndex = 1;
			click("buttonBase");
			Assert.Equal("EUR", text("textBoxBase"));
			Assert.Equal(updatePreferences, text("label2"));
		}

		[Fact]
		public void RemoveDropsCurrencyAndBase() {
			start();
			add("USD");
			add("EUR");
			ListBox list = (ListBox)get("listBoxCurr");
			list.SelectedIndex = 1;
			click("buttonRemove");
			Assert.Single(list.Items);
			takeMessages();
			list.SelectedIndex = 0;
			// Removing the base currency also empties textBoxBase and asks for a new base.
			click("buttonRemove");
			Assert.Empty(list.Items);
			Assert.Equal("", text("textBoxBase"));
			Assert.Equal("Base currency deleted: Please select a new base currency and update your preferences", takeMessages());
		}

		[Fact]
		public void UpdateListAsksForServiceAndSavesRates() {
			start();
			takeMessages();
			click("buttonSave");
			Assert.Equal("Base currency unknown: Please select your preferred base currency", takeMessages());
			add("USD");
			add("EUR");
			string file = Path.Combine(preferences, "CurrencyRates.xml");
			reply = DialogResult.Cancel;
			// Cancel writes no file; No saves without the service, giving the base 1.0 and the
			// others 0 and keeping the warning; Yes checks the box, fetches rates and stores them.
			click("buttonSave");
			Assert.Equal("Web Service unavailable: Web Service access is disabled. Do you want to go online and check the corresponding Check-Box?", takeMessages());
			Assert.False(File.Exists(file));
			reply = DialogResult.No;
			click("buttonSave");
			Assert.True(File.Exists(file));
			Assert.Equal(1.0, rate("USD"));
			Assert.Equal(0.0, rate("EUR"));
			Assert.Equal(updatePreferences, text("label2"));
			reply = DialogResult.Yes;
			click("buttonSave");
			Assert.True(((CheckBox)get("checkBoxWS")).Checked);
			Assert.Equal(0.79, rate("EUR"), 10);
			Assert.Contains("<Rate>0.79</Rate>", File.ReadAllText(file));
			Assert.NotEqual(updatePreferences, text("label2"));
			takeMessages();
			clickWithoutServer("buttonSave");
			Assert.Equal(checkNetwork, takeMessages());
		}

		[Fact]
		public void StartRestoresSavedPreferences() {
			start();
			add("USD");
			((CheckBox)get("checkBoxWS")).Checked = true;
			add("EUR");
			add("KWD");
			click("buttonSave");
			takeMessages();
			// A second window reads the saved file: base, From selection, KWD rate, conversion tab
			// and no boxes.
			start();
			Assert.Equal("USD", text("textBoxBase"));
			Assert.Equal("USD", text("comboBoxFrom"));
			Assert.Equal(0, ((ComboBox)get("comboBoxTo")).SelectedIndex);
			Assert.Equal(0.295, rate("KWD"), 10);
			Assert.NotEqual(updatePreferences, text("label2"));
			Assert.Equal(0, ((TabControl)get("tabControl1")).SelectedIndex);
			Assert.Equal("", takeMessages());
			add("GBP");
			reply = DialogResult.No;
			click("buttonSave");
			// GBP was saved without a rate, so the restored window shows the warning.
			start();
			Assert.Equal(updatePreferences, text("label2"));
		}

		[Fact]
		public void ConvertOfflineUsesStoredRates() {
			start();
			add("USD");
			((CheckBox)get("checkBoxWS")).Checked = true;
			add("EUR");
			add("GBP");
			showConversion(1, 2, "");
			click("buttonConvert");
			// Empty input leaves the result empty and shows no box.
			Assert.Equal("", text("textBoxResult"));
			((TextBox)get("textBoxValue")).Text = "100";
			click("buttonConvert");
			Assert.Equal("68.35", text("textBoxResult"));
			takeMessages();
			((TextBox)get("textBoxValue")).Text = "1OO";
			click("buttonConvert");
			Assert.Equal("Wrong format: Please note, the input should consist of digits", takeMessages());
		}

		[Fact]
		public void ConvertOnlineTakesRatesFromService() {
			start();
			add("USD");
			add("EUR");
			add("GBP");
			showConversion(1, 2, "100");
			((CheckBox)get("checkBoxOff")).Checked = false;
			click("buttonConvert");
			Assert.Equal("68.35", text("textBoxResult"));
			Assert.True(File.Exists(Path.Combine(preferences, "CurrencyRates.xml")));
			takeMessages();
			clickWithoutServer("buttonConvert");
			Assert.Equal(checkNetwork, takeMessages());
		}

		[Fact]
		public void ClearEmptiesInputAndResult() {
			start();
			showConversion(-1, -1, "5");
			((TextBox)get("textBoxResult")).Text = "7";
			click("buttonClear");
			Assert.Equal("", text("textBoxValue"));
			Assert.Equal("", text("textBoxResult"));
		}

		[Fact]
		public void InputPanelOnConversionShortensTabs() {
			start();
			TabControl tabs = (TabControl)get("tabControl1");
			InputPanel panel = (InputPanel)get("inputPanel1");
			tabs.SelectedIndex = 0;
			Assert.True(panel.Enabled);
			// On the conversion tab the input panel is on and the tabs lose the panel's 80 pixels;
			// on the options tab it is off and they take the full height.
			Assert.Equal(form.Bounds.Height - 80, tabs.Height);
			tabs.SelectedIndex = 1;
			Assert.False(panel.Enabled);
			Assert.Equal(form.Bounds.Height, tabs.Height);
		}
	}
}
