/*
 * Holds one shared Computer instance; the installer reaches file and temp-folder operations
 * through it.
 */
namespace UniformSoftInstaller.My
{
	// VB's My namespace, which the conversion to C# left out.
	internal static class MyProject
	{
		public static Microsoft.VisualBasic.Devices.Computer Computer { get; } = new Microsoft.VisualBasic.Devices.Computer();
	}
}
