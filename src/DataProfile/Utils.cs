/*
 * Shared helpers for building data profile records and their text export. Strings become
 * fixed-length UTF-8 buffers and protobuf byte strings become unsigned 64-bit values. The
 * AppendElement family writes tab-indented <tag>value</tag> lines into a StringBuilder and returns
 * the same builder, so calls chain. Typed values go through the nullable-struct overload, which
 * formats them culture-invariantly, while text and bare start or end tags go through the string
 * overload. The export helpers log problems at debug level and return the builder instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Text;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.AnalyticsDatatypes;
using System.Numerics;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using System.Runtime.CompilerServices;

namespace Torritix.DataVault.DataProfile
{
   public static class Utils
    {
        /// <summary>
        /// The tab constants are counts of tab characters that AppendElement writes before a tag;
        /// negative counts are clamped to zero there.
        /// </summary>
        public const int OneTab = 1;
        public const int TwoTabs = 2;
        public const int ThreeTabs = 3;
        public const int FourTabs = 4;
        /// <summary>
        /// Custom format pattern with literal separators and no time zone offset.
        /// </summary>
        public const string DateTimeFormatString = "yyyy'-'MM'-'dd'T'HH':'mm':'ss";

        public const bool EnableFloatFormat = true;     // Enable float format output
        public const bool IgnoreNullData = true;        // Ignore null data

        /// <summary>
        /// Encodes the string as UTF-8, then truncates or zero-pads the bytes to exactly size:
        /// "abc" with size 5 gives 61 62 63 00 00. Truncation counts bytes, so a multi-byte
        /// character can be split at the end. A null source is logged and null is returned.
        /// </summary>
        public static byte[] ToUtf8FixedLengthBuffer(this string source, int size)
        {
            if (source == null)
            {
                DataProfileExport.Log.Debug($"{nameof(ToUtf8FixedLengthBuffer)} source instance is null, do nothing but return null here. ");
                return null;
            }
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(source);
            byte[] fixedLengthBuffer = utf8Bytes.Take(size).Concat(Enumerable.Repeat((byte)0, Math.Max(0, size - utf8Bytes.Length))).ToArray();
            return fixedLengthBuffer;
        }

        /// <summary>
        /// Try to parse a ByteString to UInt64 values
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static ulong? TryParseByteString(this ByteString input)
        {
            // Reads the bytes as an unsigned little-endian integer: bytes 01 02 give 0x0201 = 513,
            // and an empty ByteString gives 0.
            var ByteStringToBigInteger = (ByteString byteString) =>
            {
                return byteString == null ? new BigInteger(0) : new BigInteger(byteString.ToByteArray(), true, false);
            };
            ulong? result = null;
            try
            {
                // A null input yields null rather than 0.
                if (input == null)
                {
                    DataProfileExport.Log.Debug($"{nameof(TryParseByteString)}: input value is empty");
                    return result;
                }
                // The explicit BigInteger-to-ulong conversion throws OverflowException when the
                // value needs more than 64 bits, for example nine bytes with a nonzero last byte;
                // the catch below then leaves the result null.
                result = (ulong)(ByteStringToBigInteger(input));
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                DataProfileExport.Log.Debug($"{nameof(TryParseByteString)}: Format/Overflow exception thrown (input=\"{input.ToStringUtf8()}\") - {ex}");
            }
            return result;
        }

        #region Export Functions

        /// <summary>
        /// Append the local output file with the string data passed in the parameters.
        /// </summary><param name="result">StringBuilder ref with result.</param><param name="tabNumber">Tab number used to align the element.</param><param name="tagName">Element tag name used.</param><param name="data">Element value.</param><param name="enableFloatFormat">Flag to change to float format ##0.00.</param>
        /// <param name="defaultValue">Default value if element is null</param>
        /// <param name="ignoreNullData">Ignore this setting if data is null; otherwise skip the null data.</param>
        /// <returns>
        /// returns StringBuilder object
        /// </returns>
        public static StringBuilder AppendElement<T>(this StringBuilder result, int tabNumber, string tagName, T? data, bool enableFloatFormat = false, T? defaultValue = null, bool neverExportEmpty = false, bool ignoreSpecialValues = false) where T : struct
        {
            if (string.IsNullOrEmpty(tagName))
            {
                DataProfileExport.Log.Debug("AppendElement: tag name is empty");
                return result;
            }
            try
            {
                // The default replaces only a null value; a value that is present is kept.
                data ??= defaultValue;
                // With ignoreSpecialValues, the value dropped is ulong.MaxValue for ulong and 255
                // for every other type. Convert.ToUInt64 rounds fractional values, so 255.4f is
                // dropped too. It throws on negative values, so -1 lands in the catch below and no
                // element is written.
                if (ignoreSpecialValues && data.HasValue && Convert.ToUInt64(data.Value) == (typeof(T) == typeof(ulong) ? ulong.MaxValue : byte.MaxValue)) return result;
                if (data.HasValue)
                {
                    // F2 gives two decimals and F0 rounds to a whole number;
                    // FormattableString.Invariant keeps a period as the decimal separator in every
                    // culture.
                    FormattableString fmtStr= enableFloatFormat ? (FormattableString)$"{data.Value:F2}" : (FormattableString)$"{data.Value:F0}";
                    // For three tabs, tag Avg_Load and 12.3 with float format, the output is three
                    // tabs, then <Avg_Load>12.30</Avg_Load> and a newline.
                    result.Append(string.Format($"{new string('\t', Math.Max(0,tabNumber))}<{tagName}>{FormattableString.Invariant(fmtStr)}</{tagName}>\n"));
                }
                else
                {
                    // neverExportEmpty only suppresses the debug message; nothing is appended for
                    // a null value either way.
                    if (neverExportEmpty) return result;
                    DataProfileExport.Log.Debug($"AppendElement: {tagName} has empty data");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so that a chain of AppendElement calls
                // continues.
                DataProfileExport.Log.Debug($"{nameof(AppendElement)}: An exception occurred with {tagName}: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Overload for plain values; it wraps the value as nullable and forwards every option
        /// unchanged.
        /// </summary>
        public static StringBuilder AppendElement<T>(this StringBuilder result, int tabNumber, string tagName, T data, bool enableFloatFormat = false, T? defaultValue = null, bool neverExportEmpty = false, bool ignoreSpecialValues = false) where T : struct
            => result.AppendElement(tabNumber, tagName, (T?)data, enableFloatFormat, defaultValue, neverExportEmpty, ignoreSpecialValues);

        /// <summary>
        /// Writes Min_, Max_ and Avg_ elements for one statistic at three tabs, with only the
        /// average formatted to two decimals, plus an optional &lt;name&gt;_0_Pct element. For
        /// utiliName GPU the tags are Min_GPU, Max_GPU, Avg_GPU and GPU_0_Pct.
        /// </summary>
        public static StringBuilder AppendGraphicsElement(this StringBuilder exportResult, string utiliName, NumericalStatistics utiliData, float? utili0InPct = null)
        {
            if (utiliData != null)
            {
                // If any of the three statistics is missing, nothing is written, the percentage
                // included.
                if (null != utiliData.Minimum
                    && null != utiliData.Maximum
                    && null != utiliData.Average)
                {
                    exportResult.AppendElement(ThreeTabs, "Min_" + utiliName, utiliData.Minimum)
                            .AppendElement(ThreeTabs, "Max_" + utiliName, utiliData.Maximum)
                            .AppendElement(ThreeTabs, "Avg_" + utiliName, utiliData.Average, true);
                    if (null != utili0InPct)
                        exportResult.AppendElement(ThreeTabs, utiliName + "_0_Pct", utili0InPct);
                }
            }
            return exportResult;
        }

        /// <summary>
        /// Append the local output file with the string data passed in the parameters.
        /// </summary><param name="result">StringBuilder ref with result.</param><param name="tabNumber">Tab number used to align the element.</param><param name="tagName">Element tag name used.</param><param name="data">Element value.</param>
        /// <param name="defaultValue">Default value if element is null</param>
        /// <param name="ignoreNullData">Ignore this setting if data is null; otherwise skip the null data.</param>
        /// <returns>
        /// returns StringBuilder object
        /// </returns>
        public static StringBuilder AppendElement(this StringBuilder result, int tabNumber, string tagName, ExportStyle exportStyle = ExportStyle.OnlyStartTag)
            => result.AppendElement(tabNumber, tagName, null, exportStyle);

        /// <summary>
        /// Writes text elements. OnlyStartTag and OnlyEndTag emit the bare tag whatever the data,
        /// while FullExport needs non-empty data after the default is applied. The data is written
        /// without escaping; HTMLFixer is the helper that escapes angle brackets.
        /// </summary>
        public static StringBuilder AppendElement(this StringBuilder result, int tabNumber, string tagName, string data, ExportStyle exportStyle = ExportStyle.FullExport, string defaultValue = null, bool neverExportEmpty = false)
        {
            if (string.IsNullOrEmpty(tagName))
            {
                DataProfileExport.Log.Debug("AppendElement: tag name is empty");
                return result;
            }
            try
            {
                data ??= defaultValue;
                if (!string.IsNullOrEmpty(data) ||
                    exportStyle is ExportStyle.OnlyStartTag or ExportStyle.OnlyEndTag)
                {
                    // For tabNumber 1 and tag Fans, OnlyStartTag writes a tab then <Fans>, and
                    // OnlyEndTag a tab then </Fans>, each ending in a newline.
                    result.Append(exportStyle switch
                    {
                        ExportStyle.OnlyStartTag => new string('\t', Math.Max(0, tabNumber)) + "<" + tagName + ">\n",
                        ExportStyle.OnlyEndTag => new string('\t', Math.Max(0, tabNumber)) + "</" + tagName + ">\n",
                        _ => $"{new string('\t', Math.Max(0, tabNumber))}<{tagName}>{data}</{tagName}>\n",
                    });
                }
                else
                {
                    // As in the typed overload, neverExportEmpty only skips the debug message.
                    if (neverExportEmpty) return result;
                    DataProfileExport.Log.Debug($"AppendElement: {tagName} has empty data");
                }
            }
            catch (Exception ex)
            {
                DataProfileExport.Log.Debug($"{nameof(AppendElement)}: An exception occurred with {tagName}: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Replaces &lt; with &amp;lt; and &gt; with &amp;gt;, so "a&lt;b" becomes "a&amp;lt;b";
        /// null and empty strings come back unchanged. Only these two characters are replaced.
        /// </summary>
        public static string HTMLFixer(this string result)
        {
            if (string.IsNullOrEmpty(result))
            {
                return result;
            }
            return result.Replace("<", "&lt;").Replace(">", "&gt;");
        }
        #endregion


        #region Helper Functions
        /// <summary>
        /// Selects whether the string AppendElement writes a whole element, only its opening tag or
        /// only its closing tag.
        /// </summary>
        public enum ExportStyle
        {
            FullExport,
            OnlyStartTag,
            OnlyEndTag,
        }

        /// <summary>
        /// Maps a cable enum value to its report label: mostly the member name, with acronyms in
        /// capitals, so Cpu gives CPU and Wlan gives WLAN. Values not listed give an empty string.
        /// </summary>
        public static string GetReportString(this CableName cableName)
        {
            return cableName switch
            {
                CableName.PowerSupply => nameof(CableName.PowerSupply),
                CableName.Cpu => "CPU",
                CableName.GraphicsCard => nameof(CableName.GraphicsCard),
                CableName.ClockGenerator => nameof(CableName.ClockGenerator),
                CableName.MemoryModule => nameof(CableName.MemoryModule),
                CableName.FunctionalMemory => nameof(CableName.FunctionalMemory),
                CableName.MemorySpd => "MemorySPD",
                CableName.TouchPad => nameof(CableName.TouchPad),
                CableName.Keyboard => nameof(CableName.Keyboard),
                CableName.PowerButtonBoard => nameof(CableName.PowerButtonBoard),
                CableName.MediaButtonBoard => nameof(CableName.MediaButtonBoard),
                CableName.AuxiliaryLcdCable => "AuxiliaryLCDCable",
                CableName.Lcdcable => "LCDCable",
                CableName.Lcdorinvertercable => "LCDorInverterCable",
                CableName.RtcBattery => "RTCBattery",
                CableName.SatAorPatAcable => "SATAorPATACable",
                CableName.ExpressCardCable => nameof(CableName.ExpressCardCable),
                CableName.GamingLcd => "GamingLCD",
                CableName.Fan1 => nameof(CableName.Fan1),
                CableName.Fan2 => nameof(CableName.Fan2),
                CableName.RightIoBoard => "RightIOBoard",
                CableName.KeyboardBacklightOption => nameof(CableName.KeyboardBacklightOption),
                CableName.Subwoofer => nameof(CableName.Subwoofer),
                CableName.LeftIoBoard => "LeftIOBoard",
                CableName.Charger => nameof(CableName.Charger),
                CableName.WirelessSwitchBoard => nameof(CableName.WirelessSwitchBoard),
                CableName.PointingStick => nameof(CableName.PointingStick),
                CableName.PenCable => nameof(CableName.PenCable),
                CableName.MicrophoneCameraBoardOption => nameof(CableName.MicrophoneCameraBoardOption),
                CableName.TabletSensor => nameof(CableName.TabletSensor),
                CableName.Speaker => nameof(CableName.Speaker),
                CableName.AudioBoard => nameof(CableName.AudioBoard),
                CableName.BiometricSensorOption => nameof(CableName.BiometricSensorOption),
                CableName.HardDrive1Option => nameof(CableName.HardDrive1Option),
                CableName.HardDrive2Option => nameof(CableName.HardDrive2Option),
                CableName.OpticalDriveOption => nameof(CableName.OpticalDriveOption),
                CableName.Dc => "DC",
                CableName.Ieee1394 => "IEEE1394",
                CableName.TouchScreenOption => nameof(CableName.TouchScreenOption),
                CableName.SmartCardAntennaOption => nameof(CableName.SmartCardAntennaOption),
                CableName.SecureDigitalBoard => nameof(CableName.SecureDigitalBoard),
                CableName.SerialPort => nameof(CableName.SerialPort),
                CableName.Ledboard => "LEDBoard",
                CableName.BluetoothOption => nameof(CableName.BluetoothOption),
                CableName.Tvtunerminicard => "TVtunerminiCard",
                CableName.WirelessSwitch => nameof(CableName.WirelessSwitch),
                CableName.Wlan => "WLAN",
                CableName.Bluetooth => nameof(CableName.Bluetooth),
                CableName.Wwan => "WWAN",
                _ => "",
            };
        }

        /// <summary>
        /// Maps a cable state to its member name, or an empty string for any value not listed.
        /// </summary>
        public static string GetReportString(this CableState cableState)
        {
            return cableState switch
            {
                CableState.Installed => nameof(CableState.Installed),
                CableState.NotInstalled => nameof(CableState.NotInstalled),
                CableState.On => nameof(CableState.On),
                CableState.Off => nameof(CableState.Off),
                CableState.Disabled => nameof(CableState.Disabled),
                _ => "",
            };
        }
        #endregion
    }
}
