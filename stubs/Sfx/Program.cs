// Stand-in for 7-Zip's installer SFX module: the exported exe is this program, then the config
// block, then a 7z archive. It unpacks the archive into a new temp folder with the system's 7z,
// starts ExecuteFile with ExecuteParameters there, waits for it and removes the folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Sfx
{
    public static class Program
    {
        public static int Main()
        {
            const string begin = ";!@Install@!UTF-8!";
            const string end = ";!@InstallEnd@!";
            byte[] self = File.ReadAllBytes(typeof(Program).Assembly.Location);
            // Latin-1 keeps one char per byte, so string positions are file offsets.
            string text = Encoding.GetEncoding(28591).GetString(self);
            int start = text.IndexOf(begin, StringComparison.Ordinal);
            int stop = text.IndexOf(end, start, StringComparison.Ordinal);
            Dictionary<string, string> config = new Dictionary<string, string>();
            foreach (string line in text.Substring(start + begin.Length, stop - start - begin.Length).Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) { config[line.Substring(0, eq)] = line.Substring(eq + 1).Trim('"'); }
            }

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                int offset = stop + end.Length;
                string archive = Path.Combine(dir, "sfx.7z");
                using (FileStream fs = File.Create(archive)) { fs.Write(self, offset, self.Length - offset); }
                Run("7z", "x -y -o\"" + dir + "\" \"" + archive + "\"", dir);
                File.Delete(archive);
                return Run(Path.Combine(dir, config["ExecuteFile"]), config["ExecuteParameters"], dir);
            }
            finally { Directory.Delete(dir, true); }
        }

        private static int Run(string file, string arguments, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
