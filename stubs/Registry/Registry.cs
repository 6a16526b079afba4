// Stand-in for the Windows registry (Microsoft.Win32.Registry): values kept in a text file, one "key<TAB>name<TAB>kind<TAB>data" line each.
// The keys the product reads exist on an installed machine, so a value that is not there gives the default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    /// <summary>
    /// Only three kinds exist here. The Windows enum also has others, such as ExpandString, Binary
    /// and MultiString.
    /// </summary>
    public enum RegistryValueKind { String = 1, DWord = 4, QWord = 11 }

    public static class Registry
    {
        public const string FileVariable = "SYBEFEN_REGISTRY_FILE";
        private static readonly object Sync = new object();
        private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;
        private record Entry(string Key, string Name, RegistryValueKind Kind, object Value);

        /// <summary>
        /// On Windows, a missing key gives null and a key name without a valid root throws
        /// ArgumentException. This stub returns defaultValue for both cases.
        /// </summary>
        public static object? GetValue(string keyName, string? valueName, object? defaultValue)
        {
            var key = keyName.TrimEnd('\\');
            return Load().FirstOrDefault(e => Cmp.Equals(e.Key, key) && Cmp.Equals(e.Name, valueName ?? ""))?.Value ?? defaultValue;
        }

        /// <summary>
        /// Unlike Windows, this stub does not reject a key name without a valid root such as
        /// HKEY_CURRENT_USER.
        /// </summary>
        public static void SetValue(string keyName, string? valueName, object value, RegistryValueKind valueKind)
        {
            var entry = new Entry(keyName.TrimEnd('\\'), valueName ?? "", valueKind, valueKind switch
            {
                RegistryValueKind.String => value.ToString()!,
                RegistryValueKind.DWord => Convert.ToInt32(value, CultureInfo.InvariantCulture),
                RegistryValueKind.QWord => Convert.ToInt64(value, CultureInfo.InvariantCulture),
                _ => throw new ArgumentException($"Unknown registry value kind {valueKind}.", nameof(valueKind))
            });
            lock (Sync)
            {
                var entries = Load();
                var i = entries.FindIndex(e => Cmp.Equals(e.Key, entry.Key) && Cmp.Equals(e.Name, entry.Name));
                if (i < 0) entries.Add(entry); else entries[i] = entry;
                var path = FilePath();
                var temp = $"{path}.{Guid.NewGuid():N}.tmp";
                File.WriteAllLines(temp, entries.Select(e => string.Join('\t', Escape(e.Key), Escape(e.Name), e.Kind,
                    Escape(Convert.ToString(e.Value, CultureInfo.InvariantCulture)!))));
                File.Move(temp, path, overwrite: true);
            }
        }

        private static string FilePath() => Environment.GetEnvironmentVariable(FileVariable) is { Length: > 0 } path ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".sybefen-registry");

        private static List<Entry> Load()
        {
            var path = FilePath();
            if (!File.Exists(path)) return new List<Entry>();
            return File.ReadAllLines(path).Where(line => line.Length > 0).Select(line =>
            {
                var f = line.Split('\t');
                if (f.Length != 4) throw new FormatException($"{path}: not \"key<TAB>name<TAB>kind<TAB>data\": {line}");
                var kind = Enum.Parse<RegistryValueKind>(f[2], ignoreCase: true);
                var data = Uri.UnescapeDataString(f[3]);
                return new Entry(Uri.UnescapeDataString(f[0]), Uri.UnescapeDataString(f[1]), kind, kind switch
                {
                    RegistryValueKind.DWord => int.Parse(data, CultureInfo.InvariantCulture),
                    RegistryValueKind.QWord => long.Parse(data, CultureInfo.InvariantCulture),
                    _ => data
                });
            }).ToList();
        }

        private static string Escape(string s) => s.Replace("%", "%25").Replace("\t", "%09").Replace("\r", "%0D").Replace("\n", "%0A");
    }
}
