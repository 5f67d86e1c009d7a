/*
 * Declares the kernel32 CreateSymbolicLinkW entry point with Unicode strings, for creating
 * symbolic links natively.
 */
using System.Runtime.InteropServices;

namespace GenericModule
{
	internal static class NativeMethods
	{
		[DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLinkW", CharSet = CharSet.Unicode)]
		public static extern int CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);
	}
}
