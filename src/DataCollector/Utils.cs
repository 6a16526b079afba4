using System;
using Microsoft.Win32;

namespace Torritix.DataVault.DataCollector
{
    /// <summary>
    /// Collection of util functions.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Trying to set a Registry value.
        /// </summary>
        /// <param name="keyName">Registry Key Name.</param>
        /// <param name="valueName">Registry Value Name.</param>
        /// <param name="desiredRegistryKind">Desired Registry Kind.</param>
        /// <param name="desiredRegistryDefaultValue">Desired Registry Value.</param>
        /// <returns>A description of the attempt and exceptions if there are.</returns>
        public static string SetRegistryValue<T>(string keyName, string valueName, RegistryValueKind desiredRegistryKind, T desiredRegistryDefaultValue)
        {
            // The returned text always starts with this description of the attempt, even when the
            // write succeeds, so callers never get an empty string back.
            var exceptions = string.Format("Try to set registry {0}'s {1} as {2} type with {3}", keyName, valueName, desiredRegistryKind, desiredRegistryDefaultValue);
            try
            {
                // Any exception here, such as an unknown root key or missing access, is caught
                // below and appended to the returned text instead of propagating.
                Registry.SetValue(keyName, valueName, desiredRegistryDefaultValue, desiredRegistryKind);
            }
            catch (System.Exception e)
            {
                exceptions += string.Format("\nException while setting the \"{0}\\{1}\" registry value of type {2}:{3}", keyName, valueName, desiredRegistryKind, e.Message);
            }
            return exceptions;
        }

        /// <summary>
        /// Getting a Registry value.
        /// </summary>
        /// <param name="keyName">Registry Key Name.</param>
        /// <param name="valueName">Registry Value Name.</param>
        /// <param name="defaultValue">A default value will be returning if the original registry value can not be accessible.</param>
        /// <param name="desiredRegistryKind">Desired Registry Kind.</param>
        /// <param name="desiredRegistryDefaultValue">Desired Registry Value.</param>
        /// <returns>The registry value and exceptions.</returns>
        public static (T registryValue, string exceptions) GetRegistryValueAndReSetIfTypeMismatched<T>(string keyName, string valueName, T defaultValue, RegistryValueKind desiredRegistryKind, T desiredRegistryDefaultValue)
        {
            var exceptions = string.Empty;
            try
            {
                // Registry.GetValue gives null when the key itself is missing, so that case falls
                // back to defaultValue. A stored value of another type fails the cast to T and is
                // handled below.
                return ((T)(Registry.GetValue(keyName, valueName, defaultValue) ?? defaultValue), exceptions);
            }
            catch (System.Exception e)
            {
                exceptions = "Exception while Reading Registry " + keyName + "'s " + valueName + " : " + e.Message;

                // Only a type mismatch rewrites the value with desiredRegistryKind; other read
                // failures are reported and leave the registry untouched.
                if (e is System.InvalidCastException)
                {
                    exceptions += Utils.SetRegistryValue(keyName, valueName, desiredRegistryKind, desiredRegistryDefaultValue);
                }
            }

            // After any read failure the caller gets defaultValue, even when the value was just
            // rewritten with desiredRegistryDefaultValue.
            return (defaultValue, exceptions);
        }
    }
}
