namespace Torritix.DataVault.SybeFen
{
    using System;
    using System.Linq;
    using Google.Protobuf.WellKnownTypes;
    using Microsoft.Win32;
    using Torritix.DataVault.DataProfile;
    public static class Utils
    {
        public const string TorritixDataVaultKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix Inc.\DellDataVault\";
        public const string LastDataRetrievalTimeValueName = "LastDataRetrievalTime";
        public const string LastCableStatusRetrievalTimeValueName = "LastCableStatusRetrievalTime";
        public const string LastBiosLogEntryTimeStampValueName = "LastBiosLogEntryTimeStamp";
        public const string LastUploadDataToAstraTimeStampValueName = "LastUploadDataToAstraTimeStamp";
        public const string LastWERBsodAlertTimeStampValueName = "LastWERBsodAlertTimeStamp";
        public const string LastBsodAlertTimeStampValueName = "LastBsodAlertTimeStamp";
        public const string LastBiosLogAlertTimeStampValueName = "LastBiosLogAlertTimeStamp";
        public const string LastKernCrashTimeValueName = "LastKernCrashTime";
        public const string LastWERBsodEventQueryTimeValueName = "LastWERBsodEventQueryTime";
        public const string SummaryLocationValueName = "SummaryLocation";
        private static DateTime InstallDateTimeUtc;

        /* Setting registry values type for an desired registry key */

        public static string SetRegistryValue<T>(string keyName, string valueName, RegistryValueKind desiredRegistryKind, T desiredRegistryDefaultValue)
        {
            // The returned text is never empty, even on success. Callers only append it to an
            // existing error message.
            string errorMessage = $"Try to set registry {keyName}'s {valueName} as {desiredRegistryKind} type with {desiredRegistryDefaultValue}";
            try
            {
                // Registry.SetValue creates the key if it is missing. keyName must begin with a
                // valid root such as HKEY_LOCAL_MACHINE.
                Microsoft.Win32.Registry.SetValue(keyName, valueName, desiredRegistryDefaultValue, desiredRegistryKind);
            }
            catch (Exception ex)
            {
                errorMessage += $"\nException while setting the \"{keyName}\\{valueName}\" registry value of type {desiredRegistryKind}:{ex.Message}";
            }

            return errorMessage;
        }

        /* Getting registry values */
        /* Generic method to get registry value as expected type and if type is different from expected then
        * reset registry value to desired type and data */
        public static (T registryValue, string errorMessage) GetRegistryValueAndReSetIfTypeMismatched<T>(string keyName, string valueName, T defaultValue, RegistryValueKind desiredRegistryKind, T desiredRegistryDefaultValue)
        {
            // Construct log message

            string errorMessage = string.Empty;

            try
            {
                // GetValue gives null when the key is missing, which falls back to defaultValue. A
                // stored kind unlike T throws InvalidCastException. For example, a DWORD boxed as
                // int read with T = long.
                return ((T)(Microsoft.Win32.Registry.GetValue(keyName, valueName, defaultValue) ?? defaultValue), errorMessage);
            }
            catch (Exception ex)
            {
                errorMessage = $"Exception while Reading Registry {keyName}'s {valueName} : {ex.Message}";
                // Only a type mismatch rewrites the value. Other failures, such as denied access,
                // leave the registry unchanged.
                if (ex is System.InvalidCastException)
                {
                    errorMessage += SetRegistryValue(keyName, valueName, desiredRegistryKind, desiredRegistryDefaultValue);
                }
            }

            // defaultValue is returned on any exception, even after a successful reset.
            return (defaultValue, errorMessage);
        }

        /// <summary>
        /// Gives 0 when the value is absent or unreadable. The value may hold FILETIME or Unix
        /// seconds; see AdjustLastDatetimeToValidRange.
        /// </summary>
        public static long GetFileTimestampDataFromTELNEVELRegistry(string valueName)
        {
            (long registryValue, string errorMessage) = GetRegistryValueAndReSetIfTypeMismatched<long>(TorritixDataVaultKeyName, valueName, 0, RegistryValueKind.QWord, 0);


            if (!string.IsNullOrEmpty(errorMessage))
            {
                DataProfileExport.Log.Error($"{nameof(GetFileTimestampDataFromTELNEVELRegistry)}({valueName}): {errorMessage}");
            }

            return registryValue;
        }

        public static int GetTimestampDataFromTELNEVELRegistry(string valueName)
        {
            (int registryValue, string errorMessage) = GetRegistryValueAndReSetIfTypeMismatched<int>(TorritixDataVaultKeyName, valueName, 0, RegistryValueKind.DWord, 0);


            if (!string.IsNullOrEmpty(errorMessage))
            {
                DataProfileExport.Log.Error($"{nameof(GetTimestampDataFromTELNEVELRegistry)}({valueName}): {errorMessage}");
            }

            return registryValue;
        }

        public static string GetStringFromTELNEVELRegistry(string valueName)
        {
            (string registryValue, string errorMessage) = GetRegistryValueAndReSetIfTypeMismatched<string>(TorritixDataVaultKeyName, valueName, string.Empty, RegistryValueKind.String, string.Empty);

            if (!string.IsNullOrEmpty(errorMessage))
            {
                DataProfileExport.Log.Error($"{nameof(GetStringFromTELNEVELRegistry)}({valueName}): {errorMessage}");
            }

            return registryValue;
        }
        /// <summary>
        /// True only when the timestamp is strictly later than the adjusted lower bound for
        /// regData.
        /// </summary>
        public static bool IsTimestampValid(this Timestamp checkTimeData, long regData)
        {
            return checkTimeData > AdjustLastDatetimeToValidRange(regData).ToTimestamp() ? true : false;
        }

        /* We will find the proper lastDataSentTime here because new InstallDate logic(TELNEVELAppListener.UpdateInstallDateTimeUtc) may move forward less recent than LastTimeStamp */
        /* We currently choose last 7 days of history between InstallDate and LastTimeStamp */
        public static DateTimeOffset AdjustLastDatetimeToValidRange(long regData)
        {
            // Read once and cached for the process lifetime. A missing value gives
            // FromFileTimeUtc(0), which is not default, so no reread happens and the 7-day bound
            // wins.
            if (InstallDateTimeUtc == default)
            {
                InstallDateTimeUtc = DateTime.FromFileTimeUtc(GetFileTimestampDataFromTELNEVELRegistry(nameof(InstallDateTimeUtc)));
            }
            // Edge case - make sure no negative regdata(in ticks).
            regData = Math.Max(regData, 0);
            var logicalNowUtc = DateTime.UtcNow;
            // Lower bound: only the last 7 days of history are accepted
            var latestPossibleDatetime = logicalNowUtc.Subtract(TimeSpan.FromDays(7));

            // Convert legacy/spec data timestamp to date and time accordingly.
            DateTimeOffset regTime = (regData >> 32) == 0 ? DateTimeOffset.FromUnixTimeSeconds(regData) : DateTime.FromFileTimeUtc(regData);

            // Zero high 32 bits mean Unix seconds, e.g. 1,700,000,000. Larger values are FILETIME.
            // A zero, future or over-7-day-old value falls back to the later of InstallDate and
            // now minus 7 days: installed 3 days ago gives the install date, 30 days ago gives now
            // minus 7 days.
            if (regData == 0 || regTime > logicalNowUtc || regTime < latestPossibleDatetime)
            {
                // Earliest possible datetime would be the most distant from now. Compare and chose the bigger of the two which is InstallDate and past 7 days if both are valid
                return InstallDateTimeUtc > latestPossibleDatetime ? InstallDateTimeUtc : latestPossibleDatetime;
            }
            return regTime;
        }
    }
}
