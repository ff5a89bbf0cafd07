using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Pelmemex.BioMark.BiomarkC19I.Tests
{
    /// <summary>
    /// Runs the built BiomarkPA.exe under Mono, as a user does, from the test output folder where
    /// the executable, its Rules/ folder and the test data sit side by side.
    /// </summary>
    static class Exe
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static string Run(params string[] args) => RunIn(null, args);

        /// <summary>
        /// Runs under the given locale (LC_ALL), or under the machine's when it is null.
        /// </summary>
        public static string RunIn(string locale, params string[] args)
        {
            var startInfo = new ProcessStartInfo("mono", "BiomarkPA.exe " + string.Join(" ", args))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (locale != null)
                startInfo.EnvironmentVariables["LC_ALL"] = locale;
            using (var process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// A fresh folder under the temp path, which has a '/' as the program asks of directories.
        /// </summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "biomarkpa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Copies a data file into a new folder, replacing each "old=>new" pair of its text.
        /// </summary>
        public static string Input(string dataFile, params string[] replacements)
        {
            string text = File.ReadAllText(Path.Combine(Folder, dataFile));
            foreach (var pair in replacements.Select(r => r.Split(new[] { "=>" }, StringSplitOptions.None)))
                text = text.Replace(pair[0], pair[1]);
            string path = Path.Combine(NewFolder(), dataFile);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Interprets an input file and returns the lines of the report.
        /// </summary>
        public static string[] Report(string input, params string[] options)
        {
            string output = Path.Combine(NewFolder(), "report.csv");
            Run(new[] { input, output }.Concat(options).ToArray());
            return File.ReadAllLines(output);
        }
    }
}
