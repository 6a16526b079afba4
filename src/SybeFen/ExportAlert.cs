/*
 * Writes non-empty alert text to an XML file whose folder comes from a registry value (or a fixed
 * default) and whose name joins the service tag, a UTC timestamp and an optional registry-supplied
 * suffix. The folder and suffix are read again on every write, so registry changes take effect
 * without a restart. If the name is taken, the timestamp moves forward one second at a time until
 * a free name is found. A static lock keeps the name choice and the write together within this
 * process.
 */
using System;
using Torritix.DataVault.DataProfile;
using Microsoft.Win32;
using System.IO;



namespace Torritix.DataVault.SybeFen
{
    /// <summary>
    /// Save alert content to a uniquely named XML file in the summary folder.
    /// </summary>
    public static class ExportAlert
    {
        /// <summary>
        /// The optional file-name suffix is read from this machine-wide environment key.
        /// </summary>
        private static readonly string AppendAlertSuffixKeyName = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        private static readonly string AppendAlertSuffixValueName = @"AppendAlertSuffix";

        private static readonly string SummaryLocationKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix Inc.\DellDataVault";
        private static readonly string SummaryLocationValueName = @"SummaryLocation";
        private static readonly string DefaultSummaryLocation = @"C:\ProgramData\Torritix\TorritixDataVault\Archive\";

        public static readonly string sXmlLogHead = @"<?xml version=""1.0"" encoding=""utf-8""?>";
        public static readonly string sXmlHead = "<GandalfAlerts>\n\t<ServiceTag>";

        /// <summary>
        /// Used as the file-name prefix until SetServiceTag is given a non-empty value.
        /// </summary>
        private static string _serviceTag = @"NonTorritix";

        private static object _exportLock = new object();

        public static void SetServiceTag(string serviceTag)
        {
            // Null or empty input keeps the current tag, so once set the tag cannot be cleared.
            _serviceTag = string.IsNullOrEmpty(serviceTag) ? _serviceTag : serviceTag;
        }

        public static void ToFile(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            // Holding the lock across both the name lookup and the write stops two threads in this
            // process from picking the same free name and overwriting each other; Wait blocks
            // until the file is written and rethrows any write failure wrapped in an
            // AggregateException.
            lock (_exportLock)
            {
                File.WriteAllTextAsync(GetAlertFullPath(DateTime.UtcNow), content).Wait();
            }
        }

        private static string GetSuffixString()
        {
            // A non-empty second element is treated as an error message and logged, and the first
            // element is used either way.
            var (suffixStr, suffixErr) = Utils.GetRegistryValueAndReSetIfTypeMismatched<string>(AppendAlertSuffixKeyName, AppendAlertSuffixValueName, string.Empty, RegistryValueKind.String, string.Empty);
            if (!string.IsNullOrEmpty(suffixErr))
            {
                DataProfileExport.Log.Error(suffixErr);
            }

            // For example, " EU " becomes "-EU", while a blank value stays empty so the file name
            // gets no extra dash.
            suffixStr = suffixStr.Trim();
            if (!string.IsNullOrEmpty(suffixStr))
            {
                suffixStr = $"-{suffixStr}";
            }

            return suffixStr;
        }

        private static string GetFolderPath()
        {
            var path = Utils.GetStringFromTELNEVELRegistry(SummaryLocationValueName);
            path = path.Trim();
            if (string.IsNullOrEmpty(path))
            {
                path = DefaultSummaryLocation;
            }

            // Makes sure there is exactly one trailing backslash, so "D:\Alerts\\" and "D:\Alerts"
            // both become "D:\Alerts\".
            return path.TrimEnd('\\') + @"\";
        }

        private static string GetAlertFullPath(DateTime timeData)
        {
            var folder = GetFolderPath();
            var suffix = GetSuffixString();
            // A MinValue argument falls back to the current UTC time.
            timeData = timeData == DateTime.MinValue ? DateTime.UtcNow : timeData;
            while (true)
            {
                // Produces names like "ABC-DCSA_Alerts_<14 digits>-EU.xml", with month first and a
                // resolution of one second.
                var path = folder + $@"{_serviceTag}-DCSA_Alerts_{timeData.ToString("MMddyyyyHHmmss")}{suffix}.xml";
                if (!File.Exists(path))
                {
                    return path;
                }

                // Because names only resolve to seconds, a collision steps the time forward, so a
                // chosen name may carry a time later than the actual write.
                timeData = timeData.AddSeconds(1);
            }
        }
    }
}
