/*
 * Builds text about the running machine and process for log entries. GetSystemInfo returns a
 * header followed by nine label and value pairs. GetVersionText returns the executing assembly's
 * version behind a label. Values are read at each call, so every entry records them as they were
 * at that moment.
 */
namespace CrashReporter
{
    internal static class SystemInfo
    {
        public static string GetVersionText()
        {
            // GetExecutingAssembly is the assembly holding this code, so the version is this
            // program's own assembly version, not that of the caller.
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(StringTable.LocalStrings.VersionLabel());
            stringBuilder.Append(version);
            return stringBuilder.ToString();
        }

        public static string GetSystemInfo()
        {
            string info = StringTable.LocalStrings.SystemInfoHeader();
            // Every pair is label + value + field separator, so the result ends with a separator;
            // WriteLog appends its own separator after it, giving two in a row.
            info = info + StringTable.LocalStrings.MachineNameLabel() + System.Environment.MachineName + StringTable.LocalStrings.FieldSeparator();
            info = info + StringTable.LocalStrings.UserNameLabel() + System.Environment.UserName + StringTable.LocalStrings.FieldSeparator();
            info = info + StringTable.LocalStrings.OsVersionLabel() + System.Environment.OSVersion.ToString() + StringTable.LocalStrings.FieldSeparator();
            info = info + StringTable.LocalStrings.ClrVersionLabel() + System.Environment.Version.ToString() + StringTable.LocalStrings.FieldSeparator();
            info = info + StringTable.LocalStrings.Is64BitOsLabel() + System.Environment.Is64BitOperatingSystem.ToString() + StringTable.LocalStrings.FieldSeparator();
            info = info + StringTable.LocalStrings.ProcessorCountLabel() + System.Environment.ProcessorCount.ToString() + StringTable.LocalStrings.FieldSeparator();
            info = info + StringTable.LocalStrings.Is64BitProcessLabel() + System.Environment.Is64BitProcess.ToString() + StringTable.LocalStrings.FieldSeparator();
            info = info + StringTable.LocalStrings.PageSizeLabel() + System.Environment.SystemPageSize.ToString() + StringTable.LocalStrings.FieldSeparator();
            // WorkingSet is the physical memory mapped to the process, in bytes, at the moment of
            // the call.
            return info + StringTable.LocalStrings.WorkingSetLabel() + System.Environment.WorkingSet.ToString() + StringTable.LocalStrings.FieldSeparator();
        }
    }
}
