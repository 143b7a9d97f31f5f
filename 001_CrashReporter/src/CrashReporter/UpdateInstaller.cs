/*
 * Applies an update package. After a pause it logs the start, reads the zip file at the string
 * table's package path and extracts every entry under the current directory, skipping entries that
 * would resolve outside it. Whether extraction succeeds or throws, it then closes the archive,
 * deletes the package, starts the program at the restart path and exits with code 0. Extraction
 * failures are recorded only in the error log.
 */
namespace CrashReporter
{
    internal class UpdateInstaller
    {
        /// <summary>
        /// Returns the entry's absolute target path, or null when that path is not under
        /// baseDirectory. GetFullPath resolves ".." first, so with base "/tmp/x/app/" the entry
        /// "sub/../../sibling.txt" becomes "/tmp/x/sibling.txt" and is rejected. The base's
        /// trailing separator stops a sibling path such as "/tmp/x/app2/f" from matching.
        /// </summary>
        private static string GetExtractionPath(string baseDirectory, string entryName)
        {
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDirectory, entryName));

            if (!fullPath.StartsWith(baseDirectory, System.StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return fullPath;
        }

        private static void Main(string[] args)
        {
            System.Threading.Thread.Sleep(2000);
            ErrorLog.WriteLog(StringTable.LocalStrings.UpdateStartedMessage(), false);
            ICSharpCode.SharpZipLib.Zip.ZipInputStream zipInputStream = null;

            try
            {
                zipInputStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(System.IO.File.OpenRead(StringTable.LocalStrings.UpdatePackagePath()));
                ICSharpCode.SharpZipLib.Zip.ZipEntry nextEntry;
                // The current directory is the extraction root, so the updater must be started in
                // the folder it is to update.
                string baseDirectory = System.IO.Path.GetFullPath(System.Environment.CurrentDirectory);

                // GetExtractionPath's prefix test relies on this trailing separator.
                if (!baseDirectory.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    baseDirectory += System.IO.Path.DirectorySeparatorChar;
                }

                while ((nextEntry = zipInputStream.GetNextEntry()) != null)
                {
                    // Every entry name is printed, including names skipped below.
                    System.Console.WriteLine(nextEntry.Name);
                    string entryPath = GetExtractionPath(baseDirectory, nextEntry.Name);

                    if (entryPath == null)
                    {
                        continue;
                    }

                    string directoryName = System.IO.Path.GetDirectoryName(entryPath);
                    // A directory entry such as "data/" gives an empty file name, so only its
                    // folder is created.
                    string fileName = System.IO.Path.GetFileName(entryPath);

                    // Folders come from each file's own path, so nested files extract even when
                    // the archive has no directory entries.
                    if (directoryName != null && directoryName.Length > 0)
                    {
                        System.IO.Directory.CreateDirectory(directoryName);
                    }

                    if (fileName != string.Empty)
                    {
                        // File.Create overwrites an existing file, so extracted files replace the
                        // ones already present.
                        using (System.IO.FileStream fileStream = System.IO.File.Create(entryPath))
                        {
                            byte[] buffer = new byte[2048];

                            while (true)
                            {
                                // Read returns only the current entry's data and returns 0 at its
                                // end, after which the outer loop moves to the next entry.
                                int count = zipInputStream.Read(buffer, 0, buffer.Length);

                                if (count <= 0)
                                {
                                    break;
                                }

                                fileStream.Write(buffer, 0, count);
                            }
                        }
                    }
                }

                ErrorLog.WriteLog(StringTable.LocalStrings.UpdateCompletedMessage(), false);
            }
            catch (System.Exception ex)
            {
                ErrorLog.WriteErrorLog(StringTable.LocalStrings.UpdateFailedMessage(), ex);
            }
            finally
            {
                if (zipInputStream != null)
                {
                    zipInputStream.Close();
                }

                // File.Delete does not throw when the file is absent, so this also runs after the
                // package could not be opened.
                System.IO.File.Delete(StringTable.LocalStrings.UpdatePackagePath());
                System.Threading.Thread.Sleep(1000);
                System.Diagnostics.Process.Start(StringTable.LocalStrings.RestartExecutablePath());
                // The exit code is 0 after a failed extraction as well. The restarted program
                // keeps running after this process ends.
                System.Environment.Exit(0);
            }
        }
    }
}
