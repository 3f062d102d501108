// Stand-in for the Visual Basic runtime (Microsoft.VisualBasic.dll), which Debian's Mono does not ship:
// only the members that UniformSoftInstaller calls, each doing what VB's does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Microsoft.VisualBasic
{
	public enum CompareMethod
	{
		Binary = 0,
		Text = 1
	}

	[Flags]
	public enum MsgBoxStyle
	{
		OkOnly = 0,
		YesNo = 4,
		Critical = 16,
		Question = 32,
		Exclamation = 48
	}

	public enum MsgBoxResult
	{
		Yes = 6
	}

	public static class Strings
	{
		private static StringComparison Comparison(CompareMethod Compare)
		{
			return Compare == CompareMethod.Text ? StringComparison.CurrentCultureIgnoreCase : StringComparison.Ordinal;
		}

		public static int StrComp(string String1, string String2, CompareMethod Compare = CompareMethod.Binary)
		{
			return Math.Sign(string.Compare(String1 ?? "", String2 ?? "", Comparison(Compare)));
		}

		public static string Left(string str, int Length)
		{
			return (str ?? "").Substring(0, Math.Min(Length, Len(str)));
		}

		public static string Right(string str, int Length)
		{
			return (str ?? "").Substring(Len(str) - Math.Min(Length, Len(str)));
		}

		public static int Len(string Expression)
		{
			return Expression?.Length ?? 0;
		}

		public static int InStr(string String1, string String2, CompareMethod Compare = CompareMethod.Binary)
		{
			return InStr(1, String1, String2, Compare);
		}

		public static int InStr(int Start, string String1, string String2, CompareMethod Compare = CompareMethod.Binary)
		{
			if (Len(String1) == 0 || Start > Len(String1))
			{
				return 0;
			}
			return String1.IndexOf(String2 ?? "", Start - 1, Comparison(Compare)) + 1;
		}

		/// <summary>
		/// A null Expression throws here and an empty one gives an empty string, whereas VB's
		/// Replace returns Nothing for both.
		/// </summary>
		public static string Replace(string Expression, string Find, string Replacement, int Start = 1, int Count = -1, CompareMethod Compare = CompareMethod.Binary)
		{
			// Count replacements split the text into Count + 1 parts.
			return string.Join(Replacement, Split(Expression.Substring(Start - 1), Find, Count + 1, Compare));
		}

		public static string[] Split(string Expression, string Delimiter = " ", int Limit = -1, CompareMethod Compare = CompareMethod.Binary)
		{
			var parts = new List<string>();
			string rest = Expression ?? "";
			int at;
			while (parts.Count != Limit - 1 && Len(Delimiter) != 0 && (at = rest.IndexOf(Delimiter, Comparison(Compare))) >= 0)
			{
				parts.Add(rest.Substring(0, at));
				rest = rest.Substring(at + Delimiter.Length);
			}
			parts.Add(rest);
			return parts.ToArray();
		}
	}

	public static class Information
	{
		public static int UBound(Array Array, int Rank = 1)
		{
			return Array.GetUpperBound(Rank - 1);
		}
	}

	public static class Interaction
	{
		public static object IIf(bool Expression, object TruePart, object FalsePart)
		{
			return Expression ? TruePart : FalsePart;
		}

		public static MsgBoxResult MsgBox(object Prompt, MsgBoxStyle Buttons = MsgBoxStyle.OkOnly, object Title = null)
		{
			string caption = Convert.ToString(Title ?? Assembly.GetEntryAssembly().GetName().Name);
			return (MsgBoxResult)MessageBox.Show(Convert.ToString(Prompt), caption, (MessageBoxButtons)((int)Buttons & 0x0F), (MessageBoxIcon)((int)Buttons & 0xF0));
		}

		// A ProgID "Library.Class" names the public class Library.Class in the assembly Library beside the program.
		public static object CreateObject(string ProgId, string ServerName = "")
		{
			// ServerName is ignored here, whereas VB's CreateObject creates the object on that
			// server when one is named.
			Type type = Type.GetType(ProgId + ", " + ProgId.Split('.')[0], false, true);
			if (type == null || !type.IsPublic)
			{
				throw new Exception("Cannot create ActiveX component.");
			}
			return Activator.CreateInstance(type);
		}
	}
}

namespace Microsoft.VisualBasic.CompilerServices
{
	public static class Conversions
	{
		public static long ToLong(object Value)
		{
			// Strings go straight to Convert.ToInt64 here, so "3.5" throws, whereas VB's ToLong
			// parses it as a number and rounds it to 4.
			return Convert.ToInt64(Value);
		}

		public static int ToInteger(object Value)
		{
			return Convert.ToInt32(Value);
		}
	}
}

namespace Microsoft.VisualBasic.Devices
{
	public class Computer
	{
		public MyServices.FileSystemProxy FileSystem { get; } = new MyServices.FileSystemProxy();
	}
}

namespace Microsoft.VisualBasic.MyServices
{
	public class FileSystemProxy
	{
		public SpecialDirectoriesProxy SpecialDirectories { get; } = new SpecialDirectoriesProxy();

		public bool FileExists(string file)
		{
			return File.Exists(file);
		}

		public void DeleteFile(string file)
		{
			// A missing file is silently ignored here; VB's DeleteFile throws
			// FileNotFoundException.
			File.Delete(file);
		}

		public void CopyFile(string sourceFileName, string destinationFileName, bool overwrite)
		{
			File.Copy(sourceFileName, destinationFileName, overwrite);
		}
	}

	public class SpecialDirectoriesProxy
	{
		public string Temp
		{
			get { return Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar); }
		}
	}
}
