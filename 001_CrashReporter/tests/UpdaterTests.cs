/*
 * Runs the built updater as a separate mono process in a temporary folder and checks its effects
 * from outside: the files it extracts, the package it deletes, the log files it writes and the
 * restart of the program script the constructor copies in. Each test gets a new random root with
 * an "app" folder, and Dispose deletes that root, so tests do not see each other's files. Shared
 * helpers write the package, run the process, read the logs and check the restart; tests use them
 * in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using StringTable;
using Xunit;

namespace CrashReporter.Tests
{
    /// <summary>
    /// Runs the built updater as a user does, `mono CrashReporter.exe` in the main program's folder,
    /// with the stand-in for the main program placed under the name the string table gives.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The test output folder, where the built CrashReporter.exe and the program script are
        /// expected.
        /// </summary>
        private static readonly string OutputDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A random name under the temp folder gives each test instance its own root. Entries
        /// resolving one level above the app folder would land here.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string folder;

        public UpdaterTests()
        {
            folder = Path.Combine(root, "app");
            Directory.CreateDirectory(folder);
            // The script is placed under the name the updater starts at its end, so the restart
            // can be observed.
            File.Copy(Path.Combine(OutputDirectory, "main-program-standin.sh"), Path.Combine(folder, LocalStrings.RestartExecutablePath()));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Writes the package at the path the updater reads, one entry per key with its value as
        /// UTF-8 text. Disposing the ZipOutputStream finishes the archive and closes the file
        /// before the updater runs.
        /// </summary>
        private void WritePackage(IDictionary<string, string> entries)
        {
            using (var zip = new ZipOutputStream(File.Create(Path.Combine(folder, LocalStrings.UpdatePackagePath()))))
            {
                foreach (var entry in entries)
                {
                    zip.PutNextEntry(new ZipEntry(entry.Key));
                    byte[] bytes = Encoding.UTF8.GetBytes(entry.Value);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private void RunUpdater()
        {
            // The exe path is quoted so a path with spaces stays one argument. The working
            // directory makes folder the updater's extraction root.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(OutputDirectory, "CrashReporter.exe") + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
            };
            using (var process = Process.Start(start))
            {
                // A minute is allowed. The ExitCode check also passes for a failed extraction,
                // since the updater exits with 0 then too.
                Assert.True(process.WaitForExit(60000), "the updater did not exit");
                Assert.Equal(0, process.ExitCode);
            }
        }

        private string ReadLogs(string prefix)
        {
            string logs = Path.Combine(folder, LocalStrings.LogDirectory());
            Assert.True(Directory.Exists(logs), "no log folder");
            // Joins every log file whose name starts with the prefix. File order does not matter,
            // since the tests only search the text.
            return string.Concat(Directory.GetFiles(logs, prefix + "*").Select(File.ReadAllText));
        }

        /// <summary>
        /// The updater starts the program and exits at once, so the script's report may appear only
        /// after RunUpdater returns. The loop polls up to 100 times at 100 ms, about 10 seconds.
        /// </summary>
        private void AssertMainProgramRestarted()
        {
            string report = Path.Combine(folder, "main-program-standin.log");
            for (int i = 0; i < 100 && !File.Exists(report); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(report), "the main program was not started again");
            // The report must contain the app folder's full path with any trailing '/' trimmed.
            Assert.Contains(new DirectoryInfo(folder).FullName.TrimEnd('/'), File.ReadAllText(report));
        }

        [Fact]
        public void U1_AppliesPackageWithSubfoldersAndRestartsMainProgram()
        {
            // Nested names with no directory entries check that folders are created from file
            // paths.
            WritePackage(new Dictionary<string, string>
            {
                ["readme.txt"] = "top level",
                ["data/settings.ini"] = "nested",
                ["data/deeper/more.txt"] = "deeper still",
            });

            RunUpdater();

            Assert.Equal("top level", File.ReadAllText(Path.Combine(folder, "readme.txt")));
            Assert.Equal("nested", File.ReadAllText(Path.Combine(folder, "data", "settings.ini")));
            Assert.Equal("deeper still", File.ReadAllText(Path.Combine(folder, "data", "deeper", "more.txt")));
            Assert.False(File.Exists(Path.Combine(folder, LocalStrings.UpdatePackagePath())), "the package was not deleted");
            string log = ReadLogs(LocalStrings.InfoLogPrefix());
            Assert.Contains(LocalStrings.UpdateStartedMessage(), log);
            Assert.Contains(LocalStrings.UpdateCompletedMessage(), log);
            AssertMainProgramRestarted();
        }

        [Fact]
        public void U2_SkipsEntryThatWouldLandOutsideTheFolder()
        {
            // With the app folder at root/app, "../outside.txt" resolves to root/outside.txt and
            // "sub/../../sibling.txt" to root/sibling.txt. Both must be skipped while the later
            // entries still extract.
            WritePackage(new Dictionary<string, string>
            {
                ["good.txt"] = "inside",
                ["../outside.txt"] = "escaped",
                ["sub/../../sibling.txt"] = "escaped too",
                ["sub/kept.txt"] = "inside too",
            });

            RunUpdater();

            Assert.False(File.Exists(Path.Combine(root, "outside.txt")), "an entry was written outside the folder");
            Assert.False(File.Exists(Path.Combine(root, "sibling.txt")), "an entry was written outside the folder");
            Assert.Equal("inside", File.ReadAllText(Path.Combine(folder, "good.txt")));
            Assert.Equal("inside too", File.ReadAllText(Path.Combine(folder, "sub", "kept.txt")));
            // A skipped entry is not a failure: the run still logs completion.
            Assert.Contains(LocalStrings.UpdateCompletedMessage(), ReadLogs(LocalStrings.InfoLogPrefix()));
        }

        [Fact]
        public void U3_MissingPackageWritesErrorLogAndStillRestarts()
        {
            // No package is written, so opening it fails inside the updater's try.
            RunUpdater();

            Assert.Contains(LocalStrings.UpdateFailedMessage(), ReadLogs(LocalStrings.ErrorLogPrefix()));
            // The start message is logged before the failure, so the info log exists; it must lack
            // only the completion message.
            Assert.DoesNotContain(LocalStrings.UpdateCompletedMessage(), ReadLogs(LocalStrings.InfoLogPrefix()));
            AssertMainProgramRestarted();
        }
    }
}
