/*
 * Every test gets its own temp folder, which the program receives as TMPDIR. Each test seeds the
 * current user's Office keys and Excel's library folder before running the program, then checks
 * the registry values and files it left. Dispose deletes the Office key tree, the temp folder and
 * the library folder, so no test sees another's state.
 */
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
		private const string Helper = "UniformInvoiceSoftwareHelper";
		/// <summary>
		/// This is the folder the Excel object reports as LibraryPath, so tests can seed and read
		/// installed add-in files there.
		/// </summary>
		private static readonly string Library = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Excel", "Library");
		/// <summary>
		/// A fresh folder per test instance; passed as TMPDIR, it is where the program looks for
		/// the helper file, since Mono's temp path follows that variable.
		/// </summary>
		private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public InstallerTests()
		{
			Directory.CreateDirectory(temp);
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree(Office, false);
			Directory.Delete(temp, true);
			if (Directory.Exists(Library))
			{
				Directory.Delete(Library, true);
			}
		}

		// 1 when the Excel stand-in has the add-in installed, 0 when not
		private static object AddIn(string fullname)
		{
			// CreateSubKey makes sure the key exists; an add-in that was never registered has no
			// value and reads as null, not 0.
			using (var key = Registry.CurrentUser.CreateSubKey(Office + @"\16.0\Excel\Add-in Manager"))
			{
				return key.GetValue(fullname);
			}
		}

		private int Run(string args)
		{
			var start = new ProcessStartInfo("mono", "UniformSoftInstaller.exe " + args) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
			// MONO_IOMAP=all lets Mono accept the backslash separators and case differences in the
			// Windows-style paths the installer builds.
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
					// Each value is 12 zero bytes followed by the UTF-16 path, the layout
					// RemoveDisabledEntry skips and decodes.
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
				// A string value containing CALMANAG.DLL must be kept, since only binary values
				// are decoded.
				key.SetValue("text", "CALMANAG.DLL");
			}

			Assert.Equal(0, Run("/edp"));

			Assert.Equal(new[] { "other", "text" }, DisabledItems("16.0"));
			Assert.Empty(DisabledItems("12.0"));
		}

		[Theory]
		[InlineData(Helper + ".xlam")]
		[InlineData(Helper + ".xla")]
		public void InstallReplacesTheOlderHelperWithTheOneInTheTempFolder(string fileName)
		{
			// An older helper under another name, registered as installed, is the copy the
			// installer must replace.
			string older = Path.Combine(Directory.CreateDirectory(Library).FullName, Helper + "-1.0.xla");
			File.WriteAllText(older, "older");
			using (var key = Registry.CurrentUser.CreateSubKey(Office + @"\16.0\Excel\Add-in Manager"))
			{
				key.SetValue(older, 1);
			}
			File.WriteAllText(Path.Combine(temp, fileName), "new");

			Assert.Equal(0, Run(""));

			Assert.Equal("new", File.ReadAllText(Path.Combine(Library, fileName)));
			// Excel's add-in list is keyed by full path, and the installer joins the library
			// folder and file name with a backslash.
			Assert.Equal(1, AddIn(Library + @"\" + fileName));
			Assert.Equal(0, AddIn(older));
			Assert.False(File.Exists(older));
		}

		[Fact]
		public void UninstallDisablesAndDeletesTheInstalledHelper()
		{
			File.WriteAllText(Path.Combine(temp, Helper + ".xlam"), "new");
			// Installs first, so the removal branch has an add-in to find.
			Assert.Equal(0, Run(""));

			Assert.Equal(0, Run("/uninstall"));

			Assert.Equal(0, AddIn(Library + @"\" + Helper + ".xlam"));
			Assert.False(File.Exists(Path.Combine(Library, Helper + ".xlam")));
		}

		[Fact]
		public void UninstallSetsTheUisAndCalendarComAddInsToStartWithExcel()
		{
			string[] progIds = { "uis.connect", "OKEXLCAL.Connect", "Other.Connect" };
			string[] descriptions = { "Uniform Invoice Software", "Pop-up Excel Calendar", "Other" };
			for (int i = 0; i < progIds.Length; i++)
			{
				using (var key = Registry.CurrentUser.CreateSubKey(Office + @"\Excel\Addins\" + progIds[i]))
				{
					key.SetValue("Description", descriptions[i]);
					key.SetValue("LoadBehavior", 2);
				}
			}

			Assert.Equal(0, Run("/uninstall"));

			// LoadBehavior 3 means connected; Other.Connect matches neither description and stays
			// at 2.
			Assert.Equal(new object[] { 3, 3, 2 }, progIds.Select(progId => Registry.CurrentUser.OpenSubKey(Office + @"\Excel\Addins\" + progId).GetValue("LoadBehavior")));
		}
	}
}
