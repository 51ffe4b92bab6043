using System;
using System.Diagnostics;
using System.IO;

namespace MitaTec.Tests
{
    /// <summary>
    /// A temporary folder passed to a wrapper as the folder of the program it runs.
    /// </summary>
    static class Scripts
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mitatec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir + "/";
        }

        /// <summary>Writes a shell script under the name and makes it runnable.</summary>
        public static void Write(string dir, string name, string body)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
            Run("chmod", "+x \"" + file + "\"");
        }

        public static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }
    }
}
