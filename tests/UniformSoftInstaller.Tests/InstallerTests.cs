using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace UniformSoftInstaller.Tests
{
	// Each test runs the built program as a user does, then reads what it left in Mono's registry and on disk.
	public class InstallerTests : IDisposable
	{
		private const string Office = @"Software\Microsoft\Office";
		private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public InstallerTests()
		{
			Directory.CreateDirectory(temp);
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree(Office, false);
			Directory.Delete(temp, true);
		}

		private int Run(string args)
		{
			var start = new ProcessStartInfo("mono", "UniformSoftInstaller.exe " + args) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["TMPDIR"] = temp;
			using (var process = Process.Start(start))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		private static void SetDisabledItems(string version, params string[] namesAndPaths)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(Office + @"\" + version + @"\Excel\Resiliency\DisabledItems"))
			{
				for (int i = 0; i < namesAndPaths.Length; i += 2)
				{
					key.SetValue(namesAndPaths[i], new byte[12].Concat(Encoding.Unicode.GetBytes(namesAndPaths[i + 1])).ToArray());
				}
			}
		}

		private static string[] DisabledItems(string version)
		{
			using (var key = Registry.CurrentUser.OpenSubKey(Office + @"\" + version + @"\Excel\Resiliency\DisabledItems"))
			{
				return key.GetValueNames().OrderBy(name => name).ToArray();
			}
		}

		[Fact]
		public void EdpRemovesOnlyTheDisabledUisAndCalendarItems()
		{
			SetDisabledItems("16.0", "uis", @"C:\Program Files\UIS\UISMANAG.dll", "other", @"C:\Program Files\Other\other.dll");
			SetDisabledItems("12.0", "calendar", @"C:\Calendar\CALMANAG.DLL");
			using (var key = Registry.CurrentUser.OpenSubKey(Office + @"\16.0\Excel\Resiliency\DisabledItems", true))
			{
				key.SetValue("text", "CALMANAG.DLL");
			}

			Assert.Equal(0, Run("/edp"));

			Assert.Equal(new[] { "other", "text" }, DisabledItems("16.0"));
			Assert.Empty(DisabledItems("12.0"));
		}
	}
}
