/*
 * Writes an executable file and polls a condition every 50 ms until it holds or the deadline
 * passes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // What several test files share: stand-in scripts and waiting for a condition.
    static class TestHelpers
    {
        public static void WriteScript(string path, string text)
        {
            // Missing parent folders are created first so that the write below succeeds on a fresh
            // path.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // Gives only the owner read, write and execute rights, so the file can run as a
            // program.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public static async Task Until(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                await Task.Delay(50);
            }
            // Checks once more, so a condition that turns true right at the deadline still passes.
            Assert.True(condition(), "timed out");
        }
    }
}
