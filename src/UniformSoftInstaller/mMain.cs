/*
 * Sets up the invoice software's Excel add-ins according to command-line switches. Main first
 * deletes matching entries from Excel's per-version disabled-items lists and reads two COM
 * add-ins' LoadBehavior. It then connects those COM add-ins through one Excel automation object.
 * Last, unless /edp is given, it installs or removes the helper add-in through another automation
 * object. Failures in the registry steps are swallowed; only a failure of the helper step reaches
 * the user.
 */
using System;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace UniformSoftInstaller
{
    internal sealed class mMain
	{
		private const string APP_TITLE = "Uniform Invoice Software Setup Program";

		[STAThread]
		public static void Main()
		{
			var args = Environment.GetCommandLineArgs();

			bool bInstall = true;
			bool fPromptBeforeEnablingProgram = true;
			// Element 0 is the program path, so switches start at index 1; they match
			// case-insensitively and only clear flags, so their order and repeats make no
			// difference.
			for (int i = 1, loopTo = args.Length - 1; i <= loopTo; i++)
			{
				if (Strings.StrComp(args[i], "/edp", CompareMethod.Text) == 0)
				{
					bInstall = false;
				}
				else if (Strings.StrComp(args[i], "/uninstall", CompareMethod.Text) == 0)
				{
					// This one flag drives two steps: SetStartUpCheckbox then connects without
					// asking, and InstallUISHelper receives false and takes its removal branch.
					fPromptBeforeEnablingProgram = false;
				}
			}

			try
			{
				// The empty catches let the later steps run even when the registry cannot be read.
				RemoveDisabledEntry();
			}
			catch (Exception ex)
			{
			}

			try
			{
				CheckLoadBehavior();
			}
			catch (Exception ex)
			{
			}
			SetStartUpCheckbox(fPromptBeforeEnablingProgram);

			if (bInstall)
			{
				try
				{
					InstallUISHelper(fPromptBeforeEnablingProgram);
				}
				catch (Exception ex)
				{
					Interaction.MsgBox("Error on installing Uniform Invoice Software helper addin.\r\n\r\n" + ex.Message, Microsoft.VisualBasic.MsgBoxStyle.Exclamation, APP_TITLE);
				}
			}
		}

		/// <summary>
		/// When bInstall is true, copies the helper from the temp folder into Excel's library
		/// folder and installs it, replacing the first add-in whose name contains the helper name.
		/// When it is false, uninstalls that add-in and deletes its file.
		/// </summary>
		private static void InstallUISHelper(bool bInstall)
		{
			const string addinName = @"UniformInvoiceSoftwareHelper";
			dynamic objExcel = Interaction.CreateObject("Excel.Application", "");
			// Open an blank spreadsheet to load objExcel.LibraryPath.
			objExcel.Workbooks.Add();
			// this is path where "UniformInvoiceSoftwareHelper.xlam" should be installed to
			string installLocation = objExcel.LibraryPath;
			if (Strings.Right(installLocation, 1) != @"\")
			{
				installLocation = installLocation + @"\";
			}

			if (bInstall)
			{
				string path = My.MyProject.Computer.FileSystem.SpecialDirectories.Temp;
				if (Strings.Right(path, 1) != @"\")
				{
					path = path + @"\";
				}

				string fileName = addinName + ".xlam";
				path = path + fileName;
				// The .xlam is preferred; otherwise dropping the last character tries the .xla,
				// e.g. UniformInvoiceSoftwareHelper.xlam becomes UniformInvoiceSoftwareHelper.xla.
				if (!My.MyProject.Computer.FileSystem.FileExists(path))
				{
					fileName = addinName + ".xla";
					path = Strings.Left(path, Strings.Len(path) - 1);
				}

				if (!My.MyProject.Computer.FileSystem.FileExists(path))
				{
					Interaction.MsgBox("Cannot find the helper addin for Uniform Invoice Software.", Microsoft.VisualBasic.MsgBoxStyle.Critical, APP_TITLE);
					foreach (var wb in objExcel.Workbooks)
						wb.close(false);
					objExcel.quit();
					return;
				}

				// Only the first case-insensitive match is handled, so a copy such as
				// UniformInvoiceSoftwareHelper-1.0.xla is uninstalled and its file deleted; a
				// failed delete is ignored.
				foreach (var oAddIn in objExcel.addins)
				{
					if (Strings.InStr((string)oAddIn.name, addinName, CompareMethod.Text) != 0)
					{
						// disable the addin
						oAddIn.Installed = false;
						try
						{
							// remove the installed addin from disk
							My.MyProject.Computer.FileSystem.DeleteFile((string)oAddIn.fullname);
						}
						catch (Exception ex)
						{
						}

						break;
					}
				}

				dynamic newAddIn = null;
				if (objExcel.workbooks.count == 0)
				{
					objExcel.workbooks.add();
				}

				try
				{
					// The file is copied first, overwriting any old copy, so the add-in is added
					// with copyFile false from its final path.
					My.MyProject.Computer.FileSystem.CopyFile(path, installLocation + fileName, true);
					newAddIn = objExcel.addins.add(installLocation + fileName, false);
					newAddIn.Installed = true;
				}
				finally
				{
					// Runs even when the copy or install throws, so Excel is quit before the
					// exception reaches the message box in Main.
					foreach (var wb in objExcel.Workbooks)
						wb.close(false);
					if (objExcel is not null)
					{
						objExcel.quit();
					}
				}
			}
			else
			{
				// The file is deleted only after Excel has quit, and only when a match was found
				// and the file exists; with no match the path stays empty.
				string oldAddinPath = "";
				foreach (var oAddIn in objExcel.addins)
				{
					if (Strings.InStr((string)oAddIn.name, addinName, CompareMethod.Text) != 0)
					{
						oldAddinPath = oAddIn.fullname;
						// disable the addin
						oAddIn.Installed = false;
						break;
					}
				}

				foreach (var wb in objExcel.Workbooks)
					wb.close(false);
				objExcel.quit();

				if (oldAddinPath != "" && My.MyProject.Computer.FileSystem.FileExists(oldAddinPath))
				{
					try
					{
						My.MyProject.Computer.FileSystem.DeleteFile(oldAddinPath);
					}
					catch (Exception ex)
					{
					}
				}
			}
		}
		/// <summary>
		/// Opens each COM add-in's key for writing and reads LoadBehavior, taking 3 when the value
		/// is missing. A missing key gives null and is skipped, and a non-numeric value throws into
		/// the empty catch.
		/// </summary>
		private static void CheckLoadBehavior()
		{
			string[] addins = new string[] { "uis.connect", "OKEXLCAL.Connect" };
			string keyBase = @"Software\Microsoft\Office\Excel\Addins\<x>";

			for (int i = 0, loopTo = Information.UBound(addins, 1); i <= loopTo; i++)
			{
				var strSubKeyName = Strings.Replace(keyBase, "<x>", addins[i], 1, -1, CompareMethod.Text);
				RegistryKey objSubKey = null;
				try
				{
					objSubKey = Registry.CurrentUser.OpenSubKey(strSubKeyName, writable: true);
					if (objSubKey is not null)
					{
						double dblLoadBehavior = Conversions.ToLong(objSubKey.GetValue("LoadBehavior", 3));

						objSubKey.Close();
					}
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// Scans each listed Office version's DisabledItems key and deletes the values whose data
		/// names UISMANAG.dll or calmanag.dll; a key that is missing or fails to open is skipped.
		/// </summary>
		private static void RemoveDisabledEntry()
		{
			string keyBase = @"Software\Microsoft\Office\<x>\Excel\Resiliency\DisabledItems";
			string[] versions = new string[] { "9.0", "10.0", "11.0", "12.0", "14.0", "15.0", "16.0", "17.0", "18.0", "19.0" };
			string[] strRemoveItems = new string[] { "UISMANAG.dll", "calmanag.dll" };

			for (int i = 0, loopTo = Information.UBound(versions, 1); i <= loopTo; i++)
			{
				// Count 1 replaces only the first <x>, e.g.
				// Software\Microsoft\Office\16.0\Excel\Resiliency\DisabledItems.
				var strSubKeyName = Strings.Replace(keyBase, "<x>", versions[i], 1, 1, CompareMethod.Text);
				RegistryKey objSubKey = null;

				try
				{
					objSubKey = Registry.CurrentUser.OpenSubKey(strSubKeyName, writable: true);
				}
				catch (Exception ex)
				{
				}

				if (objSubKey is not null)
				{
					try
					{
						string strDeleteValueNames = "";
						string fileName;
						byte[] rawData;

						foreach (var valueName in objSubKey.GetValueNames())
						{
							try
							{
								// The first 12 bytes of the data are skipped and the rest is read
								// as UTF-16 text. A value that is not binary, or is shorter than
								// 12 bytes, throws and is kept.
								rawData = (byte[])objSubKey.GetValue(valueName);
								fileName = System.Text.Encoding.Unicode.GetString(rawData, 12, rawData.Length - 12);
								for (int j = 0, loopTo1 = Information.UBound(strRemoveItems, 1); j <= loopTo1; j++)
								{
									if (Strings.InStr(fileName, strRemoveItems[j], CompareMethod.Text) != 0)
									{
										// Names are joined with commas, e.g. uis then calendar
										// gives uis,calendar. A value matching both items is
										// listed twice, and its second delete throws and is
										// ignored.
										strDeleteValueNames = strDeleteValueNames + Interaction.IIf(strDeleteValueNames == "", "", ",") + valueName;
									}
								}
							}
							catch (Exception ex)
							{
							}
						}

						if (strDeleteValueNames != "")
						{
							var deleteValues = Strings.Split(strDeleteValueNames, ",", -1, Microsoft.VisualBasic.CompareMethod.Binary);
							for (int j = 0, loopTo2 = Information.UBound(deleteValues, 1); j <= loopTo2; j++)
							{
								try
								{
									objSubKey.DeleteValue(deleteValues[j]);
								}
								catch (Exception ex)
								{
								}
							}
						}
					}

					catch (Exception ex)
					{
					}
					finally
					{
						objSubKey.Close();
					}
				}
			}
		}

		/// <summary>
		/// Connects the two named COM add-ins when they are not connected, asking first when
		/// bPromptBeforeEnablingProgram is true. The outer catch ends the method silently on any
		/// failure, even when Excel cannot start.
		/// </summary>
		private static void SetStartUpCheckbox(bool bPromptBeforeEnablingProgram)
		{
			string[] AddInDescription = new string[] { "Uniform Invoice Software", "Pop-up Excel Calendar" };
			try
			{
				dynamic excApp = Interaction.CreateObject("Excel.Application", "");
				if (excApp is not null)
				{
					var comAddIns = excApp.ComAddins;
					if (comAddIns is not null)
					{
						int addInCnt = Conversions.ToInteger(comAddIns.count);
						// ComAddins is indexed from 1 to count.
						for (int i = 1; i <= addInCnt; i++)
						{
							var comAddIn = comAddIns[i];
							if (comAddIn is not null)
							{
								for (int j = 0, loopTo = Information.UBound(AddInDescription, 1); j <= loopTo; j++)
								{
									if (Strings.InStr(1, (string)comAddIn.description, AddInDescription[j], CompareMethod.Text) != 0 && comAddIn.Connect == false)
									{
										if (!bPromptBeforeEnablingProgram || Interaction.MsgBox(AddInDescription[j] + " was not set to start automatically. Do you want to make it startup automatically with Excel?", Microsoft.VisualBasic.MsgBoxStyle.Question | Microsoft.VisualBasic.MsgBoxStyle.YesNo, "Uniform Software Installer") == Microsoft.VisualBasic.MsgBoxResult.Yes)
										{
											try
											{
												comAddIn.connect = true;
											}
											catch (Exception ex)
											{
												// A failed connect is shown only in prompting mode.
												if (bPromptBeforeEnablingProgram)
												{
													Interaction.MsgBox(ex.Message, Microsoft.VisualBasic.MsgBoxStyle.OkOnly, null);
												}
											}
										}
									}
								}

								comAddIn = null;
							}
						}

						comAddIns = null;
					}

					try
					{
						excApp.quit();
					}
					catch (Exception ex)
					{
					}

					excApp = null;
				}
			}
			catch (Exception ex)
			{
			}
		}
	}
}
