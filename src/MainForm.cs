using System;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Permissions;
using Microsoft.Win32;

namespace WinInstallDate
{
	/// <summary>
	/// Single window that reads the install date, days since install and product name from HKLM
	/// once, in the constructor, and shows them.
	/// </summary>
	public class MainForm : Form
	{
		private Label dateBox;
		private Button exitButton;
		private LinkLabel johnLornelor;
		private Label title;
		private Label operatingTitle;
		private Label dateLabel;
		private Label note;
		private Label version;
		private Label numDaysBox;
		private Label installLabel;
		private Label designedBy;
		private Label operatingBox;
		private Label decription;
		private string operatingSystem = ""; // Store operating system for later reference

		// Constructor for the form
		public MainForm()
		{
			// Must run before InitializeComponent so the controls are created with visual styles.
			Application.EnableVisualStyles();

			InitializeComponent();

			// Get information from the registry
			getInfo();
		}

		#region Main - the program starts here

		// The main entrypoint for the application.
		[STAThread]
		public static void Main(string[] args)
		{
			// The demand fails when the process lacks full trust, such as when it is started from
			// a network share; the form is then never shown.
			if (checkPerms()) {
				Application.Run(new MainForm());
			}
			else {
				MessageBox.Show("You do not have the correct .NET Framework permissions to run this application. Please see the Readme.txt file for details on running WinInstallDate from a network share.", "When did I install Windows? - Error 102", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		#endregion

		// Function to retrieve the install date and time from the registry
		private void getInfo()
		{
			// Get the OS version and the registry root
			OperatingSystem os = Environment.OSVersion;
			RegistryKey winVersion = Registry.LocalMachine;
			long daysInst = 0;
			uint installSeconds = 0;
			// Create a default DateTime object
			DateTime dateTime = DateTime.Now;

			// If error is found do this.
			try
			{
				// What OS are we on ?
				// On any other platform nothing is read: the date stays at the current time, the
				// day count stays 0 and the OS name stays empty.
				switch (os.Platform)
				{
					// If Win 9x continue on below.
					case PlatformID.Win32Windows:
						// Open registry key, Win 9x
						winVersion = winVersion.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion", false);
						// Get the OS name
						operatingSystem = winVersion.GetValue("ProductName").ToString();
						// Get install data/time in Hex format as array of bytes from registry, Win 9x
						byte[] getVal = (byte[])winVersion.GetValue("FirstInstallDateTime");
						// Close registry key
						winVersion.Close();
						// Starts as null; the first += treats it as empty, so 4 bytes give an
						// 8-character hex string.
						string getResult = null;
						foreach (byte convVal in getVal) {
							getResult += convVal.ToString("X2");
						}
						// Seperate timestamps into date and time components
						string dateHex = getResult.Substring(4, 4);
						// Bytes 0-1 go into timeHex (hour, minute and second) and bytes 2-3 into
						// dateHex (year, month and day). A value shorter than 4 bytes makes
						// Substring throw, which the catch below handles.
						string timeHex = getResult.Substring(0, 4);
						// Rearrange pairs of bytes into proper order using two substrings
						dateHex = dateHex.Substring(2, 2) + dateHex.Substring(0, 2);
						// Each word is stored low byte first, so the pairs are swapped. For
						// example, "3412" becomes "1234".
						timeHex = timeHex.Substring(2, 2) + timeHex.Substring(0, 2);
						// Convert the hex strings to binary
						dateHex = Hex2BinConverter(dateHex);
						// Each 4 hex digits give 16 bits, so the bit offsets below index a
						// 16-character string.
						timeHex = Hex2BinConverter(timeHex);
						// Calculate date
						// (0000000000011111 = DATEADD(SECOND,(B*2),...))
						string seconds = timeHex.Substring(11, 5);
						// Seconds are stored halved, so only even seconds occur. Field 29 gives
						// 58.
						int convSeconds = (Convert.ToInt32(seconds, 2) * 2);
						// (00000111111110000 = DATEADD(MINUTE,B,...))
						string minutes = timeHex.Substring(5, 6);
						int convMinutes = Convert.ToInt32(minutes, 2);
						// (1111100000000000 = DATEADD(HOUR,B,...))
						string hours = timeHex.Substring(0, 5);
						int convHours = Convert.ToInt32(hours, 2);
						// (0000000000011111 = DATEADD(DAY,(B-1),...))
						string days = dateHex.Substring(11, 5);
						int convDays = Convert.ToInt32(days, 2);
						// (0000111100000000 = DATEADD(MONTH,(B-1),...))
						string month = dateHex.Substring(7, 4);
						int convMonths = Convert.ToInt32(month, 2);
						// Upper 7 bits = year (1980-2107 range), (1111111000000000 = DATEADD(YEAR,B,...))
						string years = dateHex.Substring(0, 7);
						// A 7-bit field counted from 1980, giving the range 1980-2107. Field 27
						// gives 2007.
						int convYears = Convert.ToInt32(years, 2) + 1980;
						// Create the date & time string
						dateTime = new DateTime(convYears, convMonths, convDays, convHours, convMinutes, convSeconds);
						break;

					// If WinNT use subsequent code.
					case PlatformID.Win32NT:
						// Open registry key, WinNT
						winVersion = winVersion.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
						// Get the OS name
						operatingSystem = winVersion.GetValue("ProductName").ToString();
						// Get install time in WinNT
						installSeconds = UInt32.Parse(winVersion.GetValue("InstallDate").ToString());
						// Close registry key
						winVersion.Close();
						// InstallDate counts seconds since 1 Jan 1970 UTC. The result is shown in
						// local time.
						dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
						// Add UTC/GMT time, then convert it to local time
						dateTime = dateTime.AddSeconds(installSeconds).ToLocalTime();
						break;
				}

				// Calculate days installed for
				// Integer division drops the part-day, so 1.9 days shows as 1.
				daysInst = (DateTime.Now.Ticks - dateTime.Ticks) / TimeSpan.TicksPerDay;

				// Display information to the user
				if (operatingSystem.ToLower().IndexOf("vista") >= 0) {
					dateBox.Text = dateTime.ToString() + " PST";
				}
				else {
					dateBox.Text = dateTime.ToString();
				}
				// Only exactly 1 takes the singular; 0 shows as "0 days".
				if (daysInst == 1)
					numDaysBox.Text = daysInst + " day";
				else
					numDaysBox.Text = daysInst + " days";
				operatingBox.Text = operatingSystem;
			}
			catch (Exception) {
				// Exit if error finding info
				MessageBox.Show("Unable to determine the Windows install date and time. WinInstallDate has been tested on Windows 98, 98 SE, ME, NT 4.0 (SP6a), 2000, XP, Server 2003 and Vista. If you have one of the listed operating systems ensure you have read access to the Windows registry.", "When did I install Windows? - Error 101", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				// This runs from the constructor, so the process ends before Application.Run shows
				// the form.
				Environment.Exit(1);
			}
		}

		// Function to convert the Hex to Binary
		private string Hex2BinConverter(string input)
		{
			// Variable to store the result
			string output = "";
			// Read each character in input and convert to binary equivalent
			for (int i = 0; i < input.Length; i++) {
				// Store a char as a string
				string strChar = input.Substring(i, 1);
				// Convert the string to a binary equiv
				if (strChar.ToUpper().CompareTo("0") == 0)
					output += "0000";
				else if (strChar.ToUpper().CompareTo("1") == 0)
					output += "0001";
				else if (strChar.ToUpper().CompareTo("2") == 0)
					output += "0010";
				else if (strChar.ToUpper().CompareTo("3") == 0)
					output += "0011";
				else if (strChar.ToUpper().CompareTo("4") == 0)
					output += "0100";
				else if (strChar.ToUpper().CompareTo("5") == 0)
					output += "0101";
				else if (strChar.ToUpper().CompareTo("6") == 0)
					output += "0110";
				else if (strChar.ToUpper().CompareTo("7") == 0)
					output += "0111";
				else if (strChar.ToUpper().CompareTo("8") == 0)
					output += "1000";
				else if (strChar.ToUpper().CompareTo("9") == 0)
					output += "1001";
				else if (strChar.ToUpper().CompareTo("A") == 0)
					output += "1010";
				else if (strChar.ToUpper().CompareTo("B") == 0)
					output += "1011";
				else if (strChar.ToUpper().CompareTo("C") == 0)
					output += "1100";
				else if (strChar.ToUpper().CompareTo("D") == 0)
					output += "1101";
				else if (strChar.ToUpper().CompareTo("E") == 0)
					output += "1110";
				else if (strChar.ToUpper().CompareTo("F") == 0)
					output += "1111";
			}
			// Return the binary equivalent
			return output;
		}

		/// <summary>
		/// Returns false on any exception, not only on a security failure.
		/// </summary>
		private static bool checkPerms()
		{
			try {
				// Perform demand on file permissions to see if the application is fully trusted
				FileIOPermission perms = new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.Write | FileIOPermissionAccess.Append | FileIOPermissionAccess.PathDiscovery, System.IO.Path.GetPathRoot(System.IO.Path.GetTempPath()));
				perms.Demand();
				return (true);
			}
			catch {
				// If there is a problem with permissions return false
				return (false);
			}
		}

		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.decription = new System.Windows.Forms.Label();
			this.operatingBox = new System.Windows.Forms.Label();
			this.designedBy = new System.Windows.Forms.Label();
			this.installLabel = new System.Windows.Forms.Label();
			this.numDaysBox = new System.Windows.Forms.Label();
			this.version = new System.Windows.Forms.Label();
			this.note = new System.Windows.Forms.Label();
			this.dateLabel = new System.Windows.Forms.Label();
			this.operatingTitle = new System.Windows.Forms.Label();
			this.title = new System.Windows.Forms.Label();
			this.johnLornelor = new System.Windows.Forms.LinkLabel();
			this.exitButton = new System.Windows.Forms.Button();
			this.dateBox = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// decription
			// 
			this.decription.Location = new System.Drawing.Point(0, 32);
			this.decription.Name = "decription";
			this.decription.Size = new System.Drawing.Size(280, 23);
			this.decription.TabIndex = 3;
			this.decription.Text = "This program is designed to answer that very question.";
			this.decription.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// operatingBox
			// 
			this.operatingBox.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World);
			this.operatingBox.ForeColor = System.Drawing.Color.Red;
			this.operatingBox.Location = new System.Drawing.Point(0, 176);
			this.operatingBox.Name = "operatingBox";
			this.operatingBox.Size = new System.Drawing.Size(280, 23);
			this.operatingBox.TabIndex = 7;
			this.operatingBox.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// designedBy
			// 
			this.designedBy.Location = new System.Drawing.Point(64, 200);
			this.designedBy.Name = "designedBy";
			this.designedBy.Size = new System.Drawing.Size(72, 23);
			this.designedBy.TabIndex = 9;
			this.designedBy.Text = "Designed by";
			this.designedBy.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// installLabel
			// 
			this.installLabel.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World);
			this.installLabel.Location = new System.Drawing.Point(0, 104);
			this.installLabel.Name = "installLabel";
			this.installLabel.Size = new System.Drawing.Size(280, 23);
			this.installLabel.TabIndex = 5;
			this.installLabel.Text = "Installed for";
			this.installLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// numDaysBox
			// 
			this.numDaysBox.Font = new System.Drawing.Font("Tahoma", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World);
			this.numDaysBox.ForeColor = System.Drawing.Color.Red;
			this.numDaysBox.Location = new System.Drawing.Point(0, 120);
			this.numDaysBox.Name = "numDaysBox";
			this.numDaysBox.Size = new System.Drawing.Size(280, 40);
			this.numDaysBox.TabIndex = 0;
			this.numDaysBox.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// version
			// 
			this.version.Location = new System.Drawing.Point(216, 200);
			this.version.Name = "version";
			this.version.Size = new System.Drawing.Size(64, 23);
			this.version.TabIndex = 11;
			this.version.Text = "Version 1.4";
			this.version.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// note
			// 
			this.note.Cursor = System.Windows.Forms.Cursors.Hand;
			this.note.Image = (System.Drawing.Image)(resources.GetObject("note.Image"));
			this.note.Location = new System.Drawing.Point(198, 55);
			this.note.Name = "note";
			this.note.Size = new System.Drawing.Size(16, 23);
			this.note.TabIndex = 12;
			this.note.Click += new System.EventHandler(this.NoteClick);
			// 
			// dateLabel
			// 
			this.dateLabel.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World);
			this.dateLabel.Location = new System.Drawing.Point(0, 56);
			this.dateLabel.Name = "dateLabel";
			this.dateLabel.Size = new System.Drawing.Size(280, 23);
			this.dateLabel.TabIndex = 4;
			this.dateLabel.Text = "Install Date / Time";
			this.dateLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// operatingTitle
			// 
			this.operatingTitle.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World);
			this.operatingTitle.Location = new System.Drawing.Point(0, 152);
			this.operatingTitle.Name = "operatingTitle";
			this.operatingTitle.Size = new System.Drawing.Size(280, 23);
			this.operatingTitle.TabIndex = 6;
			this.operatingTitle.Text = "Current Operating System";
			this.operatingTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// title
			// 
			this.title.Font = new System.Drawing.Font("Tahoma", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World);
			this.title.Location = new System.Drawing.Point(2, 8);
			this.title.Name = "title";
			this.title.Size = new System.Drawing.Size(280, 23);
			this.title.TabIndex = 2;
			this.title.Text = "When did I install Windows?";
			this.title.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// johnLornelor
			// 
			this.johnLornelor.Location = new System.Drawing.Point(128, 200);
			this.johnLornelor.Name = "johnLornelor";
			this.johnLornelor.TabIndex = 10;
			this.johnLornelor.TabStop = true;
			this.johnLornelor.Text = "Jane Author";
			this.johnLornelor.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.johnLornelor.LinkClicked += new LinkLabelLinkClickedEventHandler(this.JohnLornelorLinkClicked);
			// 
			// exitButton
			// 
			this.exitButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.exitButton.Location = new System.Drawing.Point(8, 200);
			this.exitButton.Name = "exitButton";
			this.exitButton.Size = new System.Drawing.Size(48, 23);
			this.exitButton.TabIndex = 8;
			this.exitButton.Text = "Exit";
			this.exitButton.Click += new System.EventHandler(this.ExitButtonClick);
			// 
			// dateBox
			// 
			this.dateBox.Font = new System.Drawing.Font("Tahoma", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World);
			this.dateBox.ForeColor = System.Drawing.Color.Red;
			this.dateBox.Location = new System.Drawing.Point(0, 72);
			this.dateBox.Name = "dateBox";
			this.dateBox.Size = new System.Drawing.Size(280, 40);
			this.dateBox.TabIndex = 1;
			this.dateBox.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(282, 232);
			this.Controls.Add(this.note);
			this.Controls.Add(this.version);
			this.Controls.Add(this.johnLornelor);
			this.Controls.Add(this.designedBy);
			this.Controls.Add(this.exitButton);
			this.Controls.Add(this.operatingBox);
			this.Controls.Add(this.operatingTitle);
			this.Controls.Add(this.installLabel);
			this.Controls.Add(this.dateLabel);
			this.Controls.Add(this.decription);
			this.Controls.Add(this.title);
			this.Controls.Add(this.dateBox);
			this.Controls.Add(this.numDaysBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "When did I install Windows?";
			this.ResumeLayout(false);

		}

		private void ExitButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void JohnLornelorLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start("http://www.author-site.example/wininstalldate.htm");
		}

		private void NoteClick(object sender, EventArgs e)
		{
			// This is a case-insensitive substring test on the product name. It must match the
			// test used when the date text was set, so the note agrees with the " PST" suffix.
			if (operatingSystem.ToLower().IndexOf("vista") >= 0) {
				MessageBox.Show("Please note that in Microsoft Windows Vista the install date and time is recorded in PST in the Windows registry. This is calculated from your systems date, time, regional settings and any day light saving at the time Windows was installed. This is different to previous versions of Windows where the install date and time recorded is the same as that set by the user during the Windows install.", "Install Date / Time Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else {
				MessageBox.Show("Please remember that the install date and time displayed is based on your systems date,\ntime, regional settings and any day light saving at the time Windows was installed.", "Install Date / Time Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
	}
}
