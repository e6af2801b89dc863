using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MetadataCompare.Tests
{
    // Starts MetadataComparer.exe under Mono, as a user does, against the sample servers of the stand-in in stubs/.
    internal class Run
    {
        internal static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        internal static readonly string Server1 = Path.Combine(Root, "stubs", "SampleServer", "Server1");
        internal static readonly string Server2 = Path.Combine(Root, "stubs", "SampleServer", "Server2");

        internal readonly string Output;
        internal readonly string ResultFolder;
        internal readonly string Result;

        // Runs the program in workingDirectory and reads the Result file that it writes in resultFolder.
        internal Run(string resultFolder, string workingDirectory, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MetadataComparer.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Stdout is read to the end before WaitForExit, so a full pipe buffer cannot block
                // the child while this waits on it.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            ResultFolder = resultFolder;
            // Null when the folder is missing or holds no result file; more than one matching file
            // throws.
            string file = Directory.Exists(resultFolder) ? Directory.GetFiles(resultFolder, "MetadataCompare.*.Result.txt").SingleOrDefault() : null;
            Result = file == null ? null : File.ReadAllText(file);
        }

        internal static string NewFolder()
        {
            // A fresh folder per run keeps earlier result files from matching the pattern above.
            return Path.Combine(Path.GetTempPath(), "MetadataCompare.Tests", Guid.NewGuid().ToString("N"));
        }

        internal static Run Compare(string sourceServer, string sourceDb, string targetServer, string targetDb, string flag = "")
        {
            string output = NewFolder();
            return new Run(output, Root, sourceServer, sourceDb, "sa", "secret", targetServer, targetDb, "-", "-", output, flag);
        }

        // The outcome written for an object in a comparer's section of the Result file, or null where it has none.
        internal string Outcome(string comparer, string objectName)
        {
            // The spaces on both sides make the name match exactly, so " Orders " does not match "
            // OrdersArchive ".
            string line = Section(comparer).FirstOrDefault(l => l.StartsWith(" " + objectName + " "));
            // With no tab, IndexOf gives -1 and the whole trimmed line is returned.
            return line == null ? null : line.Substring(line.IndexOf('\t') + 1).Trim();
        }

        // The lines of a comparer's section, up to the next section or the summary.
        internal string[] Section(string comparer)
        {
            var lines = Result.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            int start = lines.IndexOf("-" + comparer);
            // Null when the header is absent; a section ends at a line such as "-Views" or "----".
            return start < 0 ? null : lines.Skip(start + 1).TakeWhile(l => !Regex.IsMatch(l, @"^-(\w+|-+)$")).ToArray();
        }

        private static string FindRoot(string folder)
        {
            // Walks up the parents until one holds stubs.
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
        }
    }
}
