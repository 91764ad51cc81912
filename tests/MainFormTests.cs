/*
 * Checks MainForm against a throwaway Mono registry. Each case writes ProductName and an
 * install-date value under HKLM, makes the runtime report Windows NT or 9x only while the form is
 * built, then reads the text of the form's named controls. The registry path is set before any
 * test touches the registry and deleted after the fixture. One test runs the program as its own
 * process and drives its window with xdotool; another clicks the note and uses a timer to catch
 * the message box it opens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;

namespace WinInstallDate
{
	[TestFixture]
	public class MainFormTests
	{
		private const string NtKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
		private static readonly DateTime installed = new DateTime(2004, 11, 9, 11, 33, 20); // UTC, InstallDate 1100000000
		private string registry;

		[TestFixtureSetUp]
		public void UseTemporaryRegistry()
		{
			// Mono reads it when the process first touches the registry, so the system's is never written.
			registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
		}

		[TestFixtureTearDown]
		public void RemoveTemporaryRegistry()
		{
			// The directory may be absent if no test wrote to the registry, and Directory.Delete
			// would throw on it.
			if (Directory.Exists(registry)) {
				Directory.Delete(registry, true);
			}
		}

		// Writes the values, then builds the form as the stand-in starts it on that platform.
		private static MainForm Open(PlatformID platform, string key, string productName, string dateName, object date)
		{
			RegistryKey values = Registry.LocalMachine.CreateSubKey(key);
			values.SetValue("ProductName", productName);
			values.SetValue(dateName, date);
			// The platform is faked only after the values are written, and the finally restores it
			// even when the constructor throws, so later tests see Mono's own platform.
			OperatingSystem mono = WindowsStandIn.Pretend(platform);
			try {
				return new MainForm();
			}
			finally {
				WindowsStandIn.Restore(mono);
			}
		}

		private static MainForm OpenNt(string productName, DateTime installDate)
		{
			// The value is whole seconds since the Unix epoch, taken from a UTC time, and the int
			// cast drops any fraction.
			return Open(PlatformID.Win32NT, NtKey, productName, "InstallDate", (int)(installDate - new DateTime(1970, 1, 1)).TotalSeconds);
		}

		private static string Text(MainForm form, string name)
		{
			// Controls[name] looks only among the form's direct children and returns null for an
			// unknown name, so a renamed control fails with a NullReferenceException, not an
			// assertion.
			return form.Controls[name].Text;
		}

		[Test]
		public void FormIsBuiltFromItsResources()
		{
			using (MainForm form = new MainForm()) {
				Assert.IsNotNull(((Label)form.Controls["note"]).Image);
				Assert.IsNotNull(form.Icon);
			}
		}

		[Test, Timeout(60000)]
		public void ProgramStartsFromItsMainAndExitClosesIt()
		{
			Process program = Process.Start("mono", typeof(MainForm).Assembly.Location);
			try {
				// With --sync, xdotool waits until a visible window with exactly this title
				// exists, so the output is non-empty once the form shows; the test's Timeout
				// bounds the wait.
				Assert.IsNotEmpty(Xdotool("search --sync --onlyvisible --name \"^When did I install Windows\\?$\""));
				// %1 is the first window the search found, and clicking at 5,5 inside the Exit
				// button's window presses it.
				Xdotool("search --sync --onlyvisible --name ^Exit$ mousemove --window %1 5 5 click 1");
				Assert.IsTrue(program.WaitForExit(20000));
				Assert.AreEqual(0, program.ExitCode);
			}
			finally {
				if (!program.HasExited) {
					program.Kill();
				}
			}
		}

		private static string Xdotool(string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo("xdotool", arguments);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process xdotool = Process.Start(start);
			// The output is read to its end before WaitForExit, so xdotool can't block on a full
			// pipe.
			string output = xdotool.StandardOutput.ReadToEnd();
			xdotool.WaitForExit();
			return output;
		}

		[Test]
		public void WindowsNtShowsInstallDateDaysAndProductName()
		{
			// Tokyo is 9 hours ahead of UTC, with no daylight saving.
			string zone = Environment.GetEnvironmentVariable("TZ");
			Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
			// The cached local zone is cleared so that the new TZ takes effect: for example,
			// 11:33:20 UTC then shows as 20:33:20.
			TimeZoneInfo.ClearCachedData();
			try {
				MainForm form = OpenNt("Microsoft Windows XP", installed);
				Assert.AreEqual(new DateTime(2004, 11, 9, 20, 33, 20).ToString(), Text(form, "dateBox"));
				Assert.AreEqual((DateTime.UtcNow - installed).Days + " days", Text(form, "numDaysBox"));
				Assert.AreEqual("Microsoft Windows XP", Text(form, "operatingBox"));
			}
			finally {
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
			}
		}

		[Test]
		public void Windows9xDecodesFirstInstallDateTime()
		{
			MainForm form = Open(PlatformID.Win32Windows, @"Software\Microsoft\Windows\CurrentVersion", "Microsoft Windows 98", "FirstInstallDateTime", new byte[] { 0x9D, 0x63, 0x6A, 0x36 });
			Assert.AreEqual(new DateTime(2007, 3, 10, 12, 28, 58).ToString(), Text(form, "dateBox"));
			Assert.AreEqual("Microsoft Windows 98", Text(form, "operatingBox"));
		}

		[Test]
		public void VistaInAnyCaseAddsPst()
		{
			// The two product names differ in the case of Vista, so both lines together show that
			// the match ignores case.
			Assert.AreEqual(installed.ToLocalTime() + " PST", Text(OpenNt("Windows VISTA (TM) Business", installed), "dateBox"));
			Assert.AreEqual(installed.ToLocalTime() + " PST", Text(OpenNt("Windows Vista (TM) Ultimate", installed), "dateBox"));
		}

		[Test]
		public void OnlyExactlyOneDayIsSingular()
		{
			// 12, 36 and 60 hours fall mid-way through day counts 0, 1 and 2, away from the day
			// boundaries.
			Assert.AreEqual("0 days", Text(OpenNt("Windows XP", DateTime.UtcNow.AddHours(-12)), "numDaysBox"));
			Assert.AreEqual("1 day", Text(OpenNt("Windows XP", DateTime.UtcNow.AddHours(-36)), "numDaysBox"));
			Assert.AreEqual("2 days", Text(OpenNt("Windows XP", DateTime.UtcNow.AddHours(-60)), "numDaysBox"));
		}

		// Clicks the note and returns the text of the box it opens, which it closes.
		private static string ClickNote(MainForm form)
		{
			string shown = null;
			// This timer ticks on this thread's message loop, which the modal box keeps running,
			// so the tick can find the box while OnClick is still blocked inside it.
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate {
				foreach (Form box in Application.OpenForms) {
					if (box.Text == "Install Date / Time Information") {
						shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
						timer.Stop();
						box.Close();
						break;
					}
				}
			};
			timer.Start();
			// OnClick is protected, so it is invoked through reflection; the call returns only
			// after the tick has closed the box.
			typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.Controls["note"], new object[] { EventArgs.Empty });
			timer.Dispose();
			return shown;
		}

		[Test]
		public void NoteExplainsTheDateForVistaAndOthers()
		{
			StringAssert.StartsWith("Please note that in Microsoft Windows Vista", ClickNote(OpenNt("Windows Vista (TM) Business", installed)));
			StringAssert.StartsWith("Please remember that the install date", ClickNote(OpenNt("Microsoft Windows XP", installed)));
		}
	}
}
