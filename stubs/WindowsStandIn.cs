// A stand-in for Windows, the host these machines lack, and no part of the program: it makes Mono
// report a Windows platform, so that MainForm reads HKLM, which Mono's own file-backed registry
// serves from MONO_REGISTRY_PATH (a sample is in stubs/registry), and then starts the program.
using System;
using System.Reflection;
using System.Windows.Forms;

namespace WinInstallDate
{
	public static class WindowsStandIn
	{
		// Mono caches Environment.OSVersion in this field.
		private static readonly FieldInfo os = typeof(Environment).GetField("os", BindingFlags.NonPublic | BindingFlags.Static);

		// Starts the program as on Windows NT, or as on Windows 9x when the first argument is 9x.
		[STAThread]
		public static void Main(string[] args)
		{
			OperatingSystem mono = Pretend(args.Length > 0 && args[0] == "9x" ? PlatformID.Win32Windows : PlatformID.Win32NT);
			// Mono's WinForms can't draw a MessageBox, such as the note's, while the platform says Windows.
			EventHandler restore = null;
			restore = delegate {
				Application.Idle -= restore;
				Restore(mono);
			};
			Application.Idle += restore;
			MainForm.Main(args);
		}

		// Makes Environment.OSVersion report the platform and returns Mono's own value.
		public static OperatingSystem Pretend(PlatformID platform)
		{
			// The first control picks Mono's WinForms driver: it must see Mono's own platform.
			new Control().Dispose();
			OperatingSystem mono = Environment.OSVersion;
			os.SetValue(null, new OperatingSystem(platform, mono.Version));
			return mono;
		}

		public static void Restore(OperatingSystem mono)
		{
			os.SetValue(null, mono);
		}
	}
}
