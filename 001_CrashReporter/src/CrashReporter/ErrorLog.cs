/*
 * Writes plain-text log entries to files named by a prefix, the current local time and a suffix,
 * with one path for informational entries and one for exception reports. WriteLog and
 * WriteErrorLog each open their own file through OpenLogFile, build one entry string, write it and
 * close the file again, so no stream is kept between calls. An entry starts with a date stamp, the
 * SystemInfo block, a header and the caller's message. When two entries produce the same timestamp
 * text, the second is appended to the first's file; a new timestamp starts a new file. Every
 * format string, name and label comes from StringTable.LocalStrings.
 */
namespace CrashReporter
{
    internal sealed class ErrorLog
    {
        /// <summary>
        /// Local time in the string table's timestamp format. Because this text is part of each
        /// file name, the format's resolution decides how many entries share one file.
        /// </summary>
        private static string GetTimestamp()
        {
            return System.DateTime.Now.ToString(StringTable.LocalStrings.TimestampFormat());
        }

        /// <summary>
        /// The name is prefix + timestamp + suffix, built anew on every call, so two calls a moment
        /// apart can get different names.
        /// </summary>
        private static string GetInfoLogFileName()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(StringTable.LocalStrings.InfoLogPrefix()).Append(GetTimestamp()).Append(StringTable.LocalStrings.LogFileSuffix());
            return builder.ToString();
        }

        /// <summary>
        /// Same layout as the info name but with the error prefix, which keeps exception entries in
        /// files of their own.
        /// </summary>
        private static string GetErrorLogFileName()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(StringTable.LocalStrings.ErrorLogPrefix()).Append(GetTimestamp()).Append(StringTable.LocalStrings.LogFileSuffix());
            return builder.ToString();
        }

        /// <summary>
        /// Local date stamp written at the start of each entry, in a format separate from the one
        /// used in file names.
        /// </summary>
        private static string GetDateStamp()
        {
            return System.DateTime.Now.ToString(StringTable.LocalStrings.DateStampFormat());
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folders of the log directory.
        /// </summary>
        private static void EnsureLogDirectory()
        {
            if (!System.IO.Directory.Exists(StringTable.LocalStrings.LogDirectory()))
            {
                System.IO.Directory.CreateDirectory(StringTable.LocalStrings.LogDirectory());
            }
        }

        /// <summary>
        /// Returns the open stream for this entry, or null when it cannot open one; isError picks
        /// the error name or the info name. Both writers return at once on null, so a failed open
        /// loses only that one entry.
        /// </summary>
        private static System.IO.FileStream OpenLogFile(bool isError)
        {
            string fileName = isError ? ErrorLog.GetErrorLogFileName() : ErrorLog.GetInfoLogFileName();
            System.IO.FileStream stream;

            // Only FileNotFoundException is handled here; any other exception from creating the
            // directory or opening the file goes on to the caller of WriteLog or WriteErrorLog.
            try
            {
                // Runs before every open, so a log directory removed while the program runs is
                // created again.
                ErrorLog.EnsureLogDirectory();
                // Append opens or creates the file positioned at its end, so entries with the same
                // file name follow one another in one file.
                stream = System.IO.File.Open(StringTable.LocalStrings.LogPathPrefix() + fileName, System.IO.FileMode.Append);
            }
            catch (System.IO.FileNotFoundException)
            {
                try
                {
                    // The fallback uses the bare file name, relative to the current directory.
                    // CreateNew fails with an IOException when that file already exists, and the
                    // method then returns null.
                    stream = System.IO.File.Open(fileName, System.IO.FileMode.CreateNew);
                }
                catch (System.IO.IOException ex)
                {
                    stream = null;
                    // There is no log file to record this in, so the reason goes to the console.
                    System.Console.WriteLine(StringTable.LocalStrings.OpenLogFileError() + ex.Message);
                }
            }

            return stream;
        }

        /// <summary>
        /// Joins Message, Source, TargetSite and StackTrace, each followed by the field separator,
        /// so the result always ends with a separator. A null Source, TargetSite or StackTrace adds
        /// only its separator.
        /// </summary>
        private static string FormatException(System.Exception exception)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(exception.Message).Append(StringTable.LocalStrings.FieldSeparator());
            builder.Append(exception.Source).Append(StringTable.LocalStrings.FieldSeparator());
            builder.Append(exception.TargetSite).Append(StringTable.LocalStrings.FieldSeparator());
            builder.Append(exception.StackTrace).Append(StringTable.LocalStrings.FieldSeparator());
            return builder.ToString();
        }

        /// <summary>
        /// Writes one informational entry: the fields below, then the filtered frames of the
        /// current call stack when includeStackTrace is true, then a three-line closing block.
        /// </summary>
        public static void WriteLog(string message, bool includeStackTrace)
        {
            System.IO.FileStream fileStream = OpenLogFile(false);
            if (fileStream == null)
            {
                return;
            }

            System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(fileStream);

            try
            {
                // Environment.StackTrace is the call stack at this point as text, one frame per
                // line. Where the newline is \r\n, each piece keeps its trailing '\r' after the
                // split.
                string[] stackLines = System.Environment.StackTrace.Split(new char[]
                {
                    '\n'
                });
                System.Collections.Generic.List<string> frames = new System.Collections.Generic.List<string>();

                foreach (string line in stackLines)
                {
                    // A frame is kept only when it contains the filter text and lacks the
                    // exclusion text.
                    if (line.Contains(StringTable.LocalStrings.StackFrameFilter()) && !line.Contains(StringTable.LocalStrings.StackFrameExclusion()))
                    {
                        frames.Add(line);
                    }
                }

                // Date stamp, system info block, report header and message, each followed by the
                // field separator.
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append(ErrorLog.GetDateStamp()).Append(StringTable.LocalStrings.FieldSeparator());
                stringBuilder.Append(SystemInfo.GetSystemInfo()).Append(StringTable.LocalStrings.FieldSeparator());
                stringBuilder.Append(StringTable.LocalStrings.ReportHeader()).Append(StringTable.LocalStrings.FieldSeparator());
                stringBuilder.Append(message);
                stringBuilder.Append(StringTable.LocalStrings.FieldSeparator());
                // Written with Write rather than WriteLine, so the stack title below continues on
                // the same line as the message fields.
                streamWriter.Write(stringBuilder.ToString());

                if (includeStackTrace)
                {
                    streamWriter.WriteLine(StringTable.LocalStrings.StackTraceTitle());
                    foreach (string frame in frames)
                    {
                        streamWriter.Write(frame);
                    }
                }

                // The separator, section header and separator lines close every entry, whether or
                // not it has a stack trace.
                streamWriter.WriteLine(StringTable.LocalStrings.Separator());
                streamWriter.WriteLine(StringTable.LocalStrings.SectionHeader());
                streamWriter.WriteLine(StringTable.LocalStrings.Separator());
                // Flushing inside the try means an IOException from writing the text is caught
                // below rather than thrown from Close in finally.
                streamWriter.Flush();
            }
            catch (System.IO.IOException)
            {
                System.Console.WriteLine(StringTable.LocalStrings.WriteFailedMessage());
            }
            finally
            {
                // Closing the writer flushes it and closes the FileStream under it. Closing the
                // stream again afterwards is allowed, and errors from either close are ignored.
                if (streamWriter != null)
                {
                    try
                    {
                        streamWriter.Close();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }

                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Writes one exception entry: date stamp, system info, exception header and message, then
        /// a separator and the FormatException fields if exception is not null, then the entry
        /// terminator. Unlike WriteLog, it adds no stack of its own and no closing block.
        /// </summary>
        public static void WriteErrorLog(string message, System.Exception exception)
        {
            System.IO.FileStream fileStream = OpenLogFile(true);
            if (fileStream == null)
            {
                return;
            }

            System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(fileStream);

            try
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append(ErrorLog.GetDateStamp()).Append(StringTable.LocalStrings.FieldSeparator());
                stringBuilder.Append(SystemInfo.GetSystemInfo()).Append(StringTable.LocalStrings.FieldSeparator());
                stringBuilder.Append(StringTable.LocalStrings.ExceptionHeader()).Append(StringTable.LocalStrings.FieldSeparator());
                stringBuilder.Append(message);

                if (exception != null)
                {
                    stringBuilder.Append(StringTable.LocalStrings.FieldSeparator());
                    stringBuilder.Append(ErrorLog.FormatException(exception));
                }

                stringBuilder.Append(StringTable.LocalStrings.EntryTerminator());
                // The whole entry goes out in one Write. Nothing is flushed here; the text reaches
                // the file when Close in finally flushes the writer.
                streamWriter.Write(stringBuilder.ToString());
            }
            catch (System.IO.IOException)
            {
                System.Console.WriteLine(StringTable.LocalStrings.WriteFailedMessage());
            }
            finally
            {
                if (streamWriter != null)
                {
                    try
                    {
                        streamWriter.Close();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }

                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Read from the string table once, when the class's static fields are initialized, and
        /// kept as a shared public field.
        /// </summary>
        public static string Banner = StringTable.LocalStrings.BannerText();
    }
}
