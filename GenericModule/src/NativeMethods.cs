/*
 * Native Windows import of CreateSymbolicLinkW, taking the link path, the target path and flag
 * bits.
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
