using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace InstanceManagerPlugin
{
	internal static class NativeMethods
	{
		internal const string LIBC = "libc";
		internal const string MPH = "MonoPosixHelper";

		[DllImport(LIBC)]
		internal static extern int getuid();

		[DllImport(LIBC)]
		internal static extern int geteuid();

		[DllImport(LIBC)]
		internal static extern int getgid();

		[DllImport(LIBC)]
		internal static extern int getegid();

		/// <summary>
		/// readlink returns the byte count without a terminating NUL, or -1 when the path is not a
		/// symlink or cannot be read.
		/// </summary>
		[DllImport(LIBC, SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = true)]
		static extern long readlink (
			string path,
			byte[] buf,
			ulong bufsiz);

		internal static string ResolveSymbolicLinks(string Pathname) {
			byte[] buf = new byte [4096]; // should be enough!
			long l = readlink (Pathname, buf, (uint) buf.Length);
			// A result of -1 or 0 falls through and returns the input unchanged.
			if (l > 0) {
				string r = Encoding.UTF8.GetString(buf, 0, (int) l);
				// Note - there is a possibility this was a failed resolution attempt.
				if (string.IsNullOrWhiteSpace(r)) {
					return Pathname;
				}
				// A relative target is relative to the link's own directory
				return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Pathname), r));
			}
			// Note - there is a possibility this was a failed resolution attempt, so return the original input.
			return Pathname;
		}
	}
}
