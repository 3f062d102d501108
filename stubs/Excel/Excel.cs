// Stand-in for Excel's automation object "Excel.Application": not Excel, only the members that UniformSoftInstaller calls.
// Its add-ins are kept in the current user's registry, so that one run sees what an earlier run did, as in Excel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Excel
{
	public class Application
	{
		public Workbooks Workbooks { get; } = new Workbooks();

		public Workbooks workbooks
		{
			get { return Workbooks; }
		}

		public string LibraryPath
		{
			// Creates the folder on first read, under the local application data folder, whereas
			// Excel only reports its own library path.
			get { return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Excel", "Library")).FullName; }
		}

		public AddIns addins { get; } = new AddIns();

		public ComAddIns ComAddins
		{
			get { return new ComAddIns(); }
		}

		/// <summary>
		/// Does nothing here, whereas Excel's Quit closes the application.
		/// </summary>
		public void quit()
		{
		}
	}

	public class Workbooks : IEnumerable
	{
		private readonly List<Workbook> list = new List<Workbook>();

		public int count
		{
			get { return list.Count; }
		}

		public Workbook Add()
		{
			var workbook = new Workbook();
			list.Add(workbook);
			return workbook;
		}

		public Workbook add()
		{
			return Add();
		}

		public IEnumerator GetEnumerator()
		{
			return list.GetEnumerator();
		}
	}

	public class Workbook
	{
		/// <summary>
		/// Ignores saveChanges and closes nothing, unlike Excel's Workbook.Close.
		/// </summary>
		public void close(bool saveChanges)
		{
		}
	}

	// The add-in list: a value per add-in path in this key, 1 when installed.
	public class AddIns : IEnumerable
	{
		internal const string Key = @"Software\Microsoft\Office\16.0\Excel\Add-in Manager";

		public AddIn add(string filename, bool copyFile)
		{
			var addIn = new AddIn(filename);
			// on the list, as it was
			addIn.Installed = addIn.Installed;
			return addIn;
		}

		public IEnumerator GetEnumerator()
		{
			using (var key = Registry.CurrentUser.OpenSubKey(Key))
			{
				return (key?.GetValueNames() ?? new string[0]).Select(name => new AddIn(name)).ToList().GetEnumerator();
			}
		}
	}

	public class AddIn
	{
		public AddIn(string fullname)
		{
			this.fullname = fullname;
		}

		public string fullname { get; }

		public string name
		{
			get { return fullname.Substring(fullname.LastIndexOfAny(new[] { '\\', '/' }) + 1); }
		}

		public bool Installed
		{
			get { return Equals(Registry.GetValue(@"HKEY_CURRENT_USER\" + AddIns.Key, fullname, 0), 1); }
			set { Registry.SetValue(@"HKEY_CURRENT_USER\" + AddIns.Key, fullname, value ? 1 : 0); }
		}
	}

	// COM add-ins, where Office registers them: a key per ProgID, values Description and LoadBehavior (3 when connected).
	public class ComAddIns
	{
		private const string Key = @"Software\Microsoft\Office\Excel\Addins";
		private readonly string[] progIds;

		public ComAddIns()
		{
			using (var key = Registry.CurrentUser.OpenSubKey(Key))
			{
				progIds = key?.GetSubKeyNames() ?? new string[0];
			}
		}

		public int count
		{
			get { return progIds.Length; }
		}

		public ComAddIn this[int index]
		{
			get { return new ComAddIn(@"HKEY_CURRENT_USER\" + Key + @"\" + progIds[index - 1]); }
		}
	}

	public class ComAddIn
	{
		private readonly string key;

		public ComAddIn(string key)
		{
			this.key = key;
		}

		public string description
		{
			get { return (string)Registry.GetValue(key, "Description", ""); }
		}

		public bool Connect
		{
			get { return Equals(Registry.GetValue(key, "LoadBehavior", 0), 3); }
		}

		public bool connect
		{
			set { Registry.SetValue(key, "LoadBehavior", value ? 3 : 2); }
		}
	}
}
